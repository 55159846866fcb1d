/*
 * Records the install and policy outcome of one application as a JSON-serializable object and
 * keeps its DateTime stamp current. Each data property setter raises UpdateAppInstallResult, and
 * instances built by the TM, TA, TAI and plugin-package factories subscribe UpdateResult, which
 * copies the signal's UTC time into DateTime. Instances from the TM, TA and plugin-package
 * factories also attach AppInstanceResultUpdater to a private event; that handler maps named
 * PropertyInfoEventArgs values onto the properties. Each factory keeps one lazily created static
 * instance per role and resets AppName on every call. Error messages collect in a set whose reads
 * merge duplicates and cap the joined text at 255 characters.
 */
#region

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Linq;
using TAInstaller.Enums;
using TAInstaller.Helpers.Events;
using TAInstaller.Interfaces;
using TAInstaller.JsonHelper;
using TAInstaller.Util;

#endregion

namespace TAInstaller.Ring
{
    #region

    #endregion

    /// <summary>
    /// Implements IAppEventManager so that AppInstanceResultUpdater can accept it as sender.
    /// Equality and hashing compare the reported fields but leave out DateTime, Name, IgnoreEvent
    /// and RefreshEvent.
    /// </summary>
    class ApplicationInstallResult : ApplicationInstallHelper, IAppEventManager
    {

        #region EventHolders
        /// <summary>
        /// Set directly or through AppInstanceResultUpdater; like every data setter here, it raises
        /// UpdateAppInstallResult.
        /// </summary>
        [JsonProperty("EventName")]
        public string EventName
        {
            get { return _eventName; }
            set
            {
                _eventName = value;
                // Raised on every assignment, even when the value is unchanged, so a subscribed
                // UpdateResult copies the new signal's SignalTimeInUtc into DateTime.
                UpdateAppInstallResult?.Invoke(this, new SignalAppResultDateTime());
            }
        }
        #endregion


        #region Application Properties
        [JsonProperty("AppName")]
        public string AppName
        {
            get { return _appName; }
            // Private setter: within this class only the Get...Instance factories assign it. Each
            // call of a factory reassigns it, which also raises the update event.
            private set
            {
                _appName = value;
                UpdateAppInstallResult?.Invoke(this, new SignalAppResultDateTime());
            }
        }
        /// <summary>
        /// Serialized by name through StringEnumConverter; a fresh instance starts at
        /// Operation.Added from _operation.
        /// </summary>
        [JsonProperty("Operation")]
        [JsonConverter(typeof(StringEnumConverter))]
        public Operation Operation
        {
            get
            {
                return _operation;
            }
            set
            {
                _operation = value;
                UpdateAppInstallResult?.Invoke(this, new SignalAppResultDateTime());
            }
        }

        [JsonProperty("Policy")]
        [JsonConverter(typeof(StringEnumConverter))]
        public PolicyEnum Policy
        {
            get
            {
                return _policy;
            }
            set
            {
                _policy = value;
                UpdateAppInstallResult?.Invoke(this, new SignalAppResultDateTime());
            }
        }

        /// <summary>
        /// Nullable, so it stays null and serializes as null until it is set here or by
        /// AppInstanceResultUpdater.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("Action")]
        public ActionEnum? Action
        {
            get { return _action; }
            set
            {
                _action = value;
                UpdateAppInstallResult?.Invoke(this,new SignalAppResultDateTime());
            }
        }

        [JsonProperty("ActionStatus")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ActionStatusEnum? ActionStatus
        {
            get { return _actionStatus; }
            set
            {
                _actionStatus = value;
                UpdateAppInstallResult?.Invoke(this,new SignalAppResultDateTime());
            }
        }

        [JsonProperty("Method")]
        [JsonConverter(typeof(StringEnumConverter))]
        public MethodEnum Method
        {
            get { return _method; }
            set
            {
                _method = value;
                UpdateAppInstallResult?.Invoke(this,new SignalAppResultDateTime());
            }
        }

        [JsonProperty("CurrentValue")]
        public string CurrentValue
        {
            get { return _currentValue; }
            set
            {
                _currentValue = value;
                UpdateAppInstallResult?.Invoke(this,new SignalAppResultDateTime());
            }
        }

        [JsonProperty("PolicyValue")]
        public string PolicyValue
        {
            get { return _policyValue; }
            set
            {
                _policyValue = value;
                UpdateAppInstallResult?.Invoke(this, new SignalAppResultDateTime());
            }
        }
       
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("PolicyStatus")]
        public PolicyStatus PolicyStatus
        {
            get { return _policyStatus; }
            set
            {
                _policyStatus = value;
                UpdateAppInstallResult?.Invoke(this,new SignalAppResultDateTime());
            }
        }

