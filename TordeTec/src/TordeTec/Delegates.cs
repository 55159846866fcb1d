namespace TordeTec
{
    /// <summary>
    /// Host callbacks of WindowPopup: its log lines, and the manufacturer name to use in campaign
    /// links, given the one read from the device.
    /// </summary>
    public delegate void DelegateLogInfo(string message);
    public delegate void DelegateLogError(string message);
    public delegate string DelegateGetManufacturer(string manufacturer);
}
