using IXVEVO.Client.RemediationProvider;
using IXVEVO.Client.RemediationProvider.Exceptions;
using IXVEVO.Client.RemediationProvider.Validators;
using System;
using Newtonsoft.Json.Linq;

namespace ChashCommon
{
    public class RemediationProviderService : IDisposable
    {
        #region Private Members

        private JObject _payload;

        private PayloadValidatorChain _validator;

        private ExecutionOrchestrator _orchestartor;

        #endregion

        #region Constructors

        static RemediationProviderService()
        { }

        public RemediationProviderService()
        {
            Initialize();
        }

        #endregion

        #region Public Members

        /// <summary>
        /// Pass the payload to the validator first.
        /// </summary>
        /// <param name="jobPayload">The provided payload for the remediation provider.</param>
        public void ValidateAndInitOrchestrator(string jobPayload)
        {
            // Failures are stored on the validator or orchestrator rather than rethrown, so
            // callers read them through GetLastException.
            try
            {
                _payload = _validator.DoValidation(jobPayload);

                // A null payload with no recorded error gets a generic one, so GetLastException
                // still reports why validation failed.
                if (_payload is null && _validator.LastException is null)
                {
                    _validator.SetLastException(new ParameterStoreException("Validation failed."));
                }
                else if (!(_payload is null))
                {
                    _orchestartor = new ExecutionOrchestrator(_payload);
                }
            }
            catch (ParameterStoreException pse)
            {
                _validator?.SetLastException(pse);
            }
            catch (ExecutorException ee)
            {
                _validator?.SetLastException(ee);
            }
            catch (Exception e)
            {
                _validator?.SetLastException(e);
            }
        }

        /// <summary>
        /// We are going to call the orchestrator to start doing the work.
        /// </summary>
        public void DoExecution()
        {
            _orchestartor.Start();
        }

        /// <summary>
        /// Provides any last exception that was collected during execution.
        /// </summary>
        /// <returns>Exception message</returns>
        public string GetLastException()
        {
            // The validator's error takes precedence. The orchestrator's message is read only when
            // the validator has none, and an empty string is returned when neither has one.
            string e = _validator?.LastException?.Message;

            if (e is null)
            {
                e = _orchestartor?.LastException?.Message ?? string.Empty;
            }

            return e;
        }
        
        /// <summary>
        /// Let outside world know if the payload was valid.
        ///
        /// Will ensure if the orchestrator is created, it is also valid.
        /// </summary>
        /// <returns>True is valid and False when not.</returns>
        public bool IsPayloadValid() => (_validator?.IsValid ?? false) && (_orchestartor?.IsValid ?? false);

        #endregion

        #region Private Members

        private void Initialize()
        {
            _validator = new PayloadValidatorChain();
        }

        #endregion

        #region IDisposable Interface

        void IDisposable.Dispose()
        {
            // Only the validator is disposed here.
            _validator?.Dispose();
        }

        #endregion
    }
}
