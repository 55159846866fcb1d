/*
 * Names a service, its executable path and an ArgsSend flag.
 */
namespace TAInstaller.Model
{
    public sealed class JwtTokenReceiverApp
    {
        public string ServiceName { get; set; }
        public string ServiceExePath { get; set; }
        public bool ArgsSend { get; set; }
    }
}
