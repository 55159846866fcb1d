/*
 * Catalog validation exception derived from SystemException and not marked Serializable.
 */
using System;
using System.Runtime.Serialization;

namespace TAInstaller
{
    public class NotValidAppCatalogException : SystemException
    {
        /// <summary>
        /// Leaves the base class's default message.
        /// </summary>
        public NotValidAppCatalogException() {  }

        public NotValidAppCatalogException(string message) : base(message)
        {
        }

        public NotValidAppCatalogException(string message, Exception innerException) : base(message, innerException)
        {

        }

        protected NotValidAppCatalogException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
