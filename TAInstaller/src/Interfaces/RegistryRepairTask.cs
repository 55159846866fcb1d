using System;
using Microsoft.Win32;
using TAInstaller.Enums;
using TAInstaller.Util;

namespace TAInstaller.Interfaces
{
    /// <summary>
    /// The registry repair tasks under HKEY_LOCAL_MACHINE: RemoveRegistryValue [key, value name],
    /// RemoveRegistrySubkey [key, subkey] and CreateOrUpdateRegistry [key, value name, kind, value],
    /// kind a <see cref="RegistryValueKind"/> name such as "String" or "DWord".
    /// </summary>
    internal sealed class RegistryRepairTask : RepairTask
    {
        public RegistryRepairTask(RepairTaskType taskType) : base(taskType, taskType == RepairTaskType.CreateOrUpdateRegistry ? 4 : 2) { }

        public override bool ValidateParams(params object[] taskParams)
        {
            return base.ValidateParams(taskParams)
                && (TaskType != RepairTaskType.CreateOrUpdateRegistry || Enum.TryParse(ToStrings(taskParams)[2], true, out RegistryValueKind _));
        }

        protected override object Run(string[] values)
        {
            switch (TaskType)
            {
                case RepairTaskType.RemoveRegistryValue:
                    RegistryUtils.DeleteRegValue(values[0], values[1]);
                    break;
                case RepairTaskType.RemoveRegistrySubkey:
                    RegistryUtils.DeleteRegSubKey(values[0], values[1]);
                    break;
                default:
                    using (var key = Registry.LocalMachine.CreateSubKey(values[0]))
                    {
                        RegistryUtils.WriteValue(key, values[1], (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), values[2], true), values[3]);
                    }
                    break;
            }
            return values[0];
        }
    }
}
