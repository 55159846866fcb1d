/*
 * Declares Windows Installer install states and UI levels as integer enums tied to the installer's
 * COM type library.
 */
namespace WindowsInstaller
{
    using System.Runtime.InteropServices;

    [TypeIdentifier("000c1092-0000-0000-c000-000000000046", "WindowsInstaller.MsiInstallState")]
    public enum MsiInstallState
    {
        msiInstallStateNotUsed = -7,
        msiInstallStateBadConfig = -6,
        msiInstallStateIncomplete = -5,
        msiInstallStateSourceAbsent = -4,
        msiInstallStateInvalidArg = -2,
        msiInstallStateUnknown = -1,
        msiInstallStateBroken = 0,
        msiInstallStateAdvertised = 1,
        /// <summary>
        /// This shares 1 with msiInstallStateAdvertised, so those two states compare equal.
        /// </summary>
        msiInstallStateRemoved = 1,
        msiInstallStateAbsent = 2,
        msiInstallStateLocal = 3,
        msiInstallStateSource = 4,
        msiInstallStateDefault = 5
    }

    [TypeIdentifier("000c1092-0000-0000-c000-000000000046", "WindowsInstaller.MsiUILevel")]
    public enum MsiUILevel
    {
        /// <summary>
        /// Values 0 to 5 choose one base level. The hex values below are bits OR-ed onto it, so
        /// msiUILevelBasic | msiUILevelProgressOnly is 3 | 0x40 = 0x43 (67).
        /// </summary>
        msiUILevelNoChange = 0,
        msiUILevelDefault = 1,
        msiUILevelNone = 2,
        msiUILevelBasic = 3,
        msiUILevelReduced = 4,
        msiUILevelFull = 5,
        msiUILevelHideCancel = 0x20,
        msiUILevelProgressOnly = 0x40,
        msiUILevelEndDialog = 0x80,
        msiUILevelSourceResOnly = 0x100
    }
}
