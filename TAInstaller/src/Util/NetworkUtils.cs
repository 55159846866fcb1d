/*
 * Collects proxy settings for outbound requests from registry policy, agent keys and WinHTTP.
 * Proxy reads static and PAC (auto-config) URLs from two registry roots, a group-policy path and
 * an agent path. It resolves PAC URLs for a destination through WinHttpGetProxyForUrl.
 * GetAllProxyURLList then merges the policy entries ahead of the agent ("IE") entries and drops
 * empty lists. Proxy also checks whether an NTLM proxy challenge can be answered, based on the LSA
 * lmcompatibilitylevel. The comparers match proxy strings without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Management;
using System.ServiceProcess;
using TAInstaller.Model;
using TAInstaller.Util;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Security;

namespace TAInstaller.Util
{
    /// <summary>
    /// Holds only a private wininet import and its flag set; nothing else is declared here.
    /// </summary>
    public class NetworkUtils
    {
        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetGetConnectedState(out ConnectionStates lpdwFlags, int dwReserved);

        /// <summary>
        /// Flag bits in the form InternetGetConnectedState returns them, combined bitwise; for
        /// example, LAN through a proxy is 0x2 | 0x4 = 0x6.
        /// </summary>
        [FlagsAttribute]
        private enum ConnectionStates
        {
            Configured = 0x40,
            Offline = 0x20,
            Proxy = 0x4,
            RasInstalled = 0x10,
            LAN = 0x2,
            Modem = 0x1
        }
    }

    public class Proxy
    {
        /// <summary>
        /// Reads the agent's PAC URL from the agent key under DAAS_REGISTRY_PATH. The two GPO
        /// readers below read the same kind of values from the policy ProxyPath key instead.
        /// </summary>
        public static string ReadDaaSAgentAutoConfigProxyURL()
        {
            return RegistryUtils.ReadValue(Registry.LocalMachine, Constants.DAAS_REGISTRY_PATH + "\\IXVEVO Touchpoint Manager\\Agent", "AutoConfigProxyUrl");
        }

        public static string ReadDaaSAgentIEProxyURL()
        {
            return RegistryUtils.ReadValue(Registry.LocalMachine, Constants.DAAS_REGISTRY_PATH + "\\IXVEVO Touchpoint Manager\\Agent", "StaticProxy");
        }

        public static string ReadGPOEnabledDaaSAgentAutoConfigProxyURL()
        {
            return RegistryUtils.ReadValue(Registry.LocalMachine, Constants.MellaDorPolicyRegistryPath + "\\IXVEVO Touchpoint Manager\\GPO\\ProxyPath", "AutoConfigProxy");
        }

        public static string ReadGPOEnabledDaaSAgentIEProxyURL()
        {
            return RegistryUtils.ReadValue(Registry.LocalMachine, Constants.MellaDorPolicyRegistryPath + "\\IXVEVO Touchpoint Manager\\GPO\\ProxyPath", "StaticProxy");
        }

        /// <summary>
        /// Returns true only when the policy value equals "true" in any letter case. A null value
        /// throws on ToLower, and the catch turns that into false, the same as a read error.
        /// </summary>
        public static bool IsEnableComputerAuthProxy()
        {
            try
            {
                string computerAuthProxyValue = RegistryUtils.ReadValue(Registry.LocalMachine, Constants.MellaDorPolicyRegistryPath + "\\IXVEVO Touchpoint Manager", "EnableComputerAuthProxy");              
                return (computerAuthProxyValue.ToLower() == "true")? true: false;
            }
            catch (Exception e)
            {
                Log.Info("Error reading an entry from the registry EnableComputerAuthProxy", e);
            }
            return false;
        }

        public static bool IsEnableUserAuthProxy()
        {
            try
            {
                string userAuthProxyValue = RegistryUtils.ReadValue(Registry.LocalMachine, Constants.MellaDorPolicyRegistryPath + "\\IXVEVO Touchpoint Manager", "EnableUserAuthProxy");
                return (userAuthProxyValue.ToLower() == "true") ? true : false;
            }
            catch (Exception e)
            {
                Log.Info("Error reading an entry from the registry EnableUserAuthProxy", e);
            }
            return false;
        }

        /// <summary>
        /// Treats any challenge scheme other than NTLM as valid. Only for a first
        /// Proxy-Authenticate value equal to "NTLM" does the result depend on NTLMv2 support.
        /// GetValues returns null when the header is absent, and the exception that follows makes
        /// the result false.
        /// </summary>
        public static bool CheckValidNTLMAuthProxyProtocol(HttpWebResponse httpWebResponse)
        {          
            bool authProxyProtocolStatus = true;
            try
            {
                if (httpWebResponse.Headers.GetValues("Proxy-Authenticate").FirstOrDefault().ToUpper().Equals("NTLM"))
                {                   
                    authProxyProtocolStatus = IsNTMLv2AuthProxySupported();
                }
            }
            catch(Exception ex)
            {
                Log.Info("Web Exception when trying to check auth proxy protocol is valid. Details: " + ex.Message);
                authProxyProtocolStatus = false;
            }
            Log.Warning(string.Format("Is Auth Proxy Protocol Valid: {0}", authProxyProtocolStatus));

            return authProxyProtocolStatus;
        }

        /// <summary>
        /// Levels 3 and above make the client send NTLMv2 responses only, so 3 to 5 return true and
        /// 0 to 2 return false. A read failure also returns false.
        /// </summary>
        public static bool IsNTMLv2AuthProxySupported()
        {
            try
            {
                var ntmlCompatibilityLevel = RegistryUtils.ReadValue<int>(RegistryHive.LocalMachine, "SYSTEM\\CurrentControlSet\\Control\\Lsa\\", "lmcompatibilitylevel");
                return (ntmlCompatibilityLevel < 3) ? false : true;
            }
            catch (Exception e)
            {
                Log.Info("Error reading an entry from the registry NTLM Compatibility Level", e);
            }
            return false;
        }

        /// <summary>
        /// Splits the WinHTTP proxy string on ';', space and newline, dropping empty parts;
        /// "p1:8080; p2:8080" gives two entries. A null result from the PAC lookup throws on Split,
        /// and the catch returns an empty list.
        /// </summary>
        public static List<string> GetListOfAutoConfigProxyUrl(string DestinationUrl, string PacUri)
        {
            try
            {
                return GetProxyForUrlUsingPac(DestinationUrl, PacUri).Split(new char[] { ';', ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList(); ;
            }
            catch (Exception ex)
            {
                return new List<string>();
            }
        }


        /// <summary>
        /// Read  Active Auto Config proxy url and return the same
        /// </summary>
        /// <returns> return list of proxyUrl as string</returns>
        private static string GetProxyForUrlUsingPac(string DestinationUrl, string PacUri)
        {
            // Opens a WinHTTP session, then asks for the proxy of DestinationUrl using the given
            // PAC script URL. The session handle is closed before returning. It returns the proxy
            // string only when WinHttpGetProxyForUrl succeeds; otherwise, and on any exception, it
            // returns null.
            try
            {
                var hSession = Win32ProxyApi.WinHttpOpen("User", 0, IntPtr.Zero, IntPtr.Zero, 0);
                if (IntPtr.Zero == hSession)
                {
                    return null;
                }

                Win32ProxyApi.WINHTTP_AUTOPROXY_OPTIONS autoProxyOptions = new Win32ProxyApi.WINHTTP_AUTOPROXY_OPTIONS();
                Win32ProxyApi.WINHTTP_PROXY_INFO proxyInfo = new Win32ProxyApi.WINHTTP_PROXY_INFO();
                autoProxyOptions.dwFlags = Win32ProxyApi.WINHTTP_AUTOPROXY_CONFIG_URL;
                autoProxyOptions.dwAutoDetectFlags = Win32ProxyApi.WINHTTP_AUTO_DETECT_TYPE_DHCP | Win32ProxyApi.WINHTTP_AUTO_DETECT_TYPE_DNS_A; 
                autoProxyOptions.lpszAutoConfigUrl = PacUri;
                bool returnValue = Win32ProxyApi.WinHttpGetProxyForUrl(hSession, DestinationUrl, ref autoProxyOptions, ref proxyInfo);

                if (IntPtr.Zero != hSession)
                {
                    Win32ProxyApi.WinHttpCloseHandle(hSession);
                }
                return returnValue ? proxyInfo.lpszProxy : null;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the current user's static IE proxy field as filled in by WinHTTP. An empty
        /// string comes back only when the call throws.
        /// </summary>
        public static string GetIEProxySettings()
        {
            string lpszProxy;
            try
            {
                Win32ProxyApi.WINHTTP_CURRENT_USER_IE_PROXY_CONFIG proxySettings = new Win32ProxyApi.WINHTTP_CURRENT_USER_IE_PROXY_CONFIG();
                Win32ProxyApi.WinHttpGetIEProxyConfigForCurrentUser(ref proxySettings);
                lpszProxy = proxySettings.lpszProxy;
            }
            catch (Exception ex)
            {
                return string.Empty;
            }
            return lpszProxy;
        }

        /// <summary>
        /// Returns exactly two entries labelled "GPO": the PAC-resolved list first, then the static
        /// proxy. Empty ones are filtered later by GetAllProxyURLList.
        /// </summary>
        public static List<ProxyList> GetAllGPOEnabledProxyURLs(string address)
        {
            List<ProxyList> proxyurllist = new List<ProxyList>();
            string pac_url = ReadGPOEnabledDaaSAgentAutoConfigProxyURL();
            proxyurllist.Add(new ProxyList(TAInstaller.Enums.PolicyEnum.ProxyDynamic, "GPO", 
                GetListOfAutoConfigProxyUrl(address, pac_url)));
            proxyurllist.Add(new ProxyList(TAInstaller.Enums.PolicyEnum.ProxyStatic, "GPO", ReadGPOEnabledDaaSAgentIEProxyURL()));
            return proxyurllist;
        }

        /// <summary>
        /// Same shape as the GPO variant but reads the agent's own keys and labels both entries
        /// "IE".
        /// </summary>
        public static List<ProxyList> GetAllGPODisabledProxyURLs(string address)
        {
            List<ProxyList> proxyurllist = new List<ProxyList>();
            string pac_url = ReadDaaSAgentAutoConfigProxyURL();
            proxyurllist.Add(new ProxyList(TAInstaller.Enums.PolicyEnum.ProxyDynamic, "IE", 
                GetListOfAutoConfigProxyUrl(address, pac_url)));
            proxyurllist.Add(new ProxyList(TAInstaller.Enums.PolicyEnum.ProxyStatic, "IE", ReadDaaSAgentIEProxyURL()));
            return proxyurllist;
        }

        /// <summary>
        /// The result keeps the order GPO dynamic, GPO static, IE dynamic, IE static. The
        /// null-conditional Count drops entries whose ListOfProxy is null as well as empty ones.
        /// </summary>
        public static List<ProxyList> GetAllProxyURLList(string address)
        {
            List<ProxyList> proxyurllist = new List<ProxyList>();
            proxyurllist.AddRange(GetAllGPOEnabledProxyURLs(address));
            proxyurllist.AddRange(GetAllGPODisabledProxyURLs(address));
           
            if (proxyurllist != null)
            {
                proxyurllist = proxyurllist.Where(item => item.ListOfProxy?.Count > 0).ToList();
            }
            return proxyurllist;
        }
    }


    #region Proxy String Comparer
    /// <summary>
    /// Compares by lower-cased text and hashes the same lower-cased text, so equal strings always
    /// share a hash code in a HashSet or Distinct. A null argument throws.
    /// </summary>
    public class ProxyStringComparer : IEqualityComparer<string>
    {
        public bool Equals(string x, string y)
        {
            return x.ToLower() == y.ToLower();
        }
        public int GetHashCode(string obj)
        {
            return obj.ToLower().GetHashCode();
        }
    }
    
    public partial class ProxyObjectComparer : IEqualityComparer<ProxyList>
    {
        /// <summary>
        /// Hashing is delegated to the ProxyList instance's own GetHashCode, so any equality used
        /// with this comparer must agree with that override.
        /// </summary>
        public int GetHashCode(ProxyList obj)
        {
            return obj.GetHashCode(); ;
        }
      
    }
    #endregion
}
