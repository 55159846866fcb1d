using System;

namespace VersionCatalogLib
{
    /// <summary>
    /// Raised when the version-catalog cannot be deserialized.
    /// </summary>
    public class DeserializeException : Exception
    {
        public DeserializeException(string message) : base(message)
        {
        }
    }
}
