/*
 * Result codes for ISCCommand operations; None, InvalidScQuery and Unknown are negative, so they
 * never collide with Sucess or the positive codes.
 */
namespace TAInstaller
{
    public enum ServiceControlStatus
    {
        None = -1,
        Sucess = 0,
        FileNotFound = 2,
        AccessDenied = 5,
        ServiceFailed = 1058,
        ServiceNotInstalled = 1060,
        MarkForDeletion = 1072,
        InvalidScQuery = -100,
        Unknown = -99
    }
}
