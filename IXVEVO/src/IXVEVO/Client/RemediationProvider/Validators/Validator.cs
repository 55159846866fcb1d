using Newtonsoft.Json.Linq;
using System;

namespace IXVEVO.Client.RemediationProvider.Validators
{
  /// <summary>
  ///   The base of all validators: checks a payload and keeps the last error found.
  /// </summary>
  public abstract class Validator : IDisposable
  {
    /// <summary>
    ///   The error message reported when the payload is not valid.
    /// </summary>
    protected string _errorMessage;

    /// <summary>
    ///   The last error found, or null when none.
    /// </summary>
    public Exception LastException { get; private set; }

    /// <summary>
    ///   Sets the last exception.
    /// </summary>
    /// <param name="exception">The exception to keep; null clears it.</param>
    public void SetLastException(Exception exception)
    {
      LastException = exception;
    }

    /// <summary>
    ///   Sets the last exception from this validator's error message.
    /// </summary>
    public abstract void SetLastException();

    /// <summary>
    ///   Validates the payload, recording any error as the last exception.
    /// </summary>
    /// <param name="payload">The payload to validate.</param>
    public abstract void Validate(JObject payload);

    /// <summary>
    ///   Checks the value stored at the validated key.
    /// </summary>
    /// <param name="token">The value; null when an optional key is absent.</param>
    /// <returns>True when the value is valid.</returns>
    protected abstract bool ValidatePayload(JToken token);

    /// <inheritdoc />
    public abstract void Dispose();
  }
}
