/*
 * Delegate for reporting one device policy change against an ApplicationInstallResult. Every
 * parameter after result is optional and nullable, so callers name only the fields they set and
 * the rest arrive as null. The parameter PolicyValue is capitalized, and named arguments must
 * match that case.
 */
using System;
using TAInstaller.Enums;
using TAInstaller.Helpers;
using TAInstaller.IO;
using TAInstaller.Ring;

namespace TAInstaller.Helpers
{
    internal delegate void UpdateDevicePolicyV1(ApplicationInstallResult result,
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
        bool? refreshEvent = null);

}