        /// <summary>
        /// The three policy dates are nullable and written through EventDateTimeConverterHelper
        /// with the given format string.
        /// </summary>
        [JsonProperty("PolicyPreExpDate")]
        [JsonConverter(typeof(EventDateTimeConverterHelper), "yyyyMMddTHHmmss")]
        public DateTime? PolicyPreExpDate
        {
            get { return _policyPreExpDate; }
            set
            {
                _policyPreExpDate = value;
                UpdateAppInstallResult?.Invoke(this,new SignalAppResultDateTime());
            }
        }

        [JsonProperty("PolicyExpDate")]
        [JsonConverter(typeof(EventDateTimeConverterHelper), "yyyyMMddTHHmmss")]
        public DateTime? PolicyExpDate
        {
            get { return _policyExpDate; }
            set
            {
                _policyExpDate = value;
                UpdateAppInstallResult?.Invoke(this, new SignalAppResultDateTime());
            }
        }

        [JsonProperty("PolicyGraceExpDate")]
        [JsonConverter(typeof(EventDateTimeConverterHelper), "yyyyMMddTHHmmss")]
        public DateTime? PolicyGraceExpDate
        {
            get { return _policyGraceExpDate; }
            set
            {
                _policyGraceExpDate = value;
                UpdateAppInstallResult?.Invoke(this,new SignalAppResultDateTime());
            }
        }

        /// <summary>
        /// AppInstanceResultUpdater fills this through Convert.ToInt64.
        /// </summary>
        [JsonProperty("PolicyErrorCode")]
        public long? PolicyErrorCode
        {
            get { return _policyErrorCode; }
            set
            {
                _policyErrorCode = value;
                UpdateAppInstallResult?.Invoke(this,new SignalAppResultDateTime());
            }
        }


        /// <summary>
        /// Backed by the _policyErrorMsg set: the setter adds one message at a time, and the getter
        /// returns them all joined with ". ". Reading has side effects, since
        /// VerifyDuplicateMessages may rewrite the set, and serialization, Equals and GetHashCode
        /// all read this property.
        /// </summary>
        [JsonProperty("PolicyErrorMsg")]
        public string PolicyErrorMsg
        {

            get
            {
                // Runs before the join so that repeated comma-separated parts are merged first.
                VerifyDuplicateMessages();

                var policyErrorMsg = string.Join(". ", _policyErrorMsg);
                // Example: a 300-character join gives deductedLength 45, so Substring keeps the
                // first 255 characters. Trim can then shorten the text further, and the warning
                // logs 300 and 45.
                if (policyErrorMsg.Length > 255)
                {
                  var totalLength = policyErrorMsg.Length;
                  var deductedLength = policyErrorMsg.Length - 255;
                  policyErrorMsg = policyErrorMsg.Substring(0, totalLength-deductedLength).Trim();
                  Log.Warning($"Policy error message length: {totalLength} and truncate length: {deductedLength} sending to server limit: 255");
                }
                  
                return policyErrorMsg;
            }
            set
            {

                // FindAndRemoveDuplicateMessages may drop stored messages that the new one
                // contains. It returns false when the new value is blank or is contained in the
                // first stored message it checks.
                if (!FindAndRemoveDuplicateMessages(value)) return;

                // HashSet.Add returns false for an exact repeat, so the event fires only when the
                // set actually gains a message.
                if (_policyErrorMsg.Add(value))
                {
                    UpdateAppInstallResult?.Invoke(this,new SignalAppResultDateTime());
                }
            }
        }
        #endregion

        #region IgnoreChanges

        /// <summary>
        /// IgnoreEvent and RefreshEvent are kept out of the JSON payload. They are set directly or
        /// by AppInstanceResultUpdater from text that bool.TryParse accepts, and neither raises an
        /// update event.
        /// </summary>
        [JsonIgnore]
        public bool IgnoreEvent { get; set; }

