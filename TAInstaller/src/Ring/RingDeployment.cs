/*
 * Works out, for "TA-Client", "TM-Client" and "Plugin-Package", which version a ring policy should
 * install, and reports that policy's expiry and grace state. Callers first record installed
 * versions through the SetCurrent methods. GetCatalogUtilObject then loads the version catalog for
 * the policy's version, and moves the policy to the catalog's version when the installed one
 * counts as expired. CreateApplicationInstallObject fills an ApplicationInstallResult with policy
 * and current values, expiry, pre-expiry and grace dates, a status and a deployment method. The
 * RingPolicy, the current-version strings and flags on the output-write decision object are
 * shared, read and written across these calls; download URLs are also built from the policy
 * versions.
 */
using System;
using System.Linq;
using VersionCatalogLib;
using TAInstaller.Util;
using CommonHelperLibrary.Utils;
using TAInstaller.Enums;
using System.Globalization;

namespace TAInstaller.Ring
{
    internal class RingDeployment
    {
        /// <summary>
        /// Ring policy read at construction; its per-app versions are the ones used to pick
        /// catalogs and build download URLs, and the Set methods below overwrite them in place.
        /// </summary>
        RingPolicy readRingPolicy;
        /// <summary>
        /// Most recently selected catalog entry; overwritten by GetCatalogUtilObject and
        /// CreateApplicationInstallObject, so its value depends on which ran last.
        /// </summary>
        ApplicationCatalog applicationCatalog;
        ApplicationInstallResult appInstallObj;

        /// <summary>
        /// Installed versions as strings, empty until the matching SetCurrent method runs; while
        /// empty, any method that parses them into a Version throws.
        /// </summary>
        public string _currentTAVersion = string.Empty;
        public string _currentTMVersion = string.Empty;
        public string _currentPluginPkgVersion = string.Empty;
        /// <summary>
        /// Cached from the last successful GetCatalogUtilObject call and returned unchanged by
        /// GetTMLatestVersion.
        /// </summary>
        private string _tmlatestversion = string.Empty;

        /// <summary>
        /// Cached with the latest TM version and returned by GetTMRetryCount; zero until a catalog
        /// has been loaded.
        /// </summary>
        private int _tmRetryCount;
        
        /// <summary>
        /// Fetched again from GetPelroraOutputWriteDecisionInstance at the start of each method
        /// that uses it; its grace and expiry flags steer CreateApplicationInstallObject and are
        /// set by IsCurInstalledVersionExpired.
        /// </summary>
        PelroraOutputWriteDecision outputWriteDecision;

        public RingDeployment()
        {
            readRingPolicy = new RingPolicy();
            applicationCatalog = new ApplicationCatalog();
        }

        /// <summary>
        /// Returns the policy's raw enabled value as an int; FillRingPolicyMethod maps its numeric
        /// range to a deployment method.
        /// </summary>
        public int IsRingPolicyEnabled()
        {
            return readRingPolicy.PolicyEnabled;
        }

        public string getRingPolicyTAVersion()
        {
            return readRingPolicy.PolicyVersionTA;

        }

        public RingPolicy GetRingPolicy()
        {
            return readRingPolicy;

        }

        public void SetRingPolicyTAVersion(string validTAVersion)
        {
            readRingPolicy.PolicyVersionTA = validTAVersion;
        }

        public void SetRingPolicyDaaSVersion(string validDaaSVersion)
        {
            readRingPolicy.PolicyVersionDaaS = validDaaSVersion;
        }

        public string getRingPolicyDAASVersion()
        {
            return readRingPolicy.PolicyVersionDaaS;
        }

