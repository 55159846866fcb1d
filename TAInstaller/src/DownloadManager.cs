/*
 * Fetches remote files and HTTP responses for the installer, trying each configured proxy before a
 * request with no explicit proxy, and records which route worked in two shared static result
 * objects. The public download helpers funnel into DownloadFile and GetRemoteContent, which buffer
 * a GET body into a MemoryStream. HEAD and other method calls go through HttpWebRequesthandler and
 * return the live WebResponse. For each proxy the code first sends an anonymous request. When that
 * fails with a response that points to an NTLM proxy, it retries with credentials, first as the
 * interactive user and then as the process account. Both request builders can resend after
 * certificate failures that the pinset helper handles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Authentication;
using System.Security.Principal;
using System.Xml.Linq;
using CommonHelperLibrary.Utils;
using TAInstaller.Enums;
using TAInstaller.Helpers;
using TAInstaller.Model;
using TAInstaller.Ring;
using TAInstaller.Util;

namespace TAInstaller
{
    /// <summary>
    /// Every member is static, so every call shares the two result objects below and the TLS
    /// setting made by the static constructor. Calls that set updateProxyInfo all write the same
    /// fields.
    /// </summary>
    public class DownloadManager
    {
        /// <summary>
        /// Per-attempt timeout in milliseconds for WebRequest.Timeout. 150000 ms is 150 seconds, so
        /// each attempt, each retry and each proxy can block for up to two and a half minutes.
        /// </summary>
        private const int RequestTimeout = 150000;
        /// <summary>
        /// Compared for exact equality with a caught exception's Message in the final no-proxy
        /// attempt of HttpWebRequesthandler. Only a general exception with this exact text is
        /// swallowed there instead of rethrown.
        /// </summary>
        private const string TimeoutExceptionMessage = "The operation has timed out";
        /// <summary>
        /// Matched exactly against the inner AuthenticationException message in
        /// IsCertificateException. It is one of two ways a failure is recognised as a certificate
        /// validation error.
        /// </summary>
        private const string ValidationExceptionMessage = "The remote certificate is invalid according to the validation procedure.";
        /// <summary>
        /// Retry budget for certificate failures. The test nRetryCount++ &lt; 2 passes on the first
        /// and second failures only, so a request is sent at most three times before
        /// LogPinException runs and the exception is rethrown.
        /// </summary>
        private const int MAX_VALIDATION_RETRY = 2;
        /// <summary>
        /// Shared outcome record. It is written when a caller passes updateProxyInfo, or through
        /// the decompression overload of SetTAIProxyErrorResult. The request methods recreate it if
        /// they find it null.
        /// </summary>
        private static ApplicationInstallResult TAIProxyResult = null;
        /// <summary>
        /// Shared decision flags set while requests run. HadProxyWorked, HadDirectWorked and
        /// HadNothingWorked are only ever set to true here, HadDecompressContentWorked only to
        /// false, and IsCurrentProxyPresent is reassigned on every request.
        /// </summary>
        private static ProxyOutputDecision ProxyOutputDecision = null;

        /// <summary>
        /// P/Invoke that obtains the token of the user logged on to a given session. SetLastError
        /// lets the caller read the Win32 error with Marshal.GetLastWin32Error when the call
        /// returns false. The call generally succeeds only in a process that holds the TCB
        /// privilege, such as a LocalSystem service.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSQueryUserToken(uint sessionId, out SafeTokenHandle Token);

        /// <summary>
        /// Runs once before the first use of any static member, so both result objects exist and
        /// TLS 1.2 is selected before the first request goes out.
        /// </summary>
        static DownloadManager()
        {
            //Global Constant, ProxyOutput, Output Policy; Keeps track of all the remote object apart from the Plan Json File.
            TAIProxyResult = ApplicationInstallResult.GetTAIProxyAppInstance();

            //Global Constant, ProxyOutputDecision; Keeps track of the decision process util the final output among the remote object apart from the Plan Json File.
            ProxyOutputDecision = ProxyOutputDecision.GetProxyOpDecisionInstance();

            // Process-wide setting: every connection made afterwards through ServicePointManager
            // negotiates TLS 1.2 only, including connections opened by other code in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }
        /// <summary>
        /// Sends a HEAD request through the full proxy chain and returns the response headers. It
        /// returns null if any exception escapes and an empty collection when no response object
        /// came back; a non-OK response still yields its headers.
        /// </summary>
        public static WebHeaderCollection GetHttpRequestHeaders(string url, string callerMRUIdentity, bool updateProxyInfo = false, bool disableRetry = false)
        {
            WebHeaderCollection retHeaders = null;
            try
            {
                // The using block disposes the response once its Headers reference has been taken,
                // so the caller never holds an open connection.
                using (var resp = HttpWebRequesthandler(url, "HEAD", callerMRUIdentity, updateProxyInfo, disableRetry))
                    retHeaders = resp?.Headers ?? new WebHeaderCollection();
            }
            catch(Exception e)
            {
                Log.Info("Exception getting headers for " + url + " : " + e.Message);
            }
            return retHeaders;
        }
        /// <summary>
        /// Downloads a pinset file to localfile, overwriting any existing file, under the pinning
        /// MRU identity. Every failure surfaces as an exception, so the method returns true or
        /// throws and never returns false.
        /// </summary>
        public static bool DownloadPinsetFile(string urlFile, string localfile)
        {
            bool bOK = false;
            try
            {
                // Case-insensitive containment test against Constants.RootPinset. The flag is
                // passed as DownloadFile's updateProxyInfo argument, so only fetches of matching
                // URLs write to the shared proxy result.
                bool bIgnorePinError = urlFile.ToLower().Contains(Constants.RootPinset);
                // The third argument is false, so caches are not bypassed here, unlike in
                // DownloadCompressedJSON.
                using (Stream remoteStream = DownloadFile(urlFile,
                    Constants.CertPinningPinset,
                    false,
                    bIgnorePinError))
                {
                    // The target folder is created first because FileMode.Create creates or
                    // truncates the file but cannot create missing parent folders.
                    FileSystemUtils.CreateDirectory(Path.GetDirectoryName(localfile));
                    FileSystemUtils fileSystemUtils = new FileSystemUtils(localfile);
                    using (FileStream localStream = fileSystemUtils.FileStream(FileMode.Create))
                    {
                        // The remote stream is the MemoryStream built by GetResponseStream and
                        // rewound to zero, so CopyTo writes the whole body.
                        remoteStream.CopyTo(localStream);
                    }
                }
                bOK = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return bOK;
        }
        /// <summary>
        /// Convenience overload that throws away the local path of the saved file.
        /// </summary>
        public static void DownloadCompressedFile(string urlFile, string localDirPath, string callerMRUIdentity, bool updateProxyInfo = false)
        {
            string localRepositoryFilePath;
            DownloadCompressedFile(urlFile, localDirPath, callerMRUIdentity, out localRepositoryFilePath, updateProxyInfo);
        }
        /// <summary>
        /// Fetches urlFile with ".gz" appended and stores the decompressed content under the
        /// original file name in localDirPath. When an InvalidDataException escapes, for example
        /// from decompression, a decompression failure is recorded if updateProxyInfo is set and
        /// the exception is rethrown. Other exceptions are rethrown as they are.
        /// </summary>
        public static void DownloadCompressedFile(string urlFile, string localDirPath, string callerMRUIdentity, out string localRepositoryFilePath, bool updateProxyInfo = false)
        {
            try
            {
                string fileName = Path.GetFileName(urlFile);
                DownloadBinaryFile(urlFile, localDirPath, fileName, callerMRUIdentity, out localRepositoryFilePath, true);
            }
            catch (InvalidDataException decompressExp)
            {
                if (updateProxyInfo)
                {
                    // The error code is the numeric enum value. The description is the text
                    // ExceptionSerializerUtils gives for the enum, with ": " and the exception
                    // message appended when the message is not blank.
                    int DecompressContentError = Convert.ToInt32(ErrorCodes.DecompressContentError);
                    string ErrorDescription = ExceptionSerializerUtils.GetEnumDescription(ErrorCodes.DecompressContentError) + (string.IsNullOrWhiteSpace(decompressExp.Message) ? string.Empty : ": " + decompressExp.Message);
                    // Marks ActionStatus as failed, sets HadDecompressContentWorked to false, then
                    // overwrites PolicyErrorCode and PolicyErrorMsg with the decompression error.
                    SetTAIProxyErrorResult(DecompressContentError, ErrorDescription, true, true);
                }

                throw decompressExp;
            }
            catch (Exception commonExp)
            {
                throw commonExp;
            }
        }

        /// <summary>
        /// These DownloadBinaryFile overloads derive the file name from the URL with
        /// Path.GetFileName and default isCompressed to false. They all end in the FileSystemUtils
        /// overload.
        /// </summary>
        public static void DownloadBinaryFile(string urlFile, string localDirPath, string callerMRUIdentity)
        {
            string localFilePath;
            DownloadBinaryFile(urlFile, localDirPath, callerMRUIdentity, out localFilePath);
        }
        public static void DownloadBinaryFile(string urlFile, string localDirPath, string callerMRUIdentity, out string localFilePath)
        {
            DownloadBinaryFile(urlFile, localDirPath, callerMRUIdentity, out localFilePath, false);
        }
        private static void DownloadBinaryFile(string urlFile, string localDirPath, string callerMRUIdentity, out string localFilePath, bool isCompressed)
        {
            string fileName = Path.GetFileName(urlFile);
            DownloadBinaryFile(urlFile, localDirPath, fileName, callerMRUIdentity, out localFilePath, isCompressed);
        }
        /// <summary>
        /// The local target is localDirPath joined with filename.
        /// </summary>
        private static void DownloadBinaryFile(string urlFile, string localDirPath, string filename, string callerMRUIdentity, out string localFilePath, bool isCompressed)
        {
            FileSystemUtils localFileInfo = new FileSystemUtils(Path.Combine(localDirPath, filename));
            DownloadBinaryFile(urlFile, localFileInfo, callerMRUIdentity, isCompressed, out localFilePath);
        }
        /// <summary>
        /// Core file download. It never updates the shared proxy result (updateProxyInfo is false)
        /// and keeps caching enabled. localFilePath is set only after the file is written, so after
        /// an exception the out value stays empty.
        /// </summary>
        public static void DownloadBinaryFile(string urlFile, FileSystemUtils localfile, string callerMRUIdentity, bool isCompressed, out string localFilePath)
        {
            localFilePath = string.Empty;
            try
            {
                // Compressed mode changes only the URL; the local file keeps the name without .gz.
                string urlFileFormat = isCompressed ? urlFile + ".gz" : urlFile;
                Log.Info("Downloading " + (isCompressed ? "compressed" : "cloud") + " file from '" + urlFileFormat + "'");
                using (Stream remoteStream = DownloadFile(urlFileFormat,
                    callerMRUIdentity
                    ,false
                    ,false))
                {
                    // Ensure directory is created before saving the file locally
                    localfile.CheckAndCreateDirectory();
                    // The as-cast yields the buffered bytes because DownloadFile only returns the
                    // MemoryStream that GetResponseStream built.
                    if (isCompressed)
                    {
                        // Source content is compressed, goal is to store the content in uncompressed form
                        ContentCompressionHelper.DecompressContentToFile((remoteStream as MemoryStream)?.ToArray(), localfile.FileInfo.FullName);
                    }
                    else
                    {
                        // FileMode.Create overwrites an existing file of the same name.
                        using (FileStream localStream = localfile.FileStream(FileMode.Create))
                        {
                            remoteStream.CopyTo(localStream);
                        }
                    }
                    // Reached only after the write has succeeded.
                    localFilePath = localfile.FileInfo.FullName;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Fetches gzip-compressed JSON with caches bypassed and returns it decoded as UTF-8 text.
        /// When updateProxyInfo is set, a decompression failure is recorded in the shared result
        /// before it is rethrown; here the fetch also updates the proxy result.
        /// </summary>
        public static string DownloadCompressedJSON(string url, string callerMRUIdentity, bool updateProxyInfo)
        {
            try
            {
                // byPassCache true sets RequestCacheLevel.BypassCache on every attempt, so local
                // caches are skipped.
                using (Stream remoteStream = DownloadFile(url, 
                    callerMRUIdentity,
                    true,
                    updateProxyInfo))
                {
                    // Returning inside the using block still disposes the stream, after the string
                    // has been built.
                    return ContentCompressionHelper.DecompressContentToString((remoteStream as MemoryStream)?.ToArray(), System.Text.Encoding.UTF8);
                }
            }
            catch (InvalidDataException decompressExp)
            {
                if (updateProxyInfo)
                {
                    int DecompressContentError = Convert.ToInt32(ErrorCodes.DecompressContentError);
                    string ErrorDescription = ExceptionSerializerUtils.GetEnumDescription(ErrorCodes.DecompressContentError) + (string.IsNullOrWhiteSpace(decompressExp.Message) ? string.Empty : ": " + decompressExp.Message);
                    SetTAIProxyErrorResult(DecompressContentError, ErrorDescription, true, true);
                }
                throw decompressExp;
            }
            catch (Exception commonExp)
            {
                throw commonExp;
            }
        }

        /// <summary>
        /// Turns a null result from GetRemoteContent into a WebException, so callers get either a
        /// buffered stream or an exception. The catch logs every failure once more and rethrows it.
        /// </summary>
        private static Stream DownloadFile(string urlFile, string callerMRUIdentity, bool byPassCache = false, bool updateProxyInfo = false)
        {
            try
            {
                Stream remoteStream = GetRemoteContent(urlFile, callerMRUIdentity, byPassCache, updateProxyInfo);
                // GetRemoteContent returns null when the final no-proxy attempt throws or returns
                // a status other than 200.
                if (remoteStream == null)
                {
                    Log.Error("Unable to retrieve remote content.");
                    throw new WebException("Unable to access remote content");
                }
                return remoteStream;
            }
            catch (Exception ex)
            {
                Log.Error("Unable to Download File. Reason: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Returns the live response of a HEAD request, so the caller must close or dispose it. The
        /// constant names the MRU store file used for this kind of call.
        /// </summary>
        public static WebResponse CheckTAInstallerLatestVersion(string url)
        {
            return HttpWebRequesthandler(url, "HEAD", Constants.CheckTAInstallerLatestVersion);
        }

        /// <summary>
        /// Unlike CheckTAInstallerLatestVersion, this returns only the headers and closes the
        /// response itself.
        /// </summary>
        public static WebHeaderCollection CheckTMnstallerLatestVersion(string url)
        {
            return GetHttpRequestHeaders(url, Constants.VersionManager);
        }
        /// <summary>
        /// These wrappers differ only in the MRU identity they pass on. Each returns an open
        /// WebResponse that the caller must dispose, and none of them updates the shared proxy
        /// result.
        /// </summary>
        public static WebResponse DownloadVersionCatalog(string url, string method)
        {
            return HttpWebRequesthandler(url, method, Constants.DownloadVersionCatalog);
        }
        public static WebResponse DownloadCatalogFile(string url, string method)
        {
            return HttpWebRequesthandler(url, method, Constants.CatalogFromUrlFile);
        }
        public static WebResponse DownloadPelroRaConfig(string url, string method)
        {
            return HttpWebRequesthandler(url, method, Constants.DownloadPelroRaConfig);
        }
        public static WebResponse DownloadTAIConfig(string url, string method)
        {
            return HttpWebRequesthandler(url, method, Constants.DownloadTAIConfig);
        }
        /// <summary>
        /// Sends a request with the given HTTP method and returns the open response, trying proxies
        /// first and then a request with no explicit proxy. The result is either a 200 response
        /// from a proxy or whatever the final attempt left in response, which can be a non-OK
        /// response or null. With updateProxyInfo set, the route and any error are recorded in the
        /// shared result. General exceptions from the final attempt propagate unless they match the
        /// timeout text; WebExceptions from it do not propagate.
        /// </summary>
        public static WebResponse HttpWebRequesthandler(string url, string method, string callerMRUIdentity, bool updateProxyInfo = false, bool disableRetry = false)
        {
            // Backslashes become forward slashes and malformed addresses are escaped before the
            // proxy lookup and every request.
            url = SanitizeAdressUrl(url);

            // response is captured by the lambda below, so after the proxy loop it holds the last
            // response any attempt produced.
            WebResponse response = null;
            List<ProxyList> proxyListInfo = null;

            if (TAIProxyResult == null)
            {
                //The first step is making sure the ProxyWorked Output has the right value all the time.
                //* Set the default properties of proxy worked if the instance is null. The null reference is not expected, 
                //but adding this line just to make the code resilient. 
                TAIProxyResult = ApplicationInstallResult.GetTAIProxyAppInstance();
            }

            try
            {
                // The record starts as a failure and stays that way unless a success path
                // overwrites it.
                if (updateProxyInfo)
                {
                    //* Set the default properties of proxy worked. 
                    TAIProxyResult.Action = ActionEnum.Completed;
                    TAIProxyResult.ActionStatus = ActionStatusEnum.Failure;
                }

                //Get All Proxy URL List for given URL and Topmost Precedence of Proxy Methodology
                proxyListInfo = Proxy.GetAllProxyURLList(url);

                //If there is a Proxy...
                if (proxyListInfo != null && proxyListInfo.Count > 0)
                {
                    //'Proxy' Presence in GPO and not in JSON File. 
                    ProxyOutputDecision.IsCurrentProxyPresent = true;

                    // The MRU store is a file named after callerMRUIdentity in the MRU folder, so
                    // each caller identity has its own store. MRUAction gets the proxy entries, a
                    // comparer for matching them, and that store.
                    MRUXmlFileStore<ProxyList> MostRecentlyUsedList = new MRUXmlFileStore<ProxyList>(Path.Combine(Constants.MRUFolderPath, callerMRUIdentity));
                    MRUAction<ProxyList> myMRUAction = new MRUAction<ProxyList>(proxyListInfo, new ProxyObjectComparer(), MostRecentlyUsedList);

                    // The foreach body is empty, so all work happens in the lambda passed to
                    // TryNextAction. The lambda returns true as soon as one proxy of an entry
                    // yields 200, and false once every proxy of that entry has failed.
                    foreach (ProxyList proxyInfo in myMRUAction.TryNextAction((proxyInfo) =>
                    {
                        foreach (string proxy in proxyInfo?.ListOfProxy)
                        {
                            // Blank proxy strings are skipped, which is why CreateWebRequest only
                            // needs a null check for the no-proxy case.
                            if (!string.IsNullOrWhiteSpace(proxy))
                            {
                                try
                                {
                                    Log.Info("Web Address = " + url + " Proxy =  " + proxy);
                                    // Set by a failed anonymous attempt whose response looks like
                                    // an NTLM-authenticating proxy. It alone decides whether the
                                    // credentialed retries below run.
                                    bool bAuthProtocol = false;
                                    //Try Without Auth...
                                    Log.Info("Trying Without Auth Proxy...");
                                    try
                                    {
                                        // bAuth is false, so the first try attaches no
                                        // credentials.
                                        response = CreateWebRequest(url, method, proxy, false, disableRetry);
                                        if (response != null)
                                        {
                                            var httpResponse = (HttpWebResponse)response;
                                            if (httpResponse.StatusCode == HttpStatusCode.OK)
                                            {
                                                // Records the proxy entry and the exact proxy string
                                                // as the working route before the lambda returns
                                                // true.
                                                SetTAIProxyResult(updateProxyInfo, proxyInfo, proxy);
                                                return true;
                                            }
                                            else
                                            {
                                                // A non-200 response without an exception: its
                                                // status is recorded without proxy details, so
                                                // PolicyValue is not touched, and the response is
                                                // then checked for NTLM.
                                                SetTAIProxyErrorResult(updateProxyInfo, httpResponse, "", null, "", false);
                                                bAuthProtocol = Proxy.CheckValidNTLMAuthProxyProtocol(httpResponse);
                                            }
                                        }
                                    }
                                    catch (WebException webEx)
                                    {
                                        // A protocol error carries the proxy's response, for
                                        // example a 407, and that is what the NTLM check needs.
                                        // Connection failures have no response and leave the flag
                                        // false.
                                        var httpresponse = (HttpWebResponse)webEx.Response;
                                        if (webEx.Response != null)
                                            bAuthProtocol = Proxy.CheckValidNTLMAuthProxyProtocol(httpresponse);
                                        Log.Warning("Web Exception when trying to retrieve remote content. Details: " + webEx.Message);
                                        SetTAIProxyErrorResult(updateProxyInfo, (HttpWebResponse)webEx.Response, webEx.Message, proxyInfo, proxy, false);
                                    }
                                    catch (Exception ex)
                                    {
                                        // Some failures wrap the WebException. The inner one is
                                        // unwrapped so that its response can still enable the NTLM
                                        // retries.
                                        string errMsg = "General Exception when trying to retrieve remote content. Details: " + ex.Message;

                                        if (ex.InnerException != null)
                                        {
                                            WebException webEx = ex.InnerException as WebException;
                                            if (webEx != null)
                                            {
                                                var httpresponse = (HttpWebResponse)webEx.Response;
                                                if (webEx.Response != null)
                                                    bAuthProtocol = Proxy.CheckValidNTLMAuthProxyProtocol(httpresponse);
                                            }
                                            errMsg += ", Inner Exception: " + ex.InnerException.Message;
                                        }
                                        Log.Warning(errMsg);
                                        // Records against response, which may still hold a value
                                        // from an earlier attempt. If it is null, the WebException
                                        // error code is used.
                                        SetTAIProxyErrorResult(updateProxyInfo, (HttpWebResponse)response, errMsg, proxyInfo, proxy, false);
                                    }

                                    //Check Content Only if AuthProtocol Present...
                                    if (bAuthProtocol)
                                    {
                                        //If HttpStatusCode NOT OK and To be forced with User Context...
                                        if (Proxy.IsEnableUserAuthProxy())
                                        {
                                            // The first credentialed attempt runs as the user of
                                            // the active session, so the default credentials sent
                                            // to the proxy belong to that user.
                                            Log.Info("User Auth Proxy: Enabled");
                                            try
                                            {
                                                //Get User Context...
                                                SafeTokenHandle safeTokenHandle;
                                                // Starts at 0 and is replaced by the id of the
                                                // active session.
                                                uint dwSessionId = 0;

                                                //Get User Session ID...
                                                dwSessionId = InteractiveProcess.GetActiveSessionId();
                                                Log.Info(string.Format("GetSid() dwSessionId = {0}", dwSessionId));

                                                // This fails when no user is logged on to that
                                                // session or the process lacks the privilege. The
                                                // failure is only logged, and the computer-account
                                                // attempt below may still run.
                                                var returnValue = WTSQueryUserToken(dwSessionId, out safeTokenHandle);
                                                Log.Info("Logon User Token called.");

                                                if (returnValue == false)
                                                {
                                                    // Read straight after the call, before another API
                                                    // call can overwrite the last error.
                                                    int ret = Marshal.GetLastWin32Error();
                                                    Log.Info(string.Format("Logon User Token failed with error code : {0}", ret));
                                                }
                                                else
                                                {
                                                    // The using block disposes the token handle when the
                                                    // attempt ends.
                                                    using (safeTokenHandle)
                                                    {
                                                        Log.Info("Did LogonUser Succeed? " + (returnValue ? "Yes" : "No"));
                                                        Log.Info(string.Format("Value of Windows NT token: {0}", safeTokenHandle));
                                                        Log.Info("Before impersonation: " + WindowsIdentity.GetCurrent().Name);

                                                        // The identity is built from the raw token handle.
                                                        // Impersonation lasts only for the inner using
                                                        // block, and disposing the context returns the
                                                        // thread to the process identity.
                                                        using (WindowsIdentity newId = new WindowsIdentity(safeTokenHandle.DangerousGetHandle()))
                                                        {
                                                            using (WindowsImpersonationContext impersonatedUser = newId.Impersonate())
                                                            {
                                                                Log.Info("After impersonation: " + WindowsIdentity.GetCurrent().Name);
                                                                try
                                                                {
                                                                    // bAuth true attaches DefaultCredentials, which
                                                                    // under impersonation are the impersonated user's.
                                                                    response = CreateWebRequest(url, method, proxy, true, disableRetry);
                                                                }
                                                                catch (WebException webEx)
                                                                {
                                                                    Log.Warning("Web Exception when trying to retrieve remote content. Details: " + webEx.Message);
                                                                    SetTAIProxyErrorResult(updateProxyInfo, (HttpWebResponse)webEx.Response, webEx.Message, proxyInfo, proxy, false);
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    Log.Warning("General Exception when trying to retrieve remote content. Details: " + ex.Message);
                                                                    SetTAIProxyErrorResult(updateProxyInfo, (HttpWebResponse)response, ex.Message, proxyInfo, proxy, false);
                                                                }
                                                            }
                                                        }
                                                        // The response is examined only after impersonation
                                                        // has ended, so the result setters run under the
                                                        // process identity.
                                                        Log.Info("After closing the context: " + WindowsIdentity.GetCurrent().Name);

                                                        if (response != null)
                                                        {
                                                            var httpResponse = (HttpWebResponse)response;
                                                            if (httpResponse.StatusCode == HttpStatusCode.OK)
                                                            {
                                                                SetTAIProxyResult(updateProxyInfo, proxyInfo, proxy);
                                                                return true;
                                                            }
                                                            else
                                                                SetTAIProxyErrorResult(updateProxyInfo, httpResponse, "", proxyInfo, proxy, false);
                                                        }
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                // Any failure to get or use the user token is logged
                                                // and swallowed, so the computer-account attempt
                                                // below still runs.
                                                Log.Warning("General Exception when trying to impersonate user. Details: " + ex.Message);
                                            }
                                        }
                                        //If HttpStatusCode NOT OK and To be forced with Computer Context...
                                        if (Proxy.IsEnableComputerAuthProxy())
                                        {
                                            // The second credentialed attempt runs under the
                                            // process's own identity, so DefaultCredentials are
                                            // that account's. It runs whether the user attempt
                                            // failed, was skipped or was disabled.
                                            Log.Info("Computer Auth Proxy: Enabled");
                                            try
                                            {
                                                // Overwrites response, replacing any response left
                                                // by the user attempt.
                                                response = CreateWebRequest(url, method, proxy, true, disableRetry);
                                                if (response != null)
                                                {
                                                    var httpResponse = (HttpWebResponse)response;
                                                    if (httpResponse.StatusCode == HttpStatusCode.OK)
                                                    {
                                                        SetTAIProxyResult(updateProxyInfo, proxyInfo, proxy);
                                                        return true;
                                                    }
                                                    else
                                                        SetTAIProxyErrorResult(updateProxyInfo, httpResponse, "", proxyInfo, proxy, false);
                                                }
                                            }
                                            catch (WebException webEx)
                                            {
                                                Log.Warning("Web Exception when trying to retrieve remote content. Details: " + webEx.Message);
                                                SetTAIProxyErrorResult(updateProxyInfo, (HttpWebResponse)webEx.Response, webEx.Message, proxyInfo, proxy, false);
                                            }
                                            catch (Exception ex)
                                            {
                                                Log.Warning("General Exception when trying to retrieve remote content. Details: " + ex.Message);
                                                SetTAIProxyErrorResult(updateProxyInfo, (HttpWebResponse)response, ex.Message, proxyInfo, proxy, false);
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Outer guard for the whole sequence for one proxy: an
                                    // escaping exception is logged and recorded, and the loop goes
                                    // on with the next proxy string.
                                    Log.Warning("General Exception when trying to retrieve remote content. Details: " + ex.Message);
                                    SetTAIProxyErrorResult(updateProxyInfo, (HttpWebResponse)response, ex.Message, proxyInfo, proxy ,false);
                                }
                            }
                        }
                        // No proxy string of this entry produced a 200 response.
                        return false;
                    }))
                    { }
                    // A 200 in response after the loop means a proxy succeeded, so that response
                    // is returned and the no-proxy attempt is skipped.
                    if (response != null && ((HttpWebResponse)response).StatusCode == HttpStatusCode.OK)
                    {
                        return response;// proxy is successful
                    }
                }
                else
                {
                    //'Proxy' Presence in GPO and not in JSON File. 
                    ProxyOutputDecision.IsCurrentProxyPresent = false;
                }

                // Try Without Auth using direct mode ...
                try
                {
                    // The final attempt sets no proxy. It runs when there were no proxy entries or
                    // none of them produced a 200, and it replaces response.
                    response = CreateWebRequest(url, method, null, false, disableRetry);
                    HttpWebResponse httpResponse = response != null ? (HttpWebResponse)response : null;
                    // bflag is true only for status 200, so a 204 response, for example, counts as
                    // a failure.
                    bool bflag = (httpResponse != null && httpResponse.StatusCode == HttpStatusCode.OK);
                    if (updateProxyInfo)
                    {
                        //* Update the respective details related to the proxy worked. 
                        TAIProxyResult.Policy = PolicyEnum.Proxy;
                        TAIProxyResult.Action = ActionEnum.Completed;
                        TAIProxyResult.ActionStatus = ActionStatusEnum.Failure;
                        //* If successful, PolicyErrorMsg holds the description of the operation and PolicyErrorCode is 0.
                        if (bflag)
                        {
                            TAIProxyResult.CurrentValue = "Direct";
                            //Decision to move on to 'Worked' for Success either with proxy or without proxy(Tried by TA)
                            ProxyOutputDecision.HadDirectWorked = true;
                            //To satisfy all the scenarios of 'Proxy' Presence in GPO or not in the JSON File.
                            TAIProxyResult.PolicyErrorCode = ProxyOutputDecision.IsCurrentProxyPresent ? TAIProxyResult.PolicyErrorCode : (long)ExitCodes.Success;
                            // Example: with no proxy configured, success records code Success and
                            // "Operation Successful". With proxies configured that all failed, the
                            // error recorded by the last proxy attempt stays in place even though
                            // CurrentValue says Direct.
                            TAIProxyResult.PolicyErrorMsg = ProxyOutputDecision.IsCurrentProxyPresent ? TAIProxyResult.PolicyErrorMsg : "Operation Successful";
                        }
                        //* If Failed, the Response Object will hold the Error Code and Error Message.
                        else
                        {
                            // The last argument is updateProxyInfo, which is true in this branch,
                            // so CurrentValue becomes None and HadNothingWorked is set.
                            SetTAIProxyErrorResult(updateProxyInfo, httpResponse,"Operation Not Successful", null, "", updateProxyInfo);
                        }
                    }
                }
                catch (WebException webEx)
                {
                    Log.Warning("Web Exception when trying to retrieve remote content. Details: " + webEx.Message);
                    // Logs the request and host ids when the error body is XML.
                    LogS3WebException(webEx);
                    // WebExceptions are not rethrown. The method falls through and returns
                    // whatever response was last stored, which may be null or a non-OK response
                    // from a proxy attempt.
                    SetTAIProxyErrorResult(updateProxyInfo, (HttpWebResponse)webEx.Response, webEx.Message, null, "", updateProxyInfo);
                }
                catch (Exception ex)
                {
                    SetTAIProxyErrorResult(updateProxyInfo, (HttpWebResponse)response, ex.Message, null, "", updateProxyInfo);
                    // Only a general exception whose message equals the timeout text is swallowed;
                    // any other is rethrown after it has been recorded.
                    if (!ex.Message.Equals(TimeoutExceptionMessage))
                    {
                        throw ex;
                    }
                }
            }
            finally
            {
                // Runs on every exit, including early returns and rethrows, so with
                // updateProxyInfo set the record always ends with a PolicyValue and a
                // CurrentValue.
                if (updateProxyInfo)
                {
                    string DefaultValue = "NA";
                    //Get Policy Value from Proxy List Model Object...
                    string strPolicyValue = TAIProxyResult.GetPolicyValue(proxyListInfo, "|", DefaultValue, new string[] { "GPO" });
                    // Example: if GetPolicyValue returns the default NA while PolicyValue already
                    // holds a proxy string set during the attempts, that string is kept. If
                    // PolicyValue is blank, NA is stored. Any other result from GetPolicyValue
                    // replaces PolicyValue.
                    TAIProxyResult.PolicyValue = strPolicyValue == DefaultValue ?
                        (string.IsNullOrWhiteSpace(TAIProxyResult.PolicyValue) ?
                        DefaultValue : TAIProxyResult.PolicyValue) : strPolicyValue;

                    // A blank CurrentValue means no path set it, so it is reported as None.
                    TAIProxyResult.CurrentValue = string.IsNullOrWhiteSpace(TAIProxyResult.CurrentValue) ? "None" : TAIProxyResult.CurrentValue;
                }
            }
            // The caller owns the returned response and must close it; it may be null.
            return response;
        }

        /// <summary>
        /// Replaces back slashes with forward slashes, if any.
        /// Attempts to escape all unsafe characters in a URI if the URI is not well-formed.
        /// </summary>
        /// <param name="url"></param>
        /// <returns>well formed uri string</returns>
        public static string SanitizeAdressUrl(string url)
        {
            // Null or empty input returns an empty string instead of throwing, and the request
            // builders then reject that address.
            if (string.IsNullOrEmpty(url))
            {
                Log.Warning("Url string is empty or null");
                return string.Empty;
            }

            url = url.Replace("\\", "/");
            if (!Uri.IsWellFormedUriString(url, UriKind.Absolute))
            {
                // Addresses that are already well formed are left alone, so existing
                // percent-escapes are not escaped a second time.
                url = Uri.EscapeUriString(url);
            }

            return url;
        }
        /// <summary>
        /// Extracts diagnostic ids from an XML error body and writes them to the log and the event
        /// log. Anything that goes wrong here, including a missing element or a body that does not
        /// parse, is caught and logged as a warning, so the original WebException handling goes on.
        /// </summary>
        private static void LogS3WebException(WebException exceptionObj)
        {

            try
            {
                HttpWebResponse exceptionResponse = (HttpWebResponse)exceptionObj.Response;
                // Only a content type exactly equal to application/xml is read. A null response,
                // another type, or the same type with parameters such as a charset skips the work.
                if (exceptionResponse?.ContentType == "application/xml")
                {
                    string responseString;
                    // Reading the body consumes the response stream.
                    using (var stream = new StreamReader(exceptionResponse.GetResponseStream()))
                    {
                        responseString = stream.ReadToEnd();
                    }
                    XElement elements = XElement.Parse(responseString);
                    //example of one of the S3 error Responses
                    //<Error> < Code > NoSuchKey </ Code >< Message > The resource you requested does not exist</ Message >< Resource > /mybucket/myfoto.jpg </ Resource >< Requestid > 4442587FB7D0A2F9"</ RequestId >


                    string reqID = elements.Element("RequestId").Value;
                    // Element returns null for an absent element, so here and for RequestId above,
                    // .Value then throws and control goes to the catch below.
                    string hostID = elements.Element("HostId").Value;
                    Log.Error("RequestId:" + reqID);
                    Log.Error("HostId:" + hostID);

                    // Combines the exception message with both ids into one event log entry.
                    EventLogUtils.WriteEntryInEvents("Web Exception when trying to retrieve remote content. Details: " + exceptionObj.Message + "," +
                        "RequestId:" + reqID + "," +
                        "HostId:" + hostID, EventLogEntryType.Information, WindowsEventCodes.PelroraUpdater, "BRIDELINDiag", EventLogEntryType.Error, "HPTAClient");
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Unable to parse the webResponse from LogS3WebException: " + ex.Message);
                return;
            }

        }

        /// <summary>
        /// Records a successful proxy route when UpdateProxyInfo is set: the policy and method from
        /// the entry, the proxy actually used as CurrentValue, and success status and code. Errors,
        /// such as a null ProxyInfo, are logged instead of thrown, so the successful response still
        /// reaches the caller.
        /// </summary>
        private static void SetTAIProxyResult(bool UpdateProxyInfo, ProxyList ProxyInfo, string UsedProxy)
        {
            try
            {
                if (UpdateProxyInfo)
                {
                    TAIProxyResult.Policy = ProxyInfo.ProxyMethod;
                    TAIProxyResult.CurrentValue = TAIProxyResult.GetCurrentValue(ProxyInfo.ListOfProxy, UsedProxy, "|", "None");
                    TAIProxyResult.Action = ActionEnum.Completed;
                    TAIProxyResult.ActionStatus = ActionStatusEnum.Success;
                    TAIProxyResult.Method = ProxyInfo.GetDeviceProxyMethodValue();
                    //Decision to move on to 'Worked' for Success either with proxy or without proxy(Tried by TA)
                    ProxyOutputDecision.HadProxyWorked = true;
                    //To satisfy all the scenarios of 'Proxy' Presence in GPO or not in the JSON File.
                    TAIProxyResult.PolicyErrorCode = (long)ExitCodes.Success;
                    TAIProxyResult.PolicyErrorMsg = "Operation Successful";
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error occured while setting TAI proxy result: " + ex.Message);
            }
        }

        /// <summary>
        /// Records a failed attempt. The code is the numeric HTTP status when a response exists,
        /// for example 407 when a proxy asks for authentication, and the WebException error code
        /// otherwise. The message is the given text, or the response's status description when the
        /// text is blank. The status is logged even when nothing is recorded.
        /// </summary>
        private static void SetTAIProxyErrorResult(bool UpdateProxyInfo, HttpWebResponse httpWebResponse, string message = "", ProxyList ProxyInfo = null, string UsedProxy = "",bool HadNotingWorked = false)
        {
            try
            {
                if (UpdateProxyInfo)
                {
                    // Only the final no-proxy failure passes true here, marking that no route
                    // worked.
                    if (HadNotingWorked)
                    {
                        TAIProxyResult.CurrentValue = "None";
                        //It counts as 'Failure' if all the attempts are made using any of the proxy method.
                        ProxyOutputDecision.HadNothingWorked = true;
                    }

                    // PolicyValue is set to the proxy that was tried only when both the entry and
                    // the proxy string are known. Calls from the no-proxy path pass null and leave
                    // it alone.
                    if (ProxyInfo != null && !string.IsNullOrWhiteSpace(UsedProxy))
                    {
                        TAIProxyResult.PolicyValue = TAIProxyResult.GetCurrentValue(ProxyInfo.ListOfProxy, UsedProxy, "|", "None");
                    }

                    //* If Failed, the Response Object will hold the Error Code and Error Message.
                    TAIProxyResult.PolicyErrorCode = httpWebResponse == null ? Convert.ToInt32(Enums.ErrorCodes.WebException) : Convert.ToInt32(httpWebResponse.StatusCode);
                    TAIProxyResult.PolicyErrorMsg = string.IsNullOrWhiteSpace(message) ? httpWebResponse?.StatusDescription : message;
                }
                Log.Info(string.Format("HttpWebResponse : {0}", httpWebResponse?.StatusCode));
            }
            catch (Exception ex)
            {
                Log.Error("Error occured while setting TAI proxy error result: " + ex.Message);
            }
        }

        /// <summary>
        /// Overload used after decompression failures. It always writes the code and message, and
        /// it changes ActionStatus and the decompression flag only when asked to.
        /// </summary>
        private static void SetTAIProxyErrorResult(long ErrorCode = 0, string ErrorMessage = "", bool ActionStatusFailed = false, bool DecompressContentFailed = false)
        {
            try
            {
                if (ActionStatusFailed)
                {
                    TAIProxyResult.ActionStatus = ActionStatusEnum.Failure;
                }
                if (DecompressContentFailed)
                {
                    ProxyOutputDecision.HadDecompressContentWorked = false;
                }
                //* Set the given Error Code and Error Message.
                TAIProxyResult.PolicyErrorCode = ErrorCode;
                TAIProxyResult.PolicyErrorMsg = ErrorMessage;
            }
            catch (Exception ex)
            {
                Log.Error("Error occured while setting TAI proxy error result: " + ex.Message);
            }
        }
        #region httpWebrequest
        /// <summary>
        /// GET counterpart of HttpWebRequesthandler that returns the body buffered in a
        /// MemoryStream, or null. The route order and the bookkeeping match that method. Here every
        /// non-OK proxy attempt is also turned into an exception, and the response is closed in
        /// finally, which is why the body is copied out before that.
        /// </summary>
        private static Stream GetRemoteContent(string address, string callerMRUIdentity, bool byPassCache = false, bool updateProxyInfo = false)
        {
            address = SanitizeAdressUrl(address);
            List<ProxyList> proxyListInfo = null;
            HttpWebResponse httpResponse = null;
            Stream httpResponseStream = null;
            // Captured by the lambda and passed to the result setters, so error records name the
            // proxy that was tried.
            string usedProxy;

            if (TAIProxyResult == null)
            {
                //The first step is making sure the ProxyWorked Output has the right value all the time.
                //* Set the default properties of proxy worked if the instance is null. The null reference is not expected, 
                //but adding this line just to make the code resilient. 
                TAIProxyResult = ApplicationInstallResult.GetTAIProxyAppInstance();
            }

            try
            {
                if (updateProxyInfo)
                {
                    //* Set the default properties of proxy worked. 
                    TAIProxyResult.Action = ActionEnum.Completed;
                    TAIProxyResult.ActionStatus = ActionStatusEnum.Failure;
                }

                //Get All Proxy URL List for given URL and Topmost Precedence of Proxy Methodology
                proxyListInfo = Proxy.GetAllProxyURLList(address);

                //If there is a Proxy...
                if (proxyListInfo != null && proxyListInfo.Count > 0)
                {
                    //'Proxy' Presence in GPO and not in JSON File. 
                    ProxyOutputDecision.IsCurrentProxyPresent = true;
                    usedProxy = string.Empty;
                    MRUXmlFileStore<ProxyList> MostRecentlyUsedList = new MRUXmlFileStore<ProxyList>(Path.Combine(Constants.MRUFolderPath, callerMRUIdentity));
                    MRUAction<ProxyList> myMRUAction = new MRUAction<ProxyList>(proxyListInfo, new ProxyObjectComparer(), MostRecentlyUsedList);

                    foreach (ProxyList proxyInfo in myMRUAction.TryNextAction((proxyInfo) =>
                    {
                        foreach (string proxy in proxyInfo?.ListOfProxy)
                        {
                            if (!string.IsNullOrWhiteSpace(proxy))
                            {
                                usedProxy = proxy;
                                bool bAuthProtocol = false;
                                Log.Info("Content Address = " + address + " Proxy =  " + proxy);
                                //Try Without Auth...
                                Log.Info("Trying Without Auth Proxy...");
                                try
                                {
                                    // CreateHttpWebRequest has no disableRetry option, so
                                    // certificate retries can always happen on this path.
                                    httpResponse = CreateHttpWebRequest(address, byPassCache, proxy);
                                    if (httpResponse != null)
                                    {
                                        if (httpResponse.StatusCode == HttpStatusCode.OK)
                                        {
                                            // The body is copied into memory before the lambda
                                            // returns, because finally closes the response.
                                            httpResponseStream = GetResponseStream(httpResponse);
                                            SetTAIProxyResult(updateProxyInfo, proxyInfo, usedProxy);
                                            return true;// proxy is successful
                                        }
                                        else
                                        {
                                            bAuthProtocol = Proxy.CheckValidNTLMAuthProxyProtocol(httpResponse);
                                            SetTAIProxyErrorResult(updateProxyInfo, httpResponse, "", proxyInfo, usedProxy, false);
                                        }
                                    }

                                    // Reached after a non-OK response. Throwing sends control to
                                    // the WebException catch, which replaces the status error with
                                    // the WebException code and the message "Null HTTP Response
                                    // stream." and leaves bAuthProtocol as it was.
                                    if (httpResponseStream == null)
                                    {
                                        throw new WebException("Null HTTP Response stream.");
                                    }
                                }
                                catch (WebException webEx)
                                {
                                    var httpresponse = (HttpWebResponse)webEx.Response;
                                    if (webEx.Response != null)
                                        bAuthProtocol = Proxy.CheckValidNTLMAuthProxyProtocol(httpresponse);
                                    Log.Warning("Web Exception when trying to retrieve remote content. Details: " + webEx.Message);
                                    SetTAIProxyErrorResult(updateProxyInfo, (HttpWebResponse)webEx.Response, webEx.Message, proxyInfo, usedProxy, false);

                                }
                                catch (Exception ex)
                                {
                                    string errMsg = "General Exception when trying to retrieve remote content. Details: " + ex.Message;

                                    if (ex.InnerException != null)
                                    {
                                        WebException webEx = ex.InnerException as WebException;
                                        if (webEx != null)
                                        {
                                            var httpresponse = (HttpWebResponse)webEx.Response;
                                            if (webEx.Response != null)
                                                bAuthProtocol = Proxy.CheckValidNTLMAuthProxyProtocol(httpresponse);
                                        }
                                        errMsg += ", Inner Exception: " + ex.InnerException.Message;
                                    }

                                    Log.Warning(errMsg);
                                    // Records with httpResponse, which may be left over from an
                                    // earlier attempt or be null.
                                    SetTAIProxyErrorResult(updateProxyInfo, httpResponse, ex.Message, proxyInfo, usedProxy, false);

                                }
                                //Check Content Only if AuthProtocol Present...
                                if (bAuthProtocol)
                                {
                                    //If HttpStatusCode NOT OK and To be forced with User Context...
                                    if (Proxy.IsEnableUserAuthProxy())
                                    {
                                        Log.Info("User Auth Proxy: Enabled");
                                        try
                                        {
                                            //get user context
                                            SafeTokenHandle safeTokenHandle;
                                            uint dwSessionId = 0;

                                            //get user session id
                                            dwSessionId = InteractiveProcess.GetActiveSessionId();
                                            Log.Info(string.Format("GetSid() dwSessionId = {0}", dwSessionId));

                                            // On failure only the Win32 error is logged, and the
                                            // computer-account attempt may still follow.
                                            var returnValue = WTSQueryUserToken(dwSessionId, out safeTokenHandle);
                                            Log.Info("Logon User Token called.");

                                            if (returnValue == false)
                                            {
                                                int ret = Marshal.GetLastWin32Error();
                                                Log.Info(string.Format("Logon User Token failed with error code : {0}", ret));
                                            }
                                            else
                                            {
                                                using (safeTokenHandle)
                                                {
                                                    Log.Info("Did LogonUser Succeed? " + (returnValue ? "Yes" : "No"));
                                                    Log.Info(string.Format("Value of Windows NT token: {0}", safeTokenHandle));
                                                    Log.Info("Before impersonation: " + WindowsIdentity.GetCurrent().Name);

                                                    // Requests inside the inner using run as the session
                                                    // user, so the DefaultCredentials attached with
                                                    // bAuth true belong to that user.
                                                    using (WindowsIdentity newId = new WindowsIdentity(safeTokenHandle.DangerousGetHandle()))
                                                    {

                                                        using (WindowsImpersonationContext impersonatedUser = newId.Impersonate())
                                                        {
                                                            Log.Info("After impersonation: " + WindowsIdentity.GetCurrent().Name);
                                                            try
                                                            {
                                                                httpResponse = CreateHttpWebRequest(address, byPassCache, proxy, true);
                                                            }
                                                            catch (WebException webEx)
                                                            {
                                                                Log.Warning("Web Exception when trying to retrieve remote content. Details: " + webEx.Message);
                                                                SetTAIProxyErrorResult(updateProxyInfo, (HttpWebResponse)webEx.Response, webEx.Message, proxyInfo, usedProxy, false);

                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                Log.Warning("General Exception when trying to retrieve remote content. Details: " + ex.Message);
                                                                SetTAIProxyErrorResult(updateProxyInfo, httpResponse, ex.Message, proxyInfo, usedProxy, false);

                                                            }
                                                        }
                                                    }
                                                    // The response is checked after the thread is back
                                                    // on the process identity.
                                                    Log.Info("After closing the context: " + WindowsIdentity.GetCurrent().Name);

                                                    if (httpResponse != null)
                                                    {
                                                        if (httpResponse.StatusCode == HttpStatusCode.OK)
                                                        {
                                                            httpResponseStream = GetResponseStream(httpResponse);
                                                            SetTAIProxyResult(updateProxyInfo, proxyInfo, usedProxy);
                                                            return true;// proxy is successful
                                                        }
                                                        else
                                                        {
                                                            SetTAIProxyErrorResult(updateProxyInfo, httpResponse, "", proxyInfo, usedProxy, false);
                                                        }
                                                    }

                                                    // A non-OK or missing response also throws here. The
                                                    // broader catch below logs it as an impersonation
                                                    // failure, and the computer-account attempt still
                                                    // runs.
                                                    if (httpResponseStream == null)
                                                    {
                                                        throw new WebException("Null HTTP Response stream.");
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.Warning("General Exception when trying to impersonate user. Details: " + ex.Message);
                                        }
                                    }
                                    //If HttpStatusCode NOT OK and To be forced with Computer Context...
                                    if (Proxy.IsEnableComputerAuthProxy())
                                    {
                                        Log.Info("Computer Auth Proxy: Enabled");
                                        try
                                        {
                                            // Uses the process identity's credentials and
                                            // overwrites httpResponse from the user attempt.
                                            httpResponse = CreateHttpWebRequest(address, byPassCache, proxy, true);
                                            if (httpResponse != null)
                                            {
                                                if (httpResponse.StatusCode == HttpStatusCode.OK)
                                                {
                                                    httpResponseStream = GetResponseStream(httpResponse);
                                                    SetTAIProxyResult(updateProxyInfo, proxyInfo, usedProxy);
                                                    return true;// proxy is successful
                                                }
                                                else
                                                {
                                                    SetTAIProxyErrorResult(updateProxyInfo, httpResponse, "", proxyInfo, usedProxy, false);
                                                }
                                            }
                                            // As above, a non-OK result becomes a WebException so
                                            // that the catch records it.
                                            if (httpResponseStream == null)
                                            {
                                                throw new WebException("Null HTTP Response stream.");
                                            }
                                        }
                                        catch (WebException webEx)
                                        {
                                            Log.Warning("Web Exception when trying to retrieve remote content. Details: " + webEx.Message);
                                            SetTAIProxyErrorResult(updateProxyInfo, (HttpWebResponse)webEx.Response, webEx.Message, proxyInfo, usedProxy, false);

                                        }
                                        catch (Exception ex)
                                        {
                                            Log.Warning("General Exception when trying to retrieve remote content. Details: " + ex.Message);
                                            SetTAIProxyErrorResult(updateProxyInfo, httpResponse, ex.Message, proxyInfo, usedProxy, false);

                                        }
                                    }
                                }
                            }
                        }
                        // No proxy string of this entry returned 200.
                        return false;
                    }))
                    { }
                    // httpResponse holds the last attempt's response, and a 200 there means
                    // httpResponseStream was filled in the same step.
                    if (httpResponse?.StatusCode == HttpStatusCode.OK)
                    {
                        return httpResponseStream;
                    }
                }
                else
                {
                    //'Proxy' Presence in GPO and not in JSON File. 
                    ProxyOutputDecision.IsCurrentProxyPresent = false;
                }

                // Try Without Auth using direct mode ...
                try
                {
                    // Final attempt with no explicit proxy. The body is buffered only on 200;
                    // otherwise the stream stays null and DownloadFile turns that into an
                    // exception.
                    httpResponse = CreateHttpWebRequest(address, byPassCache);
                    var flag = httpResponse != null && httpResponse.StatusCode == HttpStatusCode.OK;
                    httpResponseStream = flag ? GetResponseStream(httpResponse) : null;
                    if (updateProxyInfo)
                    {
                        //* Update the respective details related to the proxy worked. 
                        TAIProxyResult.Policy = PolicyEnum.Proxy;
                        TAIProxyResult.Action = ActionEnum.Completed;
                        TAIProxyResult.ActionStatus = ActionStatusEnum.Failure;
                        //* If successful, PolicyErrorMsg holds the description of the operation and PolicyErrorCode is 0.
                        if (flag)
                        {
                            TAIProxyResult.CurrentValue = "Direct";
                            //Decision to move on to 'Worked' for Success either with proxy or without proxy(Tried by TA)
                            ProxyOutputDecision.HadDirectWorked = true;
                            //To satisfy all the scenarios of 'Proxy' Presence in GPO or not in the JSON File.
                            TAIProxyResult.PolicyErrorCode = ProxyOutputDecision.IsCurrentProxyPresent ? TAIProxyResult.PolicyErrorCode : (long)ExitCodes.Success;
                            // Same rule as in HttpWebRequesthandler: when a proxy list existed,
                            // the errors recorded by the proxy attempts are kept.
                            TAIProxyResult.PolicyErrorMsg = ProxyOutputDecision.IsCurrentProxyPresent ? TAIProxyResult.PolicyErrorMsg : "Operation Successful";
                        }
                        //* If Failed, the Response Object will hold the Error Code and Error Message.
                        else
                        {
                            // Passing updateProxyInfo as the last argument marks that nothing
                            // worked.
                            SetTAIProxyErrorResult(updateProxyInfo, httpResponse, "Operation Not Successful", null, "", updateProxyInfo);
                        }
                    }
                }
                catch (WebException webEx)
                {
                    Log.Warning("Web Exception when trying to retrieve remote content. Details: " + webEx.Message);
                    LogS3WebException(webEx);
                    SetTAIProxyErrorResult(updateProxyInfo, (HttpWebResponse)webEx.Response, webEx.Message, null, "" , updateProxyInfo);
                    // Returns null instead of throwing. The finally block still runs and closes
                    // any response.
                    return null;
                }
                catch (Exception ex)
                {
                    Log.Warning("General Exception when trying to retrieve remote content. Details: " + ex.Message);
                    SetTAIProxyErrorResult(updateProxyInfo, httpResponse, ex.Message, null , "" , updateProxyInfo);
                    return null;
                }
            }
            finally
            {


                // Closing here does not affect callers, because they receive an in-memory copy of
                // the body.
                if (httpResponse != null)
                {
                    httpResponse.Close();
                }

                // Same PolicyValue and CurrentValue defaults as in the finally block of
                // HttpWebRequesthandler.
                if (updateProxyInfo)
                {
                    //Get Policy Value from Proxy List Model Object...
                    string DefaultValue = "NA";
                    string strPolicyValue = TAIProxyResult.GetPolicyValue(proxyListInfo, "|", DefaultValue, new string[] { "GPO" });
                    TAIProxyResult.PolicyValue = strPolicyValue == DefaultValue ?
                        (string.IsNullOrWhiteSpace(TAIProxyResult.PolicyValue) ?
                        DefaultValue : TAIProxyResult.PolicyValue) : strPolicyValue;

                    TAIProxyResult.CurrentValue = string.IsNullOrWhiteSpace(TAIProxyResult.CurrentValue) ? "None" : TAIProxyResult.CurrentValue;
                }
            }
            // Reached when the final attempt finished without an exception: a buffered stream on
            // 200, otherwise null.
            return httpResponseStream;
        }

        /// <summary>
        /// Copies the whole body into memory and rewinds to position 0, so the copy stays readable
        /// after the response is closed and readers start at the first byte. The full body is held
        /// in memory at once.
        /// </summary>
        private static Stream GetResponseStream(HttpWebResponse httpResponse)
        {
            MemoryStream responseStream = new MemoryStream();
            httpResponse.GetResponseStream().CopyTo(responseStream);
            responseStream.Position = 0;
            return responseStream;
        }
        /// <summary>
        /// Builds and sends one request with the given method, optionally through sProxy with
        /// default credentials, and repeats it while certificate handling asks for a retry. Any
        /// exception that is not turned into a retry is rethrown. With disableRetry the certificate
        /// handler still runs, but the request is not sent again.
        /// </summary>
        private static WebResponse CreateWebRequest(string address, string method, string sProxy = null, bool bAuth = false, bool disableRetry = false)
        {
            WebResponse response = null;
            WebRequest request = null;
            bool bRetry = false;
            int nRetryCount = 0;
            do
            {
                Log.Info("[HttpRequest][" + method + "] " + address);
                if (bRetry)
                {
                    Log.Info(string.Format("cp retry #{0} begin", nRetryCount));
                }
                // Cleared on each pass, so the loop ends unless the catch sets it again.
                bRetry = false;
                if (response != null)
                {
                    response.Close();
                }
                if (request != null)
                {
                    request.Abort();
                }

                // A new request object is built for each attempt, since one WebRequest can be sent
                // only once.
                request = WebRequest.Create(address);
                request.Method = method;
                request.Timeout = RequestTimeout;
                // Only null means no proxy; the request then keeps its default proxy setting.
                if (sProxy != null)
                {
                    var proxy = new WebProxy(sProxy);
                    // Local addresses still go through the proxy.
                    proxy.BypassProxyOnLocal = false;
                    if (bAuth)
                    {
                        // With bAuth set, the current thread's identity supplies the credentials,
                        // which is how the callers' impersonation takes effect.
                        proxy.UseDefaultCredentials = true;
                        proxy.Credentials = CredentialCache.DefaultCredentials;
                    }
                    request.Proxy = proxy;
                }

                try
                {
                    // GetResponse throws a WebException for error status codes such as 404 or 407,
                    // so most failures arrive in the catch rather than as a returned response.
                    response = request.GetResponse();
                }
                catch (Exception ex)
                {
                    // Counter trace: failure 1 tests 0<2, failure 2 tests 1<2, and failure 3 tests
                    // 2<2 and goes to LogPinException, so there are at most two retries.
                    if (nRetryCount++ < MAX_VALIDATION_RETRY)
                    {
                        bRetry = HandleCertificateException(address, ex, sProxy);
                        if (bRetry && disableRetry)
                            bRetry = false;
                    }
                    else
                    {
                        LogPinException(address, ex, sProxy);
                    }
                    if (!bRetry)
                    {
                        throw ex;
                    }
                }

            } while (bRetry);

            return response;
        }
        /// <summary>
        /// GET-only variant used by GetRemoteContent, with optional cache bypass and no
        /// disableRetry switch. On every pass it requires an absolute, well-formed URI and throws a
        /// plain Exception otherwise; that check sits outside the retry handling.
        /// </summary>
        private static HttpWebResponse CreateHttpWebRequest(string address, bool byPassCache, string sProxy = null, bool bAuth = false)
        {
            int nRetryCount = 0;
            bool bRetry = false;
            HttpWebResponse response = null;
            HttpWebRequest request = null;

            do
            {
                Log.Info("[HttpRequest][GET] " + address);
                if (bRetry)
                {
                    Log.Info(string.Format("cp retry #{0} begin", nRetryCount));
                }
                bRetry = false;
                if (response != null)
                {
                    response.Close();
                }
                if (request != null)
                {
                    request.Abort();
                }
                if (!Uri.IsWellFormedUriString(address, UriKind.Absolute))
                {
                    throw new Exception("Cannot fetch improper endpoint");
                }
                // The cast holds for http and https addresses, which WebRequest.Create maps to
                // HttpWebRequest; an address with another scheme fails here.
                request = (HttpWebRequest)WebRequest.Create(address);
                request.Method = "GET";
                request.Timeout = RequestTimeout;
                if (byPassCache)
                {
                    request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
                }

                // Unlike CreateWebRequest, an empty string also counts as no proxy here.
                if (!string.IsNullOrEmpty(sProxy))
                {
                    var proxy = new WebProxy(sProxy);
                    proxy.BypassProxyOnLocal = false;
                    if (bAuth)
                    {
                        proxy.UseDefaultCredentials = true;
                        proxy.Credentials = CredentialCache.DefaultCredentials;
                    }
                    request.Proxy = proxy;
                }

                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (Exception ex)
                {
                    // Same two-retry budget as in CreateWebRequest.
                    if (nRetryCount++ < MAX_VALIDATION_RETRY)
                    {
                        bRetry = HandleCertificateException(address, ex, sProxy);
                    }
                    else
                    {
                        LogPinException(address, ex, sProxy);
                    }
                    if (!bRetry)
                    {
                        throw ex;
                    }
                }
            } while (bRetry);

            return response;
        }
        #endregion

        #region certificatePinning
        /// <summary>
        /// Decides whether a failure is the certificate problem that the pinset handler may
        /// resolve. Null input and exceptions other than WebException give false.
        /// </summary>
        private static bool IsCertificateException(Exception ex)
        {
            bool bResult = false;
            if (ex != null)
            {
                if (ex is WebException)
                {
                    if (ex.InnerException is AuthenticationException)
                    {
                        // Only a certificate validation failure (the validation message or a trust
                        // failure status) counts, so any other AuthenticationException is not
                        // treated as a pinning problem and is not retried.
                        if (ex.InnerException.Message.Equals(ValidationExceptionMessage) || ((WebException)ex).Status == WebExceptionStatus.TrustFailure)
                        {
                            bResult = true;
                        }
                    }
                }
            }
            return bResult;
        }
        /// <summary>
        /// Returns true when the request should be sent again. With pinning off it only logs the
        /// failure. With pinning on, only certificate exceptions reach ManagePinset, whose result
        /// decides the retry; other exceptions return false without being logged here.
        /// </summary>
        private static bool HandleCertificateException(string caller, Exception ex, string proxy)
        {
            bool bResult = false;
            if (CertificateWebRequestHelper.IsPinningApplied == false)
            {
                LogPinException(caller, ex, proxy);
            }
            else
            {
                if (IsCertificateException(ex))
                {
                    Log.Info("Certificate not pinned: " + ex.Message);
                    // The result of ManagePinset becomes the retry decision.
                    bResult = CertificateWebRequestHelper.ManagePinset(caller);
                    Log.Info("certificate exception handle result : " + bResult.ToString());
                }
            }
            return bResult;
        }
        /// <summary>
        /// Logs the address, the error text and the proxy, and writes a certificate-pinning failure
        /// event. A null proxy prints as "proxy()". The substring test on the address only chooses
        /// which of two fixed names the event is written under.
        /// </summary>
        private static void LogPinException(string caller, Exception e, string proxy)
        {
            string logMsg = caller + " caught " + e.Message + " with proxy(" + proxy + ")";
            Log.Error(logMsg);
            if (caller.Contains("hpdaas"))
            {
                EventLogUtils.WriteEntryInEvents(logMsg, EventLogEntryType.Information, WindowsEventCodes.CertPinFailed, typeof(CertificateWebRequestHelper).Name, EventLogEntryType.Information, "BRIDELINDiag");
            }
            else
            {
                EventLogUtils.WriteEntryInEvents(logMsg, EventLogEntryType.Information, WindowsEventCodes.CertPinFailed, typeof(CertificateWebRequestHelper).Name, EventLogEntryType.Information, "HPTAClient");
            }
        }
        #endregion
    }
}