        #endregion

        #region RefreshEvent
        [JsonIgnore]
        public bool RefreshEvent { get; set; }
        #endregion

        #region InstallResultDetails(DateTime)
        /// <summary>
        /// Starts at the UTC time of construction and is then overwritten by UpdateResult on each
        /// change signal. Instances without that subscription keep the construction time unless it
        /// is set directly.
        /// </summary>
        [JsonProperty("DateTime")]
        [JsonConverter(typeof(EventDateTimeConverterHelper), "yyyyMMdd'T'HHmmss")]
        public DateTime DateTime { get; set; } = DateTime.UtcNow;

        #endregion
        #region Private Variables

        private string _eventName ;

        /// <summary>
        /// A fresh instance gets Operation.Added, PolicyEnum.None and PolicyStatus.NA; the other
        /// fields start null or at their enum's zero value.
        /// </summary>
        private Operation _operation = Operation.Added;

        private PolicyEnum _policy = PolicyEnum.None;
        private string _appName;

        private ActionEnum? _action;
        private ActionStatusEnum? _actionStatus;
        private MethodEnum _method;
        private string _currentValue;
        private string _policyValue;
        private PolicyStatus _policyStatus = PolicyStatus.NA;
        private DateTime? _policyPreExpDate;
        private DateTime? _policyExpDate;
        private DateTime? _policyGraceExpDate;
        private long? _policyErrorCode;
        /// <summary>
        /// Holds distinct error messages. The joined output follows HashSet enumeration order,
        /// which the type does not promise.
        /// </summary>
        private HashSet<string> _policyErrorMsg = new HashSet<string>();
        #endregion

        /// <summary>
        /// Not serialized. The TM, TA and plugin-package factories set it, and the other factories
        /// leave it null.
        /// </summary>
        [JsonIgnore]
        public string Name { get; set; }

        #region EventHandler

        /// <summary>
        /// Raised by every data setter; handlers receive the instance and a new
        /// SignalAppResultDateTime.
        /// </summary>
        internal event UpdateAppInstallResult UpdateAppInstallResult;

        /// <summary>
        /// Only this class can raise it. The TM, TA and plugin-package factories attach
        /// AppInstanceResultUpdater to it.
        /// </summary>
        private event UpdatePropertyEventHandler PropertyEventHanlder;

        private static ApplicationInstallResult TMappInstance = null;
        /// <summary>
        /// Decides whether a new message should be added and removes stored messages that the new
        /// one supersedes. An empty set accepts any value; otherwise a null or whitespace value is
        /// refused. Stored messages found inside the new one are removed and the new one is
        /// accepted: stored "disk full" and new "disk full on C" gives true. If none were removed,
        /// the result comes from the first message the set enumerates: stored "disk full" and new
        /// "disk" gives false. Exceptions are rethrown wrapped with the set's count and the
        /// message.
        /// </summary>
        public bool FindAndRemoveDuplicateMessages(string formatedErrorMsg)
        {
            try
            {
                if (_policyErrorMsg.Count() <= 0)
                {
                  return true;
                }

                if (!string.IsNullOrWhiteSpace(formatedErrorMsg))
                {
                    if (_policyErrorMsg.RemoveWhere((string errorMsg) => formatedErrorMsg.Contains(errorMsg)) == 0)
                    {
                        foreach (var policyErrorStr in _policyErrorMsg)
                        {
                            return !policyErrorStr.Contains(formatedErrorMsg);
                        }
                    }
                }
                else { return false; }
            }
            catch(Exception e)
            {
                throw new Exception($"exception in VerifyDuplicatesMessage hashset count: {_policyErrorMsg.Count()}: message: {formatedErrorMsg} exception: {e.Message}", e);
            }
            return true;
        }

