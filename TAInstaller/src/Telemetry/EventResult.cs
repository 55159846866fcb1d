/*
 * Telemetry outcome codes; NOTSET = 0 is the default value of the type.
 */
namespace TAInstaller.Telemetry
{
    public enum EventResult
    {
        NOTSET = 0,
        SUCCESS = 1,
        FAILURE = 2,
        NOTHING_TO_DO = 3
    }
}
