using System;
using TAInstaller.Enums;

namespace TAInstaller.Interfaces
{
    /// <summary>
    /// Represents a new repair task which could be used to repair corrupted/malfunctioned installation
    /// </summary>
    public interface IRepairTask
    {

        /// <summary>
        /// Takes the same params array as Execute, so arguments can be checked before anything
        /// runs.
        /// </summary>
        bool ValidateParams(params object[] taskParams);

        /// <summary>
        /// Executes the repair task by calling underlying
        /// command to patch up the corrupted 
        /// </summary>
        /// <param name="taskParams">parameters required to complete the task to repair functionality</param>
        void Execute(params object[] taskParams);

        /// <summary>
        /// The GetLast methods report on the most recent Execute call. Read them after it returns.
        /// </summary>
        object GetLastResult();

        Exception GetLastException();

        Int32 GetLastErrorCode();
    }
}
