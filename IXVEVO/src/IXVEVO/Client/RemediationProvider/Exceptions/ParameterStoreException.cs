using System;

namespace IXVEVO.Client.RemediationProvider.Exceptions
{
  /// <summary>
  ///   An exception for errors while retrieving params from the store.
  /// </summary>
  [Serializable]
  public class ParameterStoreException : Exception
  {
    /// <summary>
    /// The trailing space separates this prefix from the text appended by the single-argument
    /// constructor. The constructor taking an inner exception passes its message through unchanged,
    /// so the prefix is absent there.
    /// </summary>
    private const string ParameterStoreExceptionMessage = "An error occured while trying to retrieve params from the store. ";

    /// <summary>
    ///   An exception for errors while retrieving params from the store.
    /// </summary>
    public ParameterStoreException() : this(ParameterStoreExceptionMessage) { }

    /// <summary>
    ///   An exception for errors while retrieving params from the store.
    /// </summary>
    /// <param name="message">The error message to provide with the exception.</param>
    public ParameterStoreException(string message) : base(string.Concat(ParameterStoreExceptionMessage, message))
    {
    }

    /// <summary>
    ///   An exception for errors while retrieving params from the store.
    /// </summary>
    /// <param name="message">The error message to provide with the exception.</param>
    /// <param name="innerException">The inner exception to provide.</param>
    public ParameterStoreException(string message, Exception innerException) : base(message, innerException) { }
  }
}
