/*
 * Exception for a rejected app catalog, with the usual constructor set plus a serialization
 * constructor.
 */
using System;
using System.Runtime.Serialization;

namespace TAInstaller
{
    [Serializable]
    internal class InvalidAppCatalogException : Exception
    {
        /// <summary>
        /// Without a message, this default text is used.
        /// </summary>
        public InvalidAppCatalogException():base("The catalog provided is not vlaid")
        {
            
        }
        public InvalidAppCatalogException(string message) : base(message)
        {
        }

        public InvalidAppCatalogException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected InvalidAppCatalogException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
