/*
 * Reads repair tasks from the "repairCondition.tasks" configuration list and runs each one, in
 * list order, through a task object chosen by its type. Registry types go to RegistryRepairTask,
 * and file, folder and log types go to FileRepairTask.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using TAInstaller.Enums;
using TAInstaller.Interfaces;
using TAInstaller.Util;

namespace TAInstaller.Helpers
{
    internal class RepairBeforeEnrollTask
    {
        /// <summary>
        /// The registry tasks, or the file, folder and log tasks; null for an unknown type.
        /// </summary>
        public static IRepairTask GetRepairTaskFactory(RepairTaskType taskType)
        {
            switch (taskType)
            {
                case RepairTaskType.RemoveRegistryValue:
                case RepairTaskType.RemoveRegistrySubkey:
                case RepairTaskType.CreateOrUpdateRegistry:
                    return new RegistryRepairTask(taskType);
                case RepairTaskType.CollectLogs:
                case RepairTaskType.DeleteFile:
                case RepairTaskType.RenameFile:
                case RepairTaskType.DeleteFolder:
                case RepairTaskType.RenameFolder:
                    return new FileRepairTask(taskType);
            }
            return null;
        }
        internal static void PerformRepairTasks()
        {
            // A missing list is treated as empty, which ends the method at once.
            var runConditionTasks = TAIConfig.GetInstance().ReadList<RepairTaskItem>("repairCondition.tasks")
                ?? new List<RepairTaskItem>();

            if (runConditionTasks.Count == 0)
            {
                return;
            }

            foreach (var taskToCreateInstance in runConditionTasks)
            {
                // An unknown type gives null and is skipped. Nothing here catches exceptions, so
                // an exception thrown by Execute ends the loop and reaches the caller.
                var instance = GetRepairTaskFactory(taskToCreateInstance.TaskType);
                instance?.Execute(taskToCreateInstance.TaskParams);
            }
        }
    }

    /// <summary>
    /// Compact JSON form of one task: "t" selects the type and "p" holds its parameters, left
    /// untyped for the chosen task to interpret.
    /// </summary>
    public class RepairTaskItem
    {
        [JsonProperty("t")]
        public RepairTaskType TaskType { get; set; }

        [JsonProperty("p")]
        public object TaskParams { get; set; }
    }
}