        /// <summary>
        /// Merges repeated comma-separated parts across all stored messages into one entry. The
        /// messages are joined with ". " and split on commas. The set is left as is when there are
        /// fewer than two parts or no trimmed part repeats. Example: {"X, Y, X"} splits into "X", "
        /// Y", " X"; "X" repeats, so the set becomes a single entry joining the distinct parts,
        /// such as "X, Y". No update event is raised.
        /// </summary>
        public void VerifyDuplicateMessages()
        {
          try
          {
            if(_policyErrorMsg.Count <= 0)
            return;
            var policyErrorString = string.Join(". ", _policyErrorMsg);
            // The split is on ',' only, so text joined by ". " stays inside one piece: {"A, B",
            // "B"} splits into "A" and " B. B", and no duplicate is found.
            var policyErrorStringArr = policyErrorString.Split(',');
            if (policyErrorStringArr.Length <= 1)
              return;

            var hashSet = new HashSet<string>();
            var hasDuplicate = false;
            foreach (var subString in policyErrorStringArr)
            {
              if(hashSet.Add(subString.Trim()) == false)
              {
                hasDuplicate = true;
              }
            }

            if (!hasDuplicate)
              return;

            // All stored messages are replaced by one entry, so separate messages become a single
            // comma-joined string.
            _policyErrorMsg.Clear();
            _policyErrorMsg.Add(string.Join(", ", hashSet));

          }
          catch(Exception e)
          {
            throw new Exception("exception in VerifyDuplicatesMessages: " + e.Message, e);
          }
          
        }
        /// <summary>
        /// Returns the shared TM-Client instance. UpdateResult and AppInstanceResultUpdater are
        /// attached only on the first call, when the instance is created. AppName is reassigned on
        /// every call, which raises the update event and so refreshes DateTime.
        /// </summary>
        public static ApplicationInstallResult GetTMAppInstance()
        {
            if (TMappInstance == null)
            {
                TMappInstance = new ApplicationInstallResult();
                TMappInstance.UpdateAppInstallResult += UpdateResult;
                TMappInstance.PropertyEventHanlder += AppInstanceResultUpdater;
                TMappInstance.Name = "TM-Client";

            }
            TMappInstance.AppName = "TM-Client";
            return TMappInstance;
        }

