using IXVEVO.Client.RemediationProvider.Exceptions;
using Newtonsoft.Json.Linq;
using System;

namespace IXVEVO.Client.RemediationProvider.Validators
{
  /// <summary>
  ///   An abstract class to manage all Payload Validators.
  /// </summary>
  public abstract class PayloadValidator : Validator
  {
    /// <summary>
    ///   The key to validate.
    /// </summary>
    protected abstract string _payloadKey { get; }

    /// <summary>
    ///   If key is required to validate.
    /// </summary>
    protected abstract bool _isRequired { get; }

    /// <summary>
    ///   The token type the value stored at this key should be.
    /// </summary>
    protected abstract JTokenType _tokenType { get; }

    private Validator _nextValidator;
    private bool disposedValue;

    /// <inheritdoc />
    public void SetNextValidator(Validator validator)
    {
      _nextValidator = validator;
    }

    /// <inheritdoc />
    public override void SetLastException()
    {
      SetLastException(_errorMessage);
    }

    /// <summary>
    ///   Sets the custom last exception message.
    /// </summary>
    /// <param name="message">The custom error message to set last exception to.</param>
    protected void SetLastException(string message)
    {
      // An empty or null message yields no exception at all, rather than one carrying only the
      // prefix.
      SetLastException(string.IsNullOrEmpty(message) ? null : new InvalidPayloadException(message));
    }

    /// <inheritdoc />
    /// <remarks>
    ///   <para>
    ///     The payload is null.
    ///   </para>
    ///   <para>
    ///     The value stored at _payloadKey is not valid.
    ///   </para>
    ///   <para>
    ///     The _payloadKey is required but is not set.
    ///   </para>
    /// </remarks>
    public override void Validate(JObject payload)
    {
      if (payload == null)
      {
        SetLastException(new ArgumentNullException().Message);
        return;
      }

      // An optional key that is absent falls through: GetValue then returns null, so
      // ValidatePayload must accept a null token.
      if (_isRequired && !payload.ContainsKey(_payloadKey))
      {
        SetLastException(new ArgumentException().Message);
        return;
      }

      if (ValidatePayload(payload.GetValue(_payloadKey)))
      {
        // The chain stops at the first failing check; a validator with no successor ends the run.
        _nextValidator?.Validate(payload);
      }
      else
      {
        SetLastException();
      }
    }

    private void Dispose(bool disposing)
    {
      if (!disposedValue)
      {
        if (disposing)
        {
          // Only the reference is dropped; the next validator in the chain is not disposed here.
          _nextValidator = null;
        }

        disposedValue = true;
      }
    }

    /// <inheritdoc />
    public override void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
  }
}
