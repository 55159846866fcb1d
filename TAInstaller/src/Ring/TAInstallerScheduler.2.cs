using System;
using System.Linq;
using Microsoft.Win32.TaskScheduler;
using TAInstaller.Util;

namespace TAInstaller.Ring
{
    internal partial class TAInstallerScheduler
    {
        /// <summary>
        /// Points the exec actions of an existing task at path, keeping their arguments. Returns
        /// false when the task is absent, has no exec action or the scheduler fails, so the caller
        /// registers the task anew.
        /// </summary>
        private static bool UpdateSchedulerTaskPath(string taskName, string path)
        {
            try
            {
                using (TaskService taskService = new TaskService())
                using (Task task = taskService.FindTask(taskName, true))
                {
                    var actions = task?.Definition.Actions.OfType<ExecAction>().ToList();
                    if (actions == null || actions.Count == 0)
                    {
                        return false;
                    }
                    if (actions.Exists(action => action.Path != path))
                    {
                        actions.ForEach(action => action.Path = path);
                        task.RegisterChanges();
                        Log.Info($"Task '{taskName}' now runs '{path}'");
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Info($"Unable to update the path of task '{taskName}': {e.Message}");
                return false;
            }
        }
    }
}