        public string GenerateDownloadCatalogUrl(string catalogArchiveFolderPath, string catalogName)
        {
            Uri catalogUrl = null;

            // Without the trailing slash, relative resolution would replace the folder's last
            // segment with the version instead of appending to it.
            catalogArchiveFolderPath = catalogArchiveFolderPath + "/";

            Uri baseUrl;
            // The "/" added to baseUrl serves the same purpose, so that the catalog name lands
            // inside the version folder.
            if (Uri.TryCreate(new Uri(catalogArchiveFolderPath), readRingPolicy.PolicyVersionTA, out baseUrl)
                && Uri.TryCreate(new Uri(baseUrl + "/"), catalogName, out catalogUrl))
            {
                return catalogUrl.ToString();
            }
            return string.Empty;
        }


        public string GetTMLatestVersion()
        {
           
            return this._tmlatestversion;
        }

        public int GetTMRetryCount()
        {
            return this._tmRetryCount;
        }


        /// <summary>
        /// Builds download/version/msiName for an explicit version, as opposed to the policy's DaaS
        /// version used by GenerateDownloadUrlForDaas; returns an empty string if resolution fails.
        /// </summary>
        public string GenerateLatestDownloadUrlForDaas(string tmDownloadUrl, string version)
        {
            Uri installerUrl = null;
            Uri baseUrl;
            if (Uri.TryCreate(new Uri(tmDownloadUrl), version, out baseUrl)
                && Uri.TryCreate(new Uri(baseUrl + "/"), Constants.GetTmMsiInstallerName(version), out installerUrl))
            {
                return installerUrl.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Resolves the policy's DaaS version under the download URL, then adds either the MSI name
        /// for that version or the fixed DaaS exe name, depending on is_msi. Returns an empty
        /// string when either step fails.
        /// </summary>
        public string GenerateDownloadUrlForDaas(string tmDownloadUrl, bool is_msi)
        {
            Uri installerUrl = null;
            Uri baseUrl;
            if (Uri.TryCreate(new Uri(tmDownloadUrl), readRingPolicy.PolicyVersionDaaS, out baseUrl))
            {
                string updatedBaseUrl = baseUrl + "/";
                string fileName = string.Empty;
                if (is_msi)
                {
                    fileName = Constants.GetTmMsiInstallerName(readRingPolicy.PolicyVersionDaaS);
                }
                else
                {
                    fileName = Constants.DaaSInstallerExeName;
                }

                if (Uri.TryCreate(new Uri(updatedBaseUrl), fileName, out installerUrl))
                {
                    return installerUrl.ToString();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Turns a null, empty or whitespace version into "0.0", the text of a default Version, so
        /// that the Version constructor in GetCatalogUtilObject gets parseable input; otherwise
        /// only trims it.
        /// </summary>
        private string GetVersion(string version)
        {
            if (string.IsNullOrEmpty(version) || string.IsNullOrWhiteSpace(version))
            {
                version = new Version().ToString();
            }
            else
            {
                version = version.Trim();
            }
            return version;
        }

        /// <summary>
        /// Loads the version catalog for appName at the policy's version for that app. Any other
        /// appName leaves the version empty, so the Version constructor throws ArgumentException,
        /// which is logged and rethrown.
        /// </summary>
        public VersionCatalogUtils GetCatalogUtilObject(string appName)
        {
            string version = string.Empty;
            VersionCatalogLib.VersionCatalogUtils versionCatalogUtilsObj = null;
            if (appName == "TA-Client")
            {
                version = GetVersion(getRingPolicyTAVersion());
            }
            if (appName == "TM-Client")
            {
                version = GetVersion(getRingPolicyDAASVersion());
            }
            if (appName == "Plugin-Package")
            {
                version = GetVersion(getRingPolicyPluginPkgVersion());
            }
            try
            {
                versionCatalogUtilsObj = new VersionCatalogUtils(appName, new Version(version));
                // Caches the TM latest version and retry count for the getters above before the
                // expiry check runs.
                this._tmlatestversion = versionCatalogUtilsObj.GetTMLatestVersion();
                this._tmRetryCount = versionCatalogUtilsObj.GetTMRetryCount();
                if (versionCatalogUtilsObj != null)
                {
                    applicationCatalog = versionCatalogUtilsObj.GetValidApplicationCatalog();
                    // When the installed version is expired or behind policy, the policy for that
                    // app moves to the catalog's selected AppVersion, which later URL builders and
                    // catalog lookups then use.
                    if (IsCurInstalledVersionExpired(appName, versionCatalogUtilsObj))
                    {
                        /*set ring policy to latest*/
                        if (appName == "TA-Client")
                        {
                            SetRingPolicyTAVersion(applicationCatalog.AppVersion);
                        }
                        if (appName == "TM-Client")
                        {
                            SetRingPolicyDaaSVersion(applicationCatalog.AppVersion);
                        }
                        if (appName == "Plugin-Package")
                        {
                            SetRingPolicyPluginPkgVersion(applicationCatalog.AppVersion);
                        }
                    }
                }
            }
            catch (System.ArgumentException catalogException)
            {
                // Logged and rethrown, so the caller gets the ArgumentException after the cached
                // TM values may already have been updated.
                Log.Info("Unable to parse versioncatalog json. TaInstaller will retry again on next launch" + catalogException.Message);
                throw catalogException;
            }
            return versionCatalogUtilsObj;
        }

        /// <summary>
        /// Fills appInstallObj, passed by ref and also returned, for one app. With a null
        /// catalogUtils only PolicyValue, CurrentValue and Method are set. Otherwise it picks the
        /// catalog entry that governs the dates and derives status from its expiry date. On initial
        /// events, grace uses that entry's own GracePeriod. Otherwise grace uses the installed
        /// version's period, counted from the grace file's date when one exists.
        /// </summary>
        public ApplicationInstallResult CreateApplicationInstallObject(string appName, ref VersionCatalogUtils catalogUtils, 
            string currentAppVersion, string versionSetInPolicy, ref ApplicationInstallResult appInstallObj, bool is_initial_event = false)
        {
            //This function sets policy values and overall output status
            string graceFilePath = Constants.TAGraceFilePath; ;
            // The grace file defaults to the TA path; any appName other than the two checked here
            // also uses it.
            if (appName == "TM-Client")
            {
                graceFilePath = Constants.TMGraceFilePath;
            }
            if (appName == "Plugin-Package")
            {
                graceFilePath = Constants.PluginPkgGraceFilePath;
            }
            outputWriteDecision = PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance();
            appInstallObj.PolicyValue = versionSetInPolicy;
            appInstallObj.CurrentValue = currentAppVersion;
            if (catalogUtils != null)
            {
                // Defaults to the catalog entry whose version string equals the policy value.
                applicationCatalog = GetValidVersionAppCatalog(ref catalogUtils, versionSetInPolicy);
                // When TM grace has expired and the latest is being installed, the policy's DaaS
                // version wins unless versionSetInPolicy is at least as high: ring 2.1 and policy
                // 2.3 pick 2.3, while policy 1.9 keeps 2.1. If either string fails to parse, the
                // empty catch keeps the ring version.
                if (appName == "TM-Client" && outputWriteDecision._isTMGraceExpiredAndInstallingLatest && !is_initial_event)
                {
                    string daas_latest_version_in_policy = this.getRingPolicyDAASVersion();
                    Version checkforversion;
                    try
                    {
                        checkforversion = new Version(daas_latest_version_in_policy);

                        if (new Version(versionSetInPolicy) >= checkforversion)
                        {
                            daas_latest_version_in_policy = versionSetInPolicy;
                        }
                    }
                    catch { }

                    applicationCatalog = GetValidVersionAppCatalog(ref catalogUtils, daas_latest_version_in_policy);
                }
                // The same selection for TA, using the ring policy's TA version.
                if (appName == "TA-Client" && outputWriteDecision._isTAGraceExpiredAndInstallingLatest && !is_initial_event)
                {
                    string ta_latest_version_in_policy = this.getRingPolicyTAVersion();
                    Version checkforversion;
                    try
                    {
                        checkforversion = new Version(ta_latest_version_in_policy);

                        if (new Version(versionSetInPolicy) >= checkforversion)
                        {
                            ta_latest_version_in_policy = versionSetInPolicy;
                        }
                    }
                    catch { }
                    applicationCatalog = GetValidVersionAppCatalog(ref catalogUtils, ta_latest_version_in_policy);
                }
                // The same selection for the plugin package, using the ring policy's plugin
                // version.
                if (appName == "Plugin-Package" && outputWriteDecision._isPluginPkgGraceExpiredAndInstallingLatest && !is_initial_event)
                {
                    string pluginPkg_latest_version_in_policy = this.getRingPolicyPluginPkgVersion();
                    Version checkforversion;
                    try
                    {
                        checkforversion = new Version(pluginPkg_latest_version_in_policy);

                        if (new Version(versionSetInPolicy) >= checkforversion)
                        {
                            pluginPkg_latest_version_in_policy = versionSetInPolicy;
                        }
                    }
                    catch { }
                    applicationCatalog = GetValidVersionAppCatalog(ref catalogUtils, pluginPkg_latest_version_in_policy);
                }

                // Entry for the installed version; its GracePeriod, when present, overrides the
                // catalog-wide grace period on non-initial events.
                ApplicationCatalog validAppCatalogVer = GetValidVersionAppCatalog(ref catalogUtils, currentAppVersion);

                FileSystemUtils graceFileReader = new FileSystemUtils(graceFilePath);
                if (applicationCatalog != null)
                {
                    DateTime expiryDate;

                    // Only a yyyyMMdd expiry date yields dates and a status. "-" means no expiry
                    // and gives Active, and any other text leaves PolicyStatus unchanged.
                    if (DateTime.TryParseExact(applicationCatalog.ExpiryDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out expiryDate))
                    {
                        int upgradeGracePeriod = catalogUtils.GetUpgradationGracePeriodInDays();
                        int preExpiryDays = applicationCatalog.PreExpDays ?? 0;
                        if (!is_initial_event)
                        {
                            // Falls back to the catalog-wide upgrade grace period when the
                            // installed version has no catalog entry.
                            if (validAppCatalogVer != null)
                            {
                                upgradeGracePeriod = validAppCatalogVer.GracePeriod ?? 0;
                            }
                            // The grace file holds a yyyyMMdd start date; grace ends that many
                            // days after it, for example file date plus 14 grace days. A file with
                            // unparseable content leaves PolicyGraceExpDate unset.
                            if (graceFileReader.FileInfo.Exists)
                            {
                                DateTime graceExpiryDate;
                                if (DateTime.TryParseExact(graceFileReader.ReadToEnd(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out graceExpiryDate))
                                {

                                    appInstallObj.PolicyGraceExpDate = graceExpiryDate.AddDays(upgradeGracePeriod);
                                }
                            }
                            else
                            {
                                // Without a grace file, grace is counted from the expiry date
                                // itself.
                                appInstallObj.PolicyGraceExpDate = expiryDate.AddDays(upgradeGracePeriod);
                            }
                        }
                        else
                        {
                            // On the initial event both grace and pre-expiry come from the
                            // selected entry alone.
                            int gracePeriod = applicationCatalog.GracePeriod ?? 0;
                            preExpiryDays = applicationCatalog.PreExpDays ?? 0;
                            appInstallObj.PolicyGraceExpDate = expiryDate.AddDays(gracePeriod);
                        }
                        appInstallObj.PolicyExpDate = expiryDate;
                        // Pre-expiry starts preExpiryDays before expiry; with 7 days, a week
                        // before the expiry date.
                        appInstallObj.PolicyPreExpDate = expiryDate.AddDays(-preExpiryDays);

                        FillPolicyStatus(expiryDate, ref appInstallObj, ref catalogUtils, preExpiryDays);
                    }
                    else if (applicationCatalog.ExpiryDate == "-")
                    {
                        appInstallObj.PolicyStatus = TAInstaller.Enums.PolicyStatus.Active;
                    }
                }
                else
                {
                    // No catalog entry matched: status is NA unless a grace file exists and TM or
                    // TA is flagged as in grace.
                    if (graceFileReader.FileInfo.Exists)
                    {
                        if (outputWriteDecision._isTMInGrace || outputWriteDecision._isTAInGrace)
                        {
                            try
                            {
                                string str_exp_date = graceFileReader.ReadToEnd();
                                DateTime grace_exp_date;

                                // Status becomes GraceExpired only on the exact day that equals
                                // the grace file's date plus the installed version's grace days;
                                // on other days it is left as it was.
                                if (!String.IsNullOrEmpty(str_exp_date) && DateTime.TryParseExact(str_exp_date, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out grace_exp_date))
                                {
                                    DateTime cur_date;
                                    DateTime.TryParseExact(DateTime.Now.ToString("yyyyMMdd"), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out cur_date);
                                    if (validAppCatalogVer != null)
                                    {
                                        int actual_grace_period = validAppCatalogVer.GracePeriod ?? 0;
                                        if (cur_date == grace_exp_date.AddDays(actual_grace_period))
                                        {
                                            appInstallObj.PolicyStatus = TAInstaller.Enums.PolicyStatus.GraceExpired;
                                        }
                                    }
                                }
                            
                            }
                            catch { }
                        }
                        else
                        {
                            appInstallObj.PolicyStatus = TAInstaller.Enums.PolicyStatus.NA;
                        }
                    }
                    else
                    {
                        appInstallObj.PolicyStatus = TAInstaller.Enums.PolicyStatus.NA;
                    }
                }
            }
            FillRingPolicyMethod(ref appInstallObj);
            return appInstallObj;
        }

        /// <summary>
        /// It will fill Method parameter from the application install result
        /// </summary>
        /// <param name="appInstallObject">The application install object.</param>
        public void FillRingPolicyMethod(ref ApplicationInstallResult appInstallObject)
        {
            // Maps the policy's enabled value by range: 0 or below gives None, 100–199 GPO,
            // 200–299 Registry, 300–399 Batch, and anything else (1–99, 400 and up) Unknown; for
            // example 250 gives Registry.
            int policyMethod = IsRingPolicyEnabled();
            if (policyMethod <= 0)
            {
                appInstallObject.Method = MethodEnum.None;
                return;
            }
            if (policyMethod >= 100 && policyMethod < 200)
            {
                appInstallObject.Method = MethodEnum.GPO;
                return;
            }
            if (policyMethod >= 200 && policyMethod < 300)
            {
                appInstallObject.Method = MethodEnum.Registry;
                return;
            }
            if (policyMethod >= 300 && policyMethod < 400)
            {
                appInstallObject.Method = MethodEnum.Batch;
                return;
            }
            appInstallObject.Method = MethodEnum.Unknown;
        }

        /// <summary>
        /// It will fill PolicyStatus parameter from the application install result
        /// </summary>
        /// <param name="curVersionExpDate">Current version experation date</param>
        /// <param name="installResult">The install result.</param>
        /// <param name="catalogUtils">object of VersionCatalogUtils</param>
        public void FillPolicyStatus(DateTime curVersionExpDate, ref ApplicationInstallResult installResult, ref VersionCatalogUtils catalogUtils, int preexpdays)
        {
            ApplicationCatalog installedVersionAppCatalog;
            int installedVersionGraceDays;
            DateTime curDate;

            DateTime dateTime = DateTime.Now;
            string curDateString = dateTime.ToString("yyyyMMdd");
            // Installed version's entry, found by string match on CurrentValue; its GracePeriod
            // replaces the catalog-wide period when present.
            installedVersionAppCatalog = GetValidVersionAppCatalog(ref catalogUtils, installResult.CurrentValue);
            installedVersionGraceDays = catalogUtils.GetUpgradationGracePeriodInDays();
            if (installedVersionAppCatalog != null)
            {
                installedVersionGraceDays = installedVersionAppCatalog.GracePeriod ?? 0;
            }
            
            // Today is formatted and reparsed through the same yyyyMMdd pattern before being
            // compared with the expiry dates.
            DateTime.TryParseExact(curDateString, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out curDate);
            // These are exact DateTime equalities, so grace expiry is reported only on that single
            // day; later days fall through to Expired.
            if (curVersionExpDate.AddDays(installedVersionGraceDays) == curDate || installResult.PolicyGraceExpDate == curDate)
            {
                installResult.PolicyStatus = TAInstaller.Enums.PolicyStatus.GraceExpired;
            }
            else
            {
                if (curDate >= curVersionExpDate)
                {
                    installResult.PolicyStatus = TAInstaller.Enums.PolicyStatus.Expired;
                }
                else if ((Convert.ToInt32((curVersionExpDate - curDate).TotalDays) > 0) && Convert.ToInt32((curVersionExpDate - curDate).
                        TotalDays) <= preexpdays)
                {
                   installResult.PolicyStatus = TAInstaller.Enums.PolicyStatus.PreExpiry;
                }
                else if (curDate <= curVersionExpDate)
                {
                    installResult.PolicyStatus = TAInstaller.Enums.PolicyStatus.Active;
                }
                else
                {
                    installResult.PolicyStatus = TAInstaller.Enums.PolicyStatus.GraceExpired;
                }
            }
          
       
        }

        /// <summary>
        /// Returns the first catalog entry whose AppVersion string equals the trimmed version.
        /// Matching is by exact string, so "1.2" does not match "1.2.0". A null anywhere in the
        /// chain, or no match, gives null. Exceptions are logged and also give null.
        /// </summary>
        public ApplicationCatalog GetValidVersionAppCatalog(ref VersionCatalogUtils catalogInfo, string versionSetInPolicy)
        {
            ApplicationCatalog versionAppInfo = null;
            try
            {
                versionAppInfo = catalogInfo?.GetVersionCatalogInfo()?.VersionCatalogs?.Where(item => string.Equals(item.AppVersion, versionSetInPolicy?.Trim())).FirstOrDefault();
            }
            catch (Exception ex)
            {
                Log.Error("Unable to get registry version application catalog: ss" + ex.Message);
            }
            
            return versionAppInfo;
        }

        /// <summary>
        /// Stores the version's string form, which IsTACInstalled,
        /// IsPolicyVersionGreaterThanInstalled and the catalog lookups parse or match later, and
        /// returns it.
        /// </summary>
        public string SetCurrentTMVersion(Version tmVersion)
        {
            return _currentTMVersion = tmVersion.ToString();
        }

        public string SetCurrentTAVersion(Version taVersion)
        {
            return _currentTAVersion = taVersion.ToString();
        }

        /// <summary>
        /// Decides whether the installed version must be replaced. First, a policy version above
        /// the installed one, or TA or the plugin not installed, counts as expired; isRingCheck
        /// skips this step. If that step did not already decide it, the installed version's catalog
        /// entry, when found, decides by its expiry date. The result is written to the matching
        /// flag on the output-write decision object. Any exception, such as an unset current
        /// version failing to parse, returns false without setting the later flags.
        /// </summary>
        public bool IsCurInstalledVersionExpired(string appName, VersionCatalogLib.VersionCatalogUtils versionCatalog, bool isRingCheck = false)
        {
            outputWriteDecision = PelroraOutputWriteDecision.GetPelroraOutputWriteDecisionInstance();
            VersionCatalogLib.ApplicationCatalog appCatalog = null;
            try
            {
                string version;
                bool isCurInsalledVersionExpired;
                switch (appName)
                {
                    case "TM-Client":
                        version = _currentTMVersion;
                        isCurInsalledVersionExpired = isRingCheck ? false : IsPolicyVersionGreaterThanInstalled(appName);
                        break;
                    case "TA-Client":
                        version = _currentTAVersion;
                        // A TA version of 0.0 means not installed, which counts as expired so that
                        // the policy version gets installed.
                        isCurInsalledVersionExpired = isRingCheck ? false : IsTACInstalled() ? IsPolicyVersionGreaterThanInstalled(appName) : true;
                        break;
                    case "Plugin-Package":
                        version = _currentPluginPkgVersion;
                        isCurInsalledVersionExpired = isRingCheck ? false : IsPluginPkgInstalled() ?  IsPolicyVersionGreaterThanInstalled(appName) : true;
                        break;
                    default:
                        return false;
                }
                // TA and plugin flags are written here and again below; TM's flag is written only
                // after the catalog check.
                switch (appName)
                {
                    case "TA-Client":
                        outputWriteDecision._IsCurTAInstalledVersionExpired = isCurInsalledVersionExpired;
                        break;
                    case "Plugin-Package":
                        outputWriteDecision._IsCurPluginPkgInstalledVersionExpired = isCurInsalledVersionExpired;
                        break;
                }
                if (!isCurInsalledVersionExpired)
                {
                    appCatalog = GetValidVersionAppCatalog(ref versionCatalog, version);
                }
                if (appCatalog != null)
                {
                    // Once the installed version has a catalog entry, its expiry date alone
                    // decides the result.
                    isCurInsalledVersionExpired = IsApplicationCatalogExpired(appCatalog);
                }
                switch (appName)
                {
                    case "TM-Client":
                        outputWriteDecision._IsCurTMInstalledVersionExpired = isCurInsalledVersionExpired;
                        break;
                    case "TA-Client":
                        outputWriteDecision._IsCurTAInstalledVersionExpired = isCurInsalledVersionExpired;
                        break;
                    case "Plugin-Package":
                        outputWriteDecision._IsCurPluginPkgInstalledVersionExpired = isCurInsalledVersionExpired;
                        break;
                }
                return isCurInsalledVersionExpired;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// "-" means the entry never expires. Otherwise the date must parse with the library's date
        /// patterns and lie before now; an unparseable date counts as not expired.
        /// </summary>
        private bool IsApplicationCatalogExpired(ApplicationCatalog applicationCatalog)
        {
            if (applicationCatalog.ExpiryDate.Equals("-"))
            {
                return false;
            }
            DateTime expiryDate;
            return DateTime.TryParseExact(
                    applicationCatalog.ExpiryDate, VersionCatalogLibConstant.DateTimePatterns, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out expiryDate) && expiryDate < DateTime.Now;
        }
        /// <summary>
        /// Treats 0.0, the default Version, as not installed; throws if the current TA version is
        /// empty or not a version string.
        /// </summary>
        public bool IsTACInstalled()
        {
            bool is_ta_installed = true;
            Version version = new Version(_currentTAVersion);
            if (version.CompareTo(new Version()) == 0)
            {
                is_ta_installed = false;
            }
            return is_ta_installed;
        }

        /// <summary>
        /// True only when the policy's version for the app is strictly higher than the installed
        /// one, for example policy 2.1 against installed 2.0.5. Unknown app names give false, and
        /// unparseable strings throw.
        /// </summary>
        public bool IsPolicyVersionGreaterThanInstalled(string appName)
        {
            string inputVersion;
            string installedVersion;
            switch (appName)
            {
                case "TM-Client":
                    inputVersion = readRingPolicy.PolicyVersionDaaS;
                    installedVersion = _currentTMVersion;
                    break;
                case "TA-Client":
                    inputVersion = readRingPolicy.PolicyVersionTA;
                    installedVersion = _currentTAVersion;
                    break;
                case "Plugin-Package":
                    inputVersion = readRingPolicy.PolicyVersionPluginPkg;
                    installedVersion = _currentPluginPkgVersion;
                    break;
                default:
                    return false;
            }
            Version policyVersion = new Version(inputVersion);
            Version installedVer = new Version(installedVersion);

            return policyVersion.CompareTo(installedVer) > 0;
        }

        /// <summary>
        /// True when the installed version string has an exact match in the catalog.
        /// </summary>
        public bool IsInsatlledVersionFound(string installed_version, ref VersionCatalogUtils catalogUtils)
        {
            bool installed_version_status = false;
            if (GetValidVersionAppCatalog(ref catalogUtils, installed_version) != null)
            {
                installed_version_status = true;
            }
            return installed_version_status;
        }

        /// <summary>
        /// When IsTMMSINotInstalled returns true, the caller's upgrade code is passed on. Otherwise
        /// the product code looked up from a fixed upgrade code is used.
        /// </summary>
        public Version GetCurrentTMVersion(string upgrade_code)
        {
            Version tm_version = null;
            if (IsTMMSINotInstalled())
            {
                tm_version = TMUtils.GetCurrentAppVersion("TM-Client", upgrade_code);

            }
            else
            {
                tm_version = TMUtils.GetCurrentAppVersion("TM-Client", GetProductcodefromUpgradecode("{0874E0A0-E65C-4A28-9B61-BD5AE08BAABA}"));
            }
            return tm_version;
        }

        private string GetProductcodefromUpgradecode(string updgradeCode)
        {
            return new MSIProductCode().GetProductcodeFromUpgradecode(updgradeCode);
        }

        /// <summary>
        /// Returns true when an Uninstall registry key for a fixed product code exists under HKLM.
        /// On 64-bit Windows it looks under WOW6432Node. The key is opened with write access
        /// requested.
        /// </summary>
        public bool IsTMMSINotInstalled()
        {
            bool is_Demographics_Create_Shortcut_File_Exists = false;
            string tmdirectory_ = Environment.GetFolderPath(Environment.Is64BitOperatingSystem ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles);

            if (Environment.Is64BitOperatingSystem)
            {
                if (Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + "{24CB35EB-F445-4061-8C3A-67D5631996C5}", true) != null)
                {
                    is_Demographics_Create_Shortcut_File_Exists = true;
                }
            }
            else
            {
                if (Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + "{24CB35EB-F445-4061-8C3A-67D5631996C5}", true) != null)
                {
                    is_Demographics_Create_Shortcut_File_Exists = true;
                }
            }
            return is_Demographics_Create_Shortcut_File_Exists;
        }

        /// <summary>
        /// Same rule as IsTACInstalled, applied to the plugin package's recorded version.
        /// </summary>
        public bool IsPluginPkgInstalled()
        {
            bool is_plugin_pkg_installed = true;
            Version version = new Version(_currentPluginPkgVersion);
            if(version.CompareTo(new Version()) == 0)
            {
                is_plugin_pkg_installed = false;
            }
            return is_plugin_pkg_installed;
        }

        public string SetCurrentPluginPkgVersion(Version pluginPkgVersion)
        {
            return _currentPluginPkgVersion = pluginPkgVersion.ToString();
        }

        /// <summary>
        /// Overwrites the policy's plugin version; IsPolicyVersionGreaterThanInstalled and
        /// GetCatalogUtilObject read this value afterwards.
        /// </summary>
        public void SetRingPolicyPluginPkgVersion(string validPluginPkgVersion)
        {
            readRingPolicy.PolicyVersionPluginPkg = validPluginPkgVersion;
        }

        public string getRingPolicyPluginPkgVersion()
        {
            return readRingPolicy.PolicyVersionPluginPkg;
        }

    }
}
