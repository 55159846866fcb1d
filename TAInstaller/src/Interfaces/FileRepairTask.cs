using System.IO;
using CommonHelperLibrary.Utils;
using TAInstaller.Enums;

namespace TAInstaller.Interfaces
{
    /// <summary>
    /// The file and folder repair tasks: DeleteFile and DeleteFolder [path], RenameFile and
    /// RenameFolder [path, new name or path] and CollectLogs [folder, search pattern, destination
    /// folder], which copies the folder's matching files into the destination.
    /// </summary>
    internal sealed class FileRepairTask : RepairTask
    {
        public FileRepairTask(RepairTaskType taskType) : base(taskType, taskType == RepairTaskType.CollectLogs ? 3 : (taskType == RepairTaskType.DeleteFile || taskType == RepairTaskType.DeleteFolder) ? 1 : 2) { }

        protected override object Run(string[] values)
        {
            string path = values[0];
            string target = values.Length == 2 ? Path.Combine(Path.GetDirectoryName(path), values[1]) : null;
            switch (TaskType)
            {
                case RepairTaskType.DeleteFile:
                    return FileSystemUtils.DeleteFile(path);
                case RepairTaskType.RenameFile:
                    File.Move(path, target);
                    return target;
                case RepairTaskType.DeleteFolder:
                    if (!Directory.Exists(path))
                    {
                        return false;
                    }
                    Directory.Delete(path, true);
                    return true;
                case RepairTaskType.RenameFolder:
                    Directory.Move(path, target);
                    return target;
                default:
                    var logs = Directory.GetFiles(path, values[1]);
                    foreach (var log in logs)
                    {
                        new FileSystemUtils(log).CopyTo(Path.Combine(values[2], Path.GetFileName(log)), out _);
                    }
                    return logs.Length + " file(s) to " + values[2];
            }
        }
    }
}
