using System;
using System.Linq;
using TAInstaller.Enums;
using TAInstaller.Helpers.Events;
using TAInstaller.Ring;

namespace TAInstaller.Helpers
{
    /// <summary>
    /// Fills an app's install result, from which DevicePolicyEvent reports the device policy.
    /// </summary>
    internal class DevicePolicyDataHelper
    {
        /// <summary>
        /// Sends each given value, named after the result property it sets, in one trigger through
        /// EventTriggerManager to the handler registered for result
        /// (ApplicationInstallResult.AppInstanceResultUpdater). A null argument leaves its
        /// property unchanged.
        /// </summary>
        public void UpdateDevicePolicyV1(ApplicationInstallResult result,
            EventOperation? eventName = null,
            Operation? operation = null,
            PolicyEnum? policyEnum = null,
            ActionEnum? actionEnum = null,
            ActionStatusEnum? actionStatusEnum = null,
            MethodEnum? methodEnum = null,
            string currentValue = null,
            string PolicyValue = null,
            PolicyStatus? policyStatus = null,
            DateTime? policyPreExpDate = null,
            DateTime? policyExpDate = null,
            DateTime? policyGraceExpDate = null,
            long? policyErrorCode = null,
            string policyErrorMsg = null,
            bool? ignoreEvent = null,
            bool? refreshEvent = null)
        {
            EventArgs[] values = new[]
            {
                new PropertyInfoEventArgs { Name = "EventName", Value = eventName },
                new PropertyInfoEventArgs { Name = "Operation", Value = operation },
                new PropertyInfoEventArgs { Name = "Policy", Value = policyEnum },
                new PropertyInfoEventArgs { Name = "Action", Value = actionEnum },
                new PropertyInfoEventArgs { Name = "ActionStatus", Value = actionStatusEnum },
                new PropertyInfoEventArgs { Name = "Method", Value = methodEnum },
                new PropertyInfoEventArgs { Name = "CurrentValue", Value = currentValue },
                new PropertyInfoEventArgs { Name = "PolicyValue", Value = PolicyValue },
                new PropertyInfoEventArgs { Name = "PolicyStatus", Value = policyStatus },
                new PropertyInfoEventArgs { Name = "PolicyPreExpDate", Value = policyPreExpDate },
                new PropertyInfoEventArgs { Name = "PolicyExpDate", Value = policyExpDate },
                new PropertyInfoEventArgs { Name = "PolicyGraceExpDate", Value = policyGraceExpDate },
                new PropertyInfoEventArgs { Name = "PolicyErrorCode", Value = policyErrorCode },
                new PropertyInfoEventArgs { Name = "PolicyErrorMsg", Value = policyErrorMsg },
                new PropertyInfoEventArgs { Name = "IgnoreEvent", Value = ignoreEvent },
                new PropertyInfoEventArgs { Name = "RefreshEvent", Value = refreshEvent }
            }.Where(value => value.Value != null).ToArray<EventArgs>();

            EventTriggerManager.Instance.TriggerUpdatePropertyEventHandler(result, values);
        }
    }
}
