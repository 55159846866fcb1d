using System.Linq;
using TAInstaller.Model;

namespace TAInstaller.Util
{
    public partial class ProxyObjectComparer
    {
        /// <summary>
        /// Equal when method, source type and the proxies, in order, are the same; proxy URLs are
        /// compared case-insensitively.
        /// </summary>
        public bool Equals(ProxyList x, ProxyList y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }
            if (x == null || y == null)
            {
                return false;
            }
            return x.ProxyMethod == y.ProxyMethod && x.ProxyType == y.ProxyType
                && x.ListOfProxy.SequenceEqual(y.ListOfProxy, new ProxyStringComparer());
        }
    }
}
