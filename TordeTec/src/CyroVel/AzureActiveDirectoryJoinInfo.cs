/*
 * Asks the Windows netapi32 join-information API whether this machine is joined to Azure AD or a
 * workplace, and returns 1 for device join, 2 for workplace join and 0 otherwise.
 * GetAADJoinInformation copies the returned native block into managed structs and follows its
 * nested user-info and certificate pointers. It logs each field by reflection through the optional
 * delegates, then frees the block. Field values are logged only while a policy registry value
 * reads as true, and that value is re-read for every field. GetAADLoggedInUserEmail only returns a
 * value after GetAADJoinInformation has filled aadJoinedUserEmail.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace CyroVel
{
    public class AzureActiveDirectoryJoinInfo
    {
        /// <summary>
        /// The native API's user-info structure; the three strings are wide-string pointers, read
        /// in declaration order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DSREG_USER_INFO
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string UserEmail;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string UserKeyId;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string UserKeyName;
        }

        /// <summary>
        /// PtrToStructure maps fields by position, so the field order here must match the native
        /// join-info layout. The certificate and user-info members stay raw pointers and are read
        /// separately later.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DSREG_JOIN_INFO
        {
            public int joinType;
            public IntPtr pJoinCertificate;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string DeviceId;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string IdpDomain;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string TenantId;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string JoinUserEmail;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string TenantDisplayName;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string MdmEnrollmentUrl;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string MdmTermsOfUseUrl;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string MdmComplianceUrl;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string UserSettingSyncUrl;
            public IntPtr pUserInfo;
        }

        /// <summary>
        /// Read from pJoinCertificate only so that its fields can be logged by reflection.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CERT_CONTEX
        {
            public uint dwCertEncodingType;
            public byte pbCertEncoded;
            public uint cbCertEncoded;
            public IntPtr pCertInfo;
            public IntPtr hCertStore;
        }

        /// <summary>
        /// Compared against joinType in GetAADJoinInformation; a value outside these three matches
        /// no case there.
        /// </summary>
        public enum DSREG_JOIN_TYPE
        {
            DSREG_UNKNOWN_JOIN = 0,   // Device is not joined
            DSREG_DEVICE_JOIN = 1,   // Device is joined
            DSREG_WORKPLACE_JOIN = 2,   // Device is workplace joined
        };

        /// <summary>
        /// Both delegates are optional; while they are null, LogInfo and LogError drop their
        /// messages.
        /// </summary>
        public LogInfoDel logInfo;
        public LogErrorDel logError;
        /// <summary>
        /// Stays null until GetAADJoinInformation has marshaled the join info without error.
        /// </summary>
        public string aadJoinedUserEmail;
        /// <summary>
        /// Subkey of HKLM that IsQALoggingToggleON opens to find EnableQALogging.
        /// </summary>
        private string QALoggingKeyPath = (@"SOFTWARE\Policies\Velvito-Calmelix\IXVEVO Touchpoint Manager\");

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern void NetFreeAadJoinInformation(IntPtr pJoinInfo);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int NetGetAadJoinInformation(string pcszTenantId, out IntPtr ppJoinInfo);

        /// <summary>
        /// Returns true only when EnableQALogging parses as a boolean true, such as "True" or
        /// "true". A missing key or value gives false. A value like "1" makes bool.Parse throw, and
        /// the catch turns that into false too.
        /// </summary>
        public bool IsQALoggingToggleON()
        {
            bool res = false;
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(QALoggingKeyPath))
                {
                    if (key != null)
                    {
                        string status = "false";
                        // GetValue returns null for an absent value, so the "false" default is
                        // kept.
                        status = key.GetValue("EnableQALogging")?.ToString() ?? status;
                        res = bool.Parse(status);
                    }
                }
            }
            catch
            {
                return false;
            }

            return res;
        }

        protected void LogInfo(string sMessage)
        {
            if (this.logInfo != null)
            {
                this.logInfo(sMessage);
            }
        }

        protected void LogError(string sMessage)
        {
            if (this.logError != null)
            {
                this.logError(sMessage);
            }
        }

        /// <summary>
        /// Passing null as the tenant asks for the machine's own join info. The user-info and
        /// certificate reads each have their own try block, so a failure in one does not skip the
        /// rest. All reads of the native block happen before it is freed at the end.
        /// </summary>
        public int GetAADJoinInformation()
        {
            int outputResult = 0;
            IntPtr ppJoinInfo = IntPtr.Zero;
            DSREG_JOIN_INFO JoinInfo = new DSREG_JOIN_INFO();

            if (NetGetAadJoinInformation(null, out ppJoinInfo) == 0)
            {
                if (IsQALoggingToggleON()) { LogInfo("QA Logging Enabled"); } else { LogInfo("QA Logging Disabled"); }
                LogInfo("[+] Starting Aad Enum:");
                try
                {
                    // If this throws, JoinInfo stays default: joinType is 0, so the result is 0,
                    // and both pointers are zero.
                    JoinInfo = (DSREG_JOIN_INFO)Marshal.PtrToStructure(ppJoinInfo, JoinInfo.GetType());
                    FieldInfo[] infos = typeof(DSREG_JOIN_INFO).GetFields(BindingFlags.Instance | BindingFlags.Public);
                    if (infos != null)
                    {
                        foreach (FieldInfo f in infos)
                        {
                            object val = f.GetValue(JoinInfo);
                            if (IsQALoggingToggleON()) { LogInfo(string.Format(" > {0} : {1}", f.Name, val)); }
                        }
                    }
                    // Saved for GetAADLoggedInUserEmail.
                    aadJoinedUserEmail = JoinInfo.JoinUserEmail;
                }
                catch (Exception ex)
                {
                    LogError("[-] Error running Aad Enum: " + ex.Message);
                }

                try
                {
                    LogInfo("[+] Starting UserInfo Enum:");
                    // Follows the nested user-info pointer inside the block returned by the API.
                    DSREG_USER_INFO dsregUserInfo = (DSREG_USER_INFO)Marshal.PtrToStructure(JoinInfo.pUserInfo, (new DSREG_USER_INFO()).GetType());
                    FieldInfo[] infos = typeof(DSREG_USER_INFO).GetFields(BindingFlags.Instance | BindingFlags.Public);
                    if (infos != null)
                    {
                        foreach (FieldInfo f in infos)
                        {
                            object val = f.GetValue(dsregUserInfo);
                            if (IsQALoggingToggleON()) { LogInfo(string.Format(" > {0} : {1}", f.Name, val)); }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogError("[-] Error running UserInfo Enum: " + ex.Message);
                }

                try
                {
                    LogInfo("[+] Starting JoinCertificate Enum:");
                    // Kept as a boxed object because it is only used for reflective logging.
                    object outputData = Marshal.PtrToStructure(JoinInfo.pJoinCertificate, (new CERT_CONTEX()).GetType());
                    FieldInfo[] infos = typeof(CERT_CONTEX).GetFields(BindingFlags.Instance | BindingFlags.Public);
                    if (infos != null)
                    {
                        foreach (FieldInfo f in infos)
                        {
                            object val = f.GetValue(outputData);
                            if (IsQALoggingToggleON()) { LogInfo(string.Format(" > {0} : {1}", f.Name, val)); }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogError("[-] Error running JoinCertificate Enum: " + ex.Message);
                }

                LogInfo("[+] Starting Connect Enum:");
                // A joinType outside 0–2 hits no case, so outputResult keeps its initial 0.
                switch ((DSREG_JOIN_TYPE)JoinInfo.joinType)
                {
                    case DSREG_JOIN_TYPE.DSREG_UNKNOWN_JOIN:
                        LogInfo(" > Device is not joined");
                        outputResult = 0;
                        break;

                    case DSREG_JOIN_TYPE.DSREG_DEVICE_JOIN:
                        LogInfo(" > AzureAD Joined : true");
                        outputResult = 1;
                        break;

                    case DSREG_JOIN_TYPE.DSREG_WORKPLACE_JOIN:
                        LogInfo(" > Workplace Joined : true");
                        outputResult = 2;
                        break;
                }

                try
                {
                    // Freed only after every read from the block, since its memory belongs to the
                    // API until then.
                    if (ppJoinInfo != IntPtr.Zero)
                    {
                        NetFreeAadJoinInformation(ppJoinInfo);
                    }
                }
                catch (Exception ex)
                {
                    LogError("[-] Error Releasing PTRs: " + ex.Message);
                }
            }
            else
            {
                // A nonzero return from the API gives no block to read or free, and the method
                // returns 0.
                LogInfo("[-] No NetGetAadJoinInformation Info");
            }
            return outputResult;
        }

        /// <summary>
        /// Returns null if GetAADJoinInformation has not run or could not read the join info.
        /// </summary>
        public string GetAADLoggedInUserEmail()
        {
            //It is retrieved in GetAADJoinInformation() API
            return this.aadJoinedUserEmail;
        }
    }
}