        private static ApplicationInstallResult TAappInstance = null;
        /// <summary>
        /// Follows the same pattern as GetTMAppInstance for the TA-Client instance, with its own
        /// static field.
        /// </summary>
        public static ApplicationInstallResult GetTAAppInstance()
        {
            if (TAappInstance == null)
            {
                TAappInstance = new ApplicationInstallResult();
                TAappInstance.UpdateAppInstallResult += UpdateResult;
                TAappInstance.PropertyEventHanlder += AppInstanceResultUpdater;
                TAappInstance.Name = "TA-Client";

            }
            TAappInstance.AppName = "TA-Client";
            return TAappInstance;
        }
        /// <summary>
        /// Applies named values to a sender that is an ApplicationInstallResult. Any other sender,
        /// a null values array, and arguments that are not PropertyInfoEventArgs are skipped. Each
        /// property name selects one property; unknown names are ignored, and a null Value leaves
        /// the property unchanged. Each applied value goes through the property setter, so it also
        /// raises the update event.
        /// </summary>
        public static void AppInstanceResultUpdater(IAppEventManager sender, params EventArgs[] values)
        {
            var appInstallRes = sender as ApplicationInstallResult;
            if (appInstallRes == null)
                return;
            var enumerable = values ?? Enumerable.Empty<EventArgs>();
            foreach (var valueObj in enumerable)
            {
                var eventPropertyObj = valueObj as PropertyInfoEventArgs;
                if (eventPropertyObj != null) //event property object
                {
                    if (eventPropertyObj.Name == "EventName")
                    {
                        if(eventPropertyObj.Value != null)
                        {
                          appInstallRes.EventName = Convert.ToString(eventPropertyObj.Value);
                        }
                    }
                    else if (eventPropertyObj.Name == "Operation") //Operation
                    {
                        // Enum values arrive as text and are parsed case-sensitively with
                        // Enum.TryParse. Text that does not parse leaves the property unchanged.
                        if (eventPropertyObj.Value != null && Enum.TryParse(Convert.ToString(eventPropertyObj.Value), out Operation operation))
                            appInstallRes.Operation = operation;
                    }
                    else if (eventPropertyObj.Name == "Policy") //Policy
                    {
                        if (eventPropertyObj.Value != null && Enum.TryParse(Convert.ToString(eventPropertyObj.Value), out PolicyEnum policy))
                            appInstallRes.Policy = policy;
                    }
                    else if (eventPropertyObj.Name == "Action")
                    {
                        if (eventPropertyObj.Value != null && Enum.TryParse(Convert.ToString(eventPropertyObj.Value), out ActionEnum action))
                            appInstallRes.Action = action;
                    }
                    else if (eventPropertyObj.Name == "ActionStatus") //ActionStatus
                    {
                        if (eventPropertyObj.Value != null && Enum.TryParse(Convert.ToString(eventPropertyObj.Value), out ActionStatusEnum action))
                            appInstallRes.ActionStatus = action;
                    }
                    else if (eventPropertyObj.Name == "Method")
                    {
                        if (eventPropertyObj.Value != null && Enum.TryParse(Convert.ToString(eventPropertyObj.Value), out MethodEnum actionTakenBy))
                            appInstallRes.Method = actionTakenBy;
                    }
                    else if (eventPropertyObj.Name == "CurrentValue")
                    {
                      if (eventPropertyObj.Value != null)
                      {
                        // Convert.ToString of a non-null value is used as is; the ?? only covers a
                        // conversion that yields null.
                        appInstallRes.CurrentValue = Convert.ToString(eventPropertyObj.Value) ?? string.Empty;;
                      }
                        
                    }
                    else if (eventPropertyObj.Name == "PolicyValue")
                    {
                      if (eventPropertyObj.Value != null)
                      {
                        appInstallRes.PolicyValue = Convert.ToString(eventPropertyObj.Value) ?? string.Empty; ;
                      }
                    }
                    else if (eventPropertyObj.Name == "PolicyStatus") //PolicyStatus
                    {
                        if (eventPropertyObj.Value != null && Enum.TryParse(Convert.ToString(eventPropertyObj.Value), out PolicyStatus policyStatus))
                            appInstallRes.PolicyStatus = policyStatus;
                    }
                    else if (eventPropertyObj.Name == "PolicyPreExpDate") // Policy Pre expire date
                    {
                        // Convert.ToDateTime converts DateTime values directly and parses strings
                        // with the current culture. Text that is not a date throws instead of
                        // being skipped.
                        if (eventPropertyObj.Value != null)
                            appInstallRes.PolicyPreExpDate = Convert.ToDateTime(eventPropertyObj.Value);
                    }
                    else if (eventPropertyObj.Name == "PolicyExpDate") //Policy Expire DateTime
                    {
                        if (eventPropertyObj.Value != null)
                            appInstallRes.PolicyExpDate = Convert.ToDateTime(eventPropertyObj.Value);
                    }
                    else if (eventPropertyObj.Name == "PolicyGraceExpDate") // Policy Grace DateTime
                    {
                        if (eventPropertyObj.Value != null)
                            appInstallRes.PolicyGraceExpDate = Convert.ToDateTime(eventPropertyObj.Value);
                    }
                    else if (eventPropertyObj.Name == "PolicyErrorCode") // Policy Error Code
                    {
                        // Convert.ToInt64 throws on non-numeric text and on values outside the
                        // long range.
                        if (eventPropertyObj.Value != null)
                            appInstallRes.PolicyErrorCode = Convert.ToInt64(eventPropertyObj.Value);
                    }
                    else if (eventPropertyObj.Name == "PolicyErrorMsg") //Policy Error Message
                    {
                       // Unlike the other cases, a null Value is not skipped here: it becomes an
                       // empty string and still reaches the setter.
                       var policyErrorMsg = (Convert.ToString(eventPropertyObj.Value) ?? string.Empty).Trim();

                        // Leading commas are stripped one at a time, and each trimmed intermediate
                        // string is assigned. For example, ",, a" passes ", a" and then "a" to the
                        // setter, whose duplicate rules decide what stays.
                        if (policyErrorMsg.StartsWith(","))
                        {
                            while (policyErrorMsg.StartsWith(","))
                            {
                                var index = policyErrorMsg.IndexOf(",");
                                if (index == 0)
                                {
                                    // With index 0, this takes every character after the leading
                                    // comma.
                                    policyErrorMsg = policyErrorMsg.Substring(index + 1, policyErrorMsg.Length - 1);
                                    
                                }
                                policyErrorMsg = policyErrorMsg.Trim();
                                appInstallRes.PolicyErrorMsg = policyErrorMsg;
                            }
                        }
                        else
                        {
                            policyErrorMsg = policyErrorMsg.Trim();
                            appInstallRes.PolicyErrorMsg = policyErrorMsg;
                        }
                       
                    }
                    else if (eventPropertyObj.Name == "IgnoreEvent")
                    {
                        if (eventPropertyObj.Value != null && bool.TryParse(Convert.ToString(eventPropertyObj.Value), out bool ignoreEvent))
                            appInstallRes.IgnoreEvent = ignoreEvent;
                    }
                    else if (eventPropertyObj.Name == "RefreshEvent")
                    {
                        if (eventPropertyObj.Value != null && bool.TryParse(Convert.ToString(eventPropertyObj.Value), out bool refreshEvent))
                            appInstallRes.RefreshEvent = refreshEvent;
                    }
                }
            }
        }


