/*
 * Telemetry event kinds numbered 0 to 10; NOTSET is the default, and the CASL kinds take 6 to 9.
 */
namespace TAInstaller.Telemetry
{
    public enum EventType
    {
        NOTSET = 0,
        INSTALLORUPDATE = 1,
        INSTALL = 2,
        UPDATE = 3,
        UNINSTALL = 4,
        AUTOUPDATE_INSTALLER = 5,
        CASL_INSTALLORUPDATE = 6,
        CASL_INSTALL = 7,
        CASL_UPDATE = 8,
        CASL_UNINSTALL = 9,
        RECOVER_INSTALLATION = 10
    }
}
