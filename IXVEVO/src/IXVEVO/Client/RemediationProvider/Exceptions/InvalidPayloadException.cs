using System;
using System.Runtime.Serialization;

namespace IXVEVO.Client.RemediationProvider.Exceptions
{
  /// <summary>
  ///   An exception for invalidly formed json payloads.
  /// </summary>
  [Serializable]
  public class InvalidPayloadException : Exception
  {
    /// <summary>
    /// The trailing space separates this prefix from the text appended by the single-argument
    /// constructor. The constructor taking an inner exception uses its message as given, without
    /// this prefix.
    /// </summary>
    private const string InvalidPayloadExceptionMessage = "The payload provided is not valid. ";

    /// <summary>
    ///   An exception for invalidly formed json payloads.
    /// </summary>
    public InvalidPayloadException() : this(InvalidPayloadExceptionMessage) { }

    /// <summary>
    ///   An exception for invalidly formed json payloads.
    /// </summary>
    /// <param name="message">The error message to provide with the exception.</param>
    public InvalidPayloadException(string message) : base(string.Concat(InvalidPayloadExceptionMessage, message)) { }

    /// <summary>
    ///   An exception for invalidly formed json payloads.
    /// </summary>
    /// <param name="message">The error message to provide with the exception.</param>
    /// <param name="innerException">The inner exception to provide.</param>
    public InvalidPayloadException(string message, Exception innerException) : base(message, innerException) { }
    /// <inheritdoc />
    protected InvalidPayloadException(SerializationInfo info, StreamingContext context) : base(info, context) { }
  }
}
