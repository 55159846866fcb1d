using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using TAInstaller.Enums;
using TAInstaller.Util;

namespace TAInstaller.Interfaces
{
    /// <summary>
    /// Shape shared by the repair tasks: the parameters ("p" of a repairCondition.tasks entry) are a
    /// list of strings. Execute checks them, runs the task and keeps its outcome; bad parameters or a
    /// failing step are logged and the task is skipped, so the tasks after it still run.
    /// </summary>
    internal abstract class RepairTask : IRepairTask
    {
        private readonly int _paramCount;
        private object _lastResult;
        private Exception _lastException;

        protected RepairTask(RepairTaskType taskType, int paramCount)
        {
            TaskType = taskType;
            _paramCount = paramCount;
        }

        protected RepairTaskType TaskType { get; }

        /// <summary>
        /// True for as many non-blank strings as the task needs.
        /// </summary>
        public virtual bool ValidateParams(params object[] taskParams)
        {
            var values = ToStrings(taskParams);
            return values.Length == _paramCount && values.All(value => !string.IsNullOrWhiteSpace(value));
        }

        public void Execute(params object[] taskParams)
        {
            _lastResult = null;
            _lastException = null;
            try
            {
                if (!ValidateParams(taskParams))
                {
                    throw new ArgumentException("Invalid parameters [" + string.Join(", ", ToStrings(taskParams)) + "]");
                }
                _lastResult = Run(ToStrings(taskParams));
                Log.Info($"Repair task {TaskType} done :: {_lastResult}");
            }
            catch (Exception ex)
            {
                _lastException = ex;
                Log.Error($"Repair task {TaskType} skipped. Reason: {ex.Message}");
            }
        }

        public object GetLastResult() => _lastResult;

        public Exception GetLastException() => _lastException;

        /// <summary>
        /// 0 after a successful Execute, else the HResult of its exception.
        /// </summary>
        public int GetLastErrorCode() => _lastException?.HResult ?? 0;

        /// <summary>
        /// Runs the task with its checked parameters; returns its result.
        /// </summary>
        protected abstract object Run(string[] values);

        /// <summary>
        /// "p" arrives as one JSON array (or one value); its items as strings.
        /// </summary>
        protected static string[] ToStrings(object[] taskParams)
        {
            var items = taskParams?.Length == 1 && taskParams[0] is JArray list ? list.Cast<object>() : taskParams ?? new object[0];
            return items.Select(item => item?.ToString()).ToArray();
        }
    }
}