        #endregion

        #region Application Config
        /// <summary>
        /// The TAI instance subscribes UpdateResult but not AppInstanceResultUpdater, and its Name
        /// stays null.
        /// </summary>
        private static ApplicationInstallResult TAIAppInstance;

        public static ApplicationInstallResult GetTAIAppInstance()
        {
            if (TAIAppInstance == null)
            {
                TAIAppInstance = new ApplicationInstallResult();
                TAIAppInstance.UpdateAppInstallResult += UpdateResult;

            }
            TAIAppInstance.AppName = "HPInsightsUpdater";
            return TAIAppInstance;
        }

        private static ApplicationInstallResult TAIProxyAppInstance = null;

        /// <summary>
        /// Creates the proxy instance with no event subscriptions, so its DateTime keeps the
        /// construction time. Every call also sets the static _fileFullPath to
        /// Constants.TAIProxyOutputPath, even when the existing instance is returned.
        /// </summary>
        public static ApplicationInstallResult GetTAIProxyAppInstance()
        {
            if (TAIProxyAppInstance == null)
            {
                TAIProxyAppInstance = new ApplicationInstallResult();

            }
            TAIProxyAppInstance.AppName = "HPInsightsUpdater";
            _fileFullPath = Constants.TAIProxyOutputPath;
            return TAIProxyAppInstance;
        }

        private static ApplicationInstallResult TMPolicyActionAppInstance = null;

        /// <summary>
        /// The policy-action factories create instances with no subscriptions and no Name. These
        /// instances are separate from the ones returned by GetTMAppInstance, GetTAAppInstance and
        /// GetPluginPkgAppInstance.
        /// </summary>
        public static ApplicationInstallResult GetTMPolicyActionAppInstance()
        {
            if (TMPolicyActionAppInstance == null)
            {
                TMPolicyActionAppInstance = new ApplicationInstallResult();


            }
            TMPolicyActionAppInstance.AppName = "TM-Client";
            return TMPolicyActionAppInstance;
        }

        private static ApplicationInstallResult TAPolicyActionAppInstance = null;

        /// <summary>
        /// TA-Client counterpart of GetTMPolicyActionAppInstance.
        /// </summary>
        public static ApplicationInstallResult GetTAPolicyActionAppInstance()
        {
            if (TAPolicyActionAppInstance == null)
            {

        
                TAPolicyActionAppInstance = new ApplicationInstallResult();
            }
            TAPolicyActionAppInstance.AppName = "TA-Client";
            return TAPolicyActionAppInstance;
        }


        /// <summary>
        /// Compares all reported fields. PolicyErrorMsg is read through its getter on both sides,
        /// so the comparison may rewrite either set and compares the joined, truncated text.
        /// </summary>
        protected bool Equals(ApplicationInstallResult obj)
        {
            if (obj != null && EventName == obj.EventName && AppName == obj.AppName 
                    && this.Operation == obj.Operation && this.Policy == obj.Policy
                    && this.Action == obj.Action && this.ActionStatus == obj.ActionStatus && this.Method == obj.Method
                    && this.CurrentValue == obj.CurrentValue && this.PolicyValue == obj.PolicyValue
                    && this.PolicyStatus == obj.PolicyStatus && this.PolicyPreExpDate == obj.PolicyPreExpDate
                    && this.PolicyExpDate == obj.PolicyExpDate && this.PolicyGraceExpDate == obj.PolicyGraceExpDate
                    && this.PolicyErrorCode == obj.PolicyErrorCode && this.PolicyErrorMsg == obj.PolicyErrorMsg)
            {
                return true;
            }
            return false;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // Requires the exact same runtime type, so a subclass instance never equals a
            // base-class instance.
            if (obj.GetType() != this.GetType())
                return false;
            return Equals((ApplicationInstallResult)obj);
        }

