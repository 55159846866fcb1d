/*
 * Records how a device proxy was found, its source type and its proxy addresses, for DataContract
 * serialization.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using TAInstaller.Enums;

namespace TAInstaller.Model
{
    [DataContract]
    public class ProxyList
    {
        [DataMember]
        public PolicyEnum ProxyMethod { get; set; }

        [DataMember]
        public List<string> ListOfProxy { get; private set; }

        [DataMember]
        public string ProxyType { get; private set; }

        public ProxyList(PolicyEnum proxyMethod, string proxyType, List<string> proxies)
        {
            this.ProxyMethod = proxyMethod;
            // A null or empty type becomes empty and others are trimmed, so " IE " is stored as
            // "IE".
            this.ProxyType = string.IsNullOrEmpty(proxyType) ? string.Empty : proxyType.Trim();
            this.ListOfProxy = proxies ?? new List<string>();
        }

        public ProxyList(PolicyEnum proxyMethod, string proxyType, string proxyUrl)
        {
            this.ProxyMethod = proxyMethod;
            this.ProxyType = string.IsNullOrEmpty(proxyType) ? string.Empty : proxyType.Trim();
            // ListOfProxy is always null on entry here, so a new list is made; an empty proxyUrl
            // leaves it empty.
            if (this.ListOfProxy == null)
            {
                this.ListOfProxy = new List<string>();
            }

            if (!string.IsNullOrEmpty(proxyUrl))
                this.ListOfProxy.Add(proxyUrl);
        }

        public MethodEnum GetDeviceProxyMethodValue()
        {
            // Matching is exact and case-sensitive and needs at least one proxy: "IE" with one
            // address gives MethodEnum.IE, while "ie" or an empty list gives None.
            if (this.ProxyType == "GPO" && this.ListOfProxy.Count > 0)
            {
                return MethodEnum.GPO;
            }
            else if (this.ProxyType == "IE" && this.ListOfProxy.Count > 0)
            {
                return MethodEnum.IE;
            }
            else
            {
                return MethodEnum.None;
            }
        }
    }
}
