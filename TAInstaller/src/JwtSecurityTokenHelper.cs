/*
 * A process-wide singleton that passes a JWT, and optionally a server public key, to a fixed set
 * of receiver executables by launching each one with a quoted argument list. Construction works
 * out the parent process name once, after a signature check, and that name travels as trailing
 * arguments. CreateInstance must run before GetIntance, and SetServerPublicKey must run before
 * SendToProcesses for the key to be included. SendToProcesses walks the static receiver table and
 * filters each entry by the caller's per-app flag, service presence and executable signature. It
 * then launches the executable and marks the entry as sent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.IdentityModel.Tokens.Jwt;
using TAInstaller.Util;
using System.IO;
using TAInstaller.Helpers;
using TAInstaller.Model;

namespace TAInstaller
{
    internal sealed class JwtSecurityTokenHelper
    {
        #region Const Key Variable

        /// <summary>
        /// Switch names written before their values in the launched command line. The token pair
        /// always comes first.
        /// </summary>
        public const string JwtArgKey = "--jwebtoken";
        public const string ServerPubKey = "--serverpubkey";
        public const string ParentProcessNameArgKey = "--parentprocessname";

        #endregion

        #region Static Variable

        /// <summary>
        /// Serializes creation and retrieval of the single instance.
        /// </summary>
        private static readonly object _opsMutex = new object();
        /// <summary>
        /// Keys match the names callers put in ArgsSendToHelper.ServicesToSendData. ServiceName
        /// must resolve to a registered service, and ServiceExePath is both signature-checked and
        /// launched. Entries are static, so an ArgsSend flag set after a successful delivery
        /// persists for the whole process.
        /// </summary>
        private static readonly Dictionary<string, JwtTokenReceiverApp> _receiverAppKeyValue = new Dictionary<string, JwtTokenReceiverApp>()
        {
            { "TouchpointAnalyticsClient", new JwtTokenReceiverApp() { ServiceName = "HPTouchpointAnalyticsService", ServiceExePath = Constants.TACServicePath} },

            { "Techpluse", new JwtTokenReceiverApp() { ServiceName = "hpLHAgent", ServiceExePath = Constants.TMServicePath} },

            { "HPTouchpointManagerTray", new JwtTokenReceiverApp() { ServiceName = "HPTouchpointManagerTray", ServiceExePath = Constants.TMTrayPath} }
        };

        private static JwtSecurityTokenHelper _instance;

        #endregion

        #region Class Variable

        private readonly JwtSecurityTokenHandler _jwtSecurityTokenHandler;
        /// <summary>
        /// Fixed at construction. A later CreateInstance call with a different token does not
        /// replace it.
        /// </summary>
        private readonly string _jwtContent = string.Empty;
        /// <summary>
        /// Computed once in the constructor. An empty array makes SendToProcesses return before
        /// launching anything.
        /// </summary>
        private readonly string[] _parentProcessArgs;
        private string _serverPubContent = string.Empty;

        #endregion

        #region Constructor

        /// <summary>
        /// Performs the parent-process lookup and signature check, so creating the instance
        /// involves process and file I/O.
        /// </summary>
        private JwtSecurityTokenHelper(string jwtContent)
        {
            _jwtContent = jwtContent;
            _jwtSecurityTokenHandler = new JwtSecurityTokenHandler();
            _parentProcessArgs = GetParentProcessArgsValue();
        }

        #endregion

        #region Public Method

        /// <summary>
        /// The first call wins. Later calls ignore their jwtContent and return the existing
        /// instance.
        /// </summary>
        public static JwtSecurityTokenHelper CreateInstance(string jwtContent)
        {
            lock (_opsMutex)
            {
                if(_instance == null)
                {
                    Log.Info("Creating [JwtSecurityTokenHelper] instance");
                    _instance = new JwtSecurityTokenHelper(jwtContent);
                }
                Log.Info("Returning [JwtSecurityTokenHelper] instance");
                return _instance;
            }
        }

        /// <summary>
        /// Returns null if CreateInstance has not run yet, so callers must check for null.
        /// </summary>
        public static JwtSecurityTokenHelper GetIntance()
        {
            lock (_opsMutex)
            {
                if (_instance == null)
                {
                    Log.Error("Error :: [GetIntance][JwtSecurityTokenHelper] instance is Null");
                }
                else
                {
                    Log.Info("[GetIntance] Returning [JwtSecurityTokenHelper] instance");
                }
                return _instance;
            }
        }

        /// <summary>
        /// A null or empty key is ignored, so an earlier key is never cleared.
        /// </summary>
        public void SetServerPublicKey(string serverPublicKey)
        {
            if (!string.IsNullOrEmpty(serverPublicKey))
            {
                _serverPubContent = serverPublicKey;
            }
        }

        /// <summary>
        /// Runs its guards in order, and any failure returns before a process is launched.
        /// CanReadToken only checks that the token is well-formed, not its signature. Each
        /// receiver's work sits in its own try block, so an exception for one app does not stop the
        /// others.
        /// </summary>
        public void SendToProcesses(ArgsSendToHelper helper)
        {
            Dictionary<string, bool> servicesToSendData = helper?.ServicesToSendData;
            if (servicesToSendData == null || servicesToSendData.Count == 0)
            {
                Log.Warning("'servicesToSendData' Value cannot be Empty/Null.");
                return;
            }

            if (string.IsNullOrWhiteSpace(_jwtContent))
            {
                Log.Info("Token can't be empty/null.");
                return;
            }

            if(!_jwtSecurityTokenHandler.CanReadToken(_jwtContent))
            {
                Log.Info("No valid token passed.");
                return;
            }

            if (_receiverAppKeyValue == null || _receiverAppKeyValue.Count == 0)
            {
                Log.Info("No Service info found to pass token.");
                return;
            }

            if (_parentProcessArgs == null || _parentProcessArgs.Count() == 0)
            {
                Log.Info("No Jwt Sender infomation found.");
                return;
            }

            ServiceControlHelper serviceControlHelper = new ServiceControlHelper();
            // Move data to service/Other dependable process
            foreach (var newPair in _receiverAppKeyValue)
            {
                try
                {
                    // Check whether value exist.
                    if (!servicesToSendData.TryGetValue(newPair.Key, out bool valueToSendToReceiver))
                    {
                        Log.Warning("Unable to get value for key [" + newPair.Key + "], Skip sending data for ["+ newPair.Key + "] app.");
                        continue;
                    }

                    Log.Info(string.Format("Sending value to [{0}] status..?? :: [{1}]", newPair.Key, valueToSendToReceiver));
                    if (!valueToSendToReceiver)
                    {
                        continue;
                    }

                    // Validate receiver app
                    JwtTokenReceiverApp receiverApp = newPair.Value;
                    if(receiverApp == null)
                    {
                        Log.Warning("Receiver token app is null or empty. Skip sending information.");
                        continue;
                    }
                    if (string.IsNullOrWhiteSpace(receiverApp.ServiceName) || string.IsNullOrWhiteSpace(receiverApp.ServiceExePath))
                    {
                        Log.Info("No valid service name found :: '" + receiverApp.ServiceName + "' :: '" + receiverApp.ServiceExePath + "', skip sending jwt content");
                        continue;
                    }
                    else if(receiverApp.ArgsSend)
                    {
                        Log.Info("Argument already send to '" + receiverApp.ServiceName + "', skip sending jwt content");
                        continue;
                    }

                    // The service only has to be registered. Its status is logged but not checked,
                    // so the executable is launched even if the service is stopped.
                    var sService = serviceControlHelper.GetService(receiverApp.ServiceName);
                    if(sService == null)
                    {
                        Log.Warning("Unable to find [" + receiverApp.ServiceName + "] service, skip sending jwttoken..!!");
                        continue;
                    }
                    Log.Info(string.Format("Service '{0}' status :: {1}", sService.ServiceName, sService.Status));
                    FileInfo fileInfo = new FileInfo(receiverApp.ServiceExePath);
                    // The file checked here is the same file that is launched.
                    if (!VerifyFileSignature(receiverApp.ServiceName, fileInfo))
                    {
                        Log.Info("Warning :: [" + fileInfo?.FullName + "] is not IXVEVO signed.");
                        continue;
                    }
                    
                    // True means the launch succeeded, not that the receiver accepted the data.
                    bool sendDataStatus = SendDataToProcess(fileInfo, _parentProcessArgs);
                    Log.Info(string.Format("Data send to [{0}] status :: [{1}]", receiverApp.ServiceName, sendDataStatus));
                    if (sendDataStatus)
                    {
                        receiverApp.ArgsSend = true;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error while sending data to process(s). Exception :: " + ex.Message);
                }
            }
        }

        #endregion

        #region Common Method

        /// <summary>
        /// Waits up to 10 seconds (10000 ms) for the launched process but returns true whether or
        /// not it exits, and ignores its exit code. False comes back only for a null fileInfo or an
        /// exception during start or wait.
        /// </summary>
        private bool SendDataToProcess(FileInfo fileInfo, string[] args)
        {
            try
            {
                if(fileInfo == null)
                {
                    Log.Warning("'fileInfo' value cannot be 'NULL', Skip sending data.!!");
                    return false;
                }

                string argString = ConvertToArgument(args);
                Log.Info("Sending data to the process :: '" + fileInfo.FullName + "'");
                var service = Process.Start(new ProcessStartInfo
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    FileName = fileInfo.FullName,
                    Arguments = argString,
                    Verb = "runas"
                });
                service.WaitForExit(Convert.ToInt32(TimeSpan.FromSeconds(10).TotalMilliseconds));
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Unable to send data to the process at path :: " + fileInfo?.FullName + ".Exception :: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Builds the arguments in a fixed order: the token pair, then the key pair if one is set,
        /// then the parent arguments. For example, with a key and a parent named foo: "--jwebtoken"
        /// "&lt;token&gt;" "--serverpubkey" "&lt;key&gt;" "--parentprocessname" "foo".
        /// </summary>
        private string ConvertToArgument(string[] args)
        {
            // Add jwt content
            List<string> argContent = new List<string>() { JwtArgKey, _jwtContent };

            // Add serverpubkey argument
            if (!string.IsNullOrEmpty(_serverPubContent))
            {
                argContent.Add(ServerPubKey);
                argContent.Add(_serverPubContent);
            }

            // Add remaining arguments
            if (args != null && args.Count() > 0)
            {
                argContent.AddRange(args);
            }
            return ArgumentParsingHelper.ConvertToArgument(argContent);
        }

        /// <summary>
        /// Returns the parent-name switch followed by the lowercased parent process name. It
        /// returns an empty array when there is no parent or executable path, the signature check
        /// fails, or an exception occurs, and that empty array later blocks all sending.
        /// </summary>
        private string[] GetParentProcessArgsValue()
        {
            try
            {
                System.Diagnostics.Process parentProcess = ProcessUtils.GetParentProcess(Process.GetCurrentProcess());
                if (parentProcess == null)
                {
                    Log.Warning("Unable to get parent process info.");
                    return Array.Empty<string>();
                }
                var exePath = ProcessUtils.GetExecutablePath(parentProcess) ?? string.Empty;
                Log.Info(string.Format("Parent Process Name :: [{0}], ID :: [{1}], Path :: [{2}].", parentProcess.ProcessName, parentProcess.Id, exePath));
                if (string.IsNullOrWhiteSpace(exePath))
                {
                    Log.Info("'exePath' value is null/empty for process [" + parentProcess.ProcessName + "]");
                    return Array.Empty<string>();
                }
                // Reads the machine-level variable and lowercases both sides, so "STABLE" or
                // "stable" skips verification. A missing variable becomes "" and still goes
                // through verification.
                var env = (Environment.GetEnvironmentVariable("TAINSTALLER_ENV", EnvironmentVariableTarget.Machine) ?? string.Empty).ToLower();
                if (env != "Stable".ToLower())
                {
                    if(!VerifyFileSignature(parentProcess.ProcessName, new FileInfo(exePath)))
                    {
                        return Array.Empty<string>();
                    }
                }
                else
                {
                    Log.Info("Skip Verifying File Signature for Env :: [" + (env.ToUpper()) + "]");
                }
                
                return new string[] { ParentProcessNameArgKey, parentProcess.ProcessName?.ToLower() };
            }
            catch (Exception ex)
            {
                Log.Warning("Error GetParentProcessArgsValue :: " + ex.Message);
            }
            return Array.Empty<string>();
        }

        /// <summary>
        /// Returns false for a null or missing file, or when SecurityUtils rejects the signature
        /// against the embedded expected value. processName is used only in log messages.
        /// </summary>
        private bool VerifyFileSignature(string processName, FileInfo fileInfo)
        {
            Log.Info("Verifying Signature for process :: [" + processName + "]");
            if (fileInfo == null)
            {
                Log.Warning("'fileInfo' value cannot be 'NULL' for process :: [" + processName + "]");
                return false;
            }
            if (!fileInfo.Exists)
            {
                Log.Warning("'" + fileInfo.FullName + "' is not found.!!");
                return false;
            }
            if(!SecurityUtils.VerifyFileSignature(fileInfo, "xy3W3vVdYew3ETxmvFCfiDnfNeu94m5g5NPLAVi6bvaG45Hyc9X/h28RcyFkQzhzsaD14YXaZ1kBbAC+7pKFCw=="))
            {
                Log.Warning("'" + fileInfo.FullName + "' signature is not valid.!!");
                Log.Info(string.Format("Unable to send the data '{0}'", fileInfo));
                return false;
            }
            Log.Info(string.Format("Has Valid Signature [{0}]", fileInfo));
            return true;
        }

        #endregion
    }
}
