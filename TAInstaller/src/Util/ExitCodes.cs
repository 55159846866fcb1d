/*
 * Process exit codes with Description text; IInstallOrUpdateStrategy.Handle returns one of them.
 */
using System.ComponentModel;

namespace TAInstaller.Util
{
    public enum ExitCodes
    {
        [Description("Operation Successful")]
        Success = 0,
        [Description("Arguments is Invalid")]
        InvalidArguments,
        [Description("Run with Administrator Privileges")]
        ElevatedPrivilegiesNeeded,
        [Description("Installation is Canceled")]
        Cancelled,
        /// <summary>
        /// Success through Cancelled take 0 to 3; Failed is fixed at 9, and MFD and
        /// CancelledRunning carry the numbers noted beside them.
        /// </summary>
        [Description("Installation is Failed")]
        Failed = 9,

        [Description("Service Mark for Deletion")]
        MFD = 0x438, // 1072

        [Description("Another installation is running")]
        CancelledRunning = 0x66A // 1618
    }
}
