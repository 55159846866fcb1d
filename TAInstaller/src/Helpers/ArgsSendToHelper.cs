using System.Collections.Generic;
using TAInstaller.Util;

namespace TAInstaller.Helpers
{
    /// <summary>
    /// Which receivers JwtSecurityTokenHelper.SendToProcesses passes the token to, keyed by the
    /// receiver names it knows; the TM tray goes with TM.
    /// </summary>
    internal sealed class ArgsSendToHelper
    {
        public Dictionary<string, bool> ServicesToSendData { get; }

        private ArgsSendToHelper(bool ta, bool tm)
        {
            ServicesToSendData = new Dictionary<string, bool>
            {
                { Constants.TA_APP_SHORT_NAME, ta },
                { Constants.TM_APP_SHORT_NAME, tm },
                { Constants.TM_APP_TRAY_NAME, tm }
            };
        }

        public static ArgsSendToHelper TmOnly() => new ArgsSendToHelper(false, true);

        public static ArgsSendToHelper TaOnly() => new ArgsSendToHelper(true, false);

        public static ArgsSendToHelper TmAndTa() => new ArgsSendToHelper(true, true);
    }
}