        /// <summary>
        /// Serializes the properties that are not marked JsonIgnore, so Name, IgnoreEvent and
        /// RefreshEvent are left out. Reading PolicyErrorMsg during serialization runs its merge
        /// and truncation.
        /// </summary>
        public override string ToString()
        {
            if (this != null && this != null)
            {
                return JsonConvert.SerializeObject(this,Newtonsoft.Json.Formatting.None);
            }

            return string.Empty;
        }

        /// <summary>
        /// Combines the same fields as Equals, multiplying by -397 and letting overflow wrap; the
        /// seed is 397 * -397 = -157609. Null strings and null nullables add 0. The result changes
        /// whenever any of these properties changes, so an instance kept in a hash-based collection
        /// must not be modified.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                const int factorPrime = -397;

                var hashCode = 397 * factorPrime + EqualityComparer<string>.Default.GetHashCode(EventName);

                hashCode = (hashCode * factorPrime) + EqualityComparer<string>.Default.GetHashCode(AppName);
                hashCode = (hashCode * factorPrime) + Operation.GetHashCode();
                hashCode = (hashCode * factorPrime) + Policy.GetHashCode();
                hashCode = (hashCode * factorPrime) + Action.GetHashCode();
                hashCode = (hashCode * factorPrime) + ActionStatus.GetHashCode();
                hashCode = (hashCode * factorPrime) + Method.GetHashCode();
                hashCode = (hashCode * factorPrime) + EqualityComparer<string>.Default.GetHashCode(CurrentValue);
                hashCode = (hashCode * factorPrime) + EqualityComparer<string>.Default.GetHashCode(PolicyValue);
                hashCode = (hashCode * factorPrime) + PolicyStatus.GetHashCode();
                hashCode = (hashCode * factorPrime) + PolicyPreExpDate.GetHashCode();
                hashCode = (hashCode * factorPrime) + PolicyExpDate.GetHashCode();
                hashCode = (hashCode * factorPrime) + PolicyGraceExpDate.GetHashCode();
                hashCode = (hashCode * factorPrime) + PolicyErrorCode.GetHashCode();
                hashCode = (hashCode * factorPrime) + EqualityComparer<string>.Default.GetHashCode(PolicyErrorMsg);

                return hashCode;
            }
        }
        /// <summary>
        /// Acts only on a SignalAppResultDateTime argument and a non-null sender, and copies its
        /// SignalTimeInUtc into DateTime. The DateTime setter raises no event, so this cannot loop.
        /// </summary>
        private static void UpdateResult(ApplicationInstallResult sender, EventArgs args)
        {
            if (args is SignalAppResultDateTime signalAppResultDateTime && sender != null)
            {
                sender.DateTime = signalAppResultDateTime.SignalTimeInUtc;
            }

        }

        private static ApplicationInstallResult PluginPkgAppInstance = null;
        /// <summary>
        /// Plugin-Package counterpart of GetTMAppInstance, with the same two subscriptions and Name
        /// set.
        /// </summary>
        public static ApplicationInstallResult GetPluginPkgAppInstance()
        {
            if (PluginPkgAppInstance == null)
            {
                PluginPkgAppInstance = new ApplicationInstallResult();
                PluginPkgAppInstance.UpdateAppInstallResult += UpdateResult;
                PluginPkgAppInstance.PropertyEventHanlder += AppInstanceResultUpdater;
                PluginPkgAppInstance.Name = "Plugin-Package";

            }
            PluginPkgAppInstance.AppName = "Plugin-Package";
            return PluginPkgAppInstance;
        }

        private static ApplicationInstallResult PluginPkgPolicyActionAppInstance = null;

        /// <summary>
        /// Plugin-Package counterpart of GetTMPolicyActionAppInstance, with no subscriptions.
        /// </summary>
        public static ApplicationInstallResult GetPluginPkgPolicyActionAppInstance()
        {
            if (PluginPkgPolicyActionAppInstance == null)
            {


                PluginPkgPolicyActionAppInstance = new ApplicationInstallResult();
            }
            PluginPkgPolicyActionAppInstance.AppName = "Plugin-Package";
            return PluginPkgPolicyActionAppInstance;
        }
        #endregion

    }
}
