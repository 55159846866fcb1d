namespace hpReport.Utils
{
    /// <summary>
    /// The installer's WMI reader under the name this library uses.
    /// </summary>
    internal class WmiUtils : TAInstaller.Util.WmiUtils
    {
    }

    /// <summary>
    /// The installer's event log writer under the name this library uses.
    /// </summary>
    internal class EventLogUtils : TAInstaller.Util.EventLogUtils
    {
    }
}
