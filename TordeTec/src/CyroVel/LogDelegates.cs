namespace CyroVel
{
    /// <summary>
    /// Host callbacks that receive the log lines of PopUPFlipUI and AzureActiveDirectoryJoinInfo.
    /// </summary>
    public delegate void LogInfoDel(string message);
    public delegate void LogErrorDel(string message);
}
