/*
 * Reads the decrypted version catalog JSON from ConnectionManager into a VersionCatalogInfo model
 * and decides which application catalog entry a client with a given name and version should use.
 * Both constructors require ConnectionManager.IsConnectionCreated. The two-argument constructor
 * then runs DeserializeObject and GetValidVersionInfo, which fill the private fields that the
 * Get... accessors return afterwards. GetValidVersionInfo takes the lowest entry at or above the
 * requested version and accepts it only if its version text equals the request and it has not
 * expired; otherwise it builds a fallback from release age and DaysToStableVersion. The Append,
 * Delete and Update methods edit the same in-memory VersionCatalogs list and return it, and the
 * lookup methods match app names and version strings exactly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Globalization;

namespace VersionCatalogLib
{
    public enum JsonFormatting { None, Indented }

    /// <summary>
    /// This class is responsible for All sort of operation performed on VersionCatalog.json
    /// </summary>
    public class VersionCatalogUtils
    {
        /// <summary>
        /// Result of the version check, returned by GetValidApplicationCatalog: the matching
        /// unexpired entry, a fallback picked by GetLastOrSeocndLastAppCatalog, or a placeholder
        /// holding only AppName, Index 1 and a version.
        /// </summary>
        private ApplicationCatalog _applicationCatalog;

        /// <summary>
        /// Read by GetPrevApplicationCatalog and GetExpiredDate; while it is null, GetExpiredDate
        /// reports the never-expired marker.
        /// </summary>
        private ApplicationCatalog _prevApplicationCatalog;

        /// <summary>
        /// Filled by GetAppLatestVersion only when AppName is the TM client; otherwise it stays
        /// empty.
        /// </summary>
        private string _tmClientDownloadUrl = string.Empty;

        private string _tmClientUpgradeCode = string.Empty;

        /// <summary>
        /// Copied from TMClientRetryCount by DeserializeObject and again by
        /// UpdateApplicationCatalog.
        /// </summary>
        private int _tmRetryCount;

        /// <summary>
        /// Set by GetValidVersionInfo when the requested version is above the catalog's latest
        /// version for the app; while it is true, VersionCompare returns false.
        /// </summary>
        private bool _greaterThanLatestVer;

        private bool _isDateExpired;

        private string _taClientMsiDownloadUrl = string.Empty;

        private string _pluginPkgDownloadUrl = string.Empty;

        /// <summary>
        /// Catalog-wide UpgradationGracePeriodInDays, copied by GetAppLatestVersion. This is
        /// separate from the per-entry DaysToStableVersion used when picking a fallback entry.
        /// </summary>
        private int _gracePeriod;

        /// <summary>
        /// Set only by UpdateApplicationCatalog from VersionLifeTimeInDays, so it reads zero until
        /// that method runs.
        /// </summary>
        private int _versionlifetimedays;

        /// <summary>
        /// Deserialized catalog model shared by every lookup and edit method. The edit methods
        /// change its VersionCatalogs list, so later lookups see the edits.
        /// </summary>
        private VersionCatalogInfo versionCatalogInfo;

        /// <summary>
        /// True only when GetValidVersionInfo found an entry whose version text equals AppVersion
        /// and whose expiry has not passed.
        /// </summary>
        public bool IsValidVersion { get; private set; }

        /// <summary>
        /// AppVersion and AppName are read by GetAppLatestVersion and the catalog filter only while
        /// GetValidVersionInfo runs in the constructor, so changing them afterwards does not rerun
        /// the check.
        /// </summary>
        public Version AppVersion;
        /// <summary>
        /// Whether the lowest entry at or above AppVersion carries exactly the requested version
        /// text; exposed by IsPolicyVersionFound.
        /// </summary>
        private bool _policyVersionFound;

        /// <summary>
        /// Written only through SetVersionCatalogEnum, which changes it only while it is still
        /// Default, so the first state stored sticks.
        /// </summary>
        private VersionCatalogStateEnum catalogState = VersionCatalogStateEnum.Default;

        public string AppName = string.Empty;

        /// <summary>
        /// Lowest-version entry at or above AppVersion for the app. It is kept even when that entry
        /// is expired or is a different version from the request.
        /// </summary>
        private ApplicationCatalog _policyappcatalog;

        /// <summary>
        /// TMClientLatestVersion as read during deserialization, whatever AppName is.
        /// </summary>
        private string _TMLatestVersion = string.Empty;

        public string GetTMLatestVersion()
        {
            return _TMLatestVersion;
        }

        public int GetTMRetryCount()
        {
            return _tmRetryCount;
        }

        /// <summary>
        /// VersionCatalogUtils parameter-less constructor </br>
        /// NOTE - Please call CreateConnection or ConnectionManager to successfully deserialize version-Catalog.
        /// </summary>
        /// <exception cref="DeserializeException">Incase any exception occur during deserializing version-Catalog</exception>
        public VersionCatalogUtils()
        {
            // Deserialization is attempted only after ConnectionManager reports a connection;
            // without one the constructor throws instead of leaving an empty model.
            try
            {
                //If method called before initializing CreateConnection then throw exception.
                if (ConnectionManager.IsConnectionCreated)
                {
                    DeserializeObject();
                }
                else
                {
                    throw new Exception("Create Instance of 'CreateConnection'");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// VersionCatalogUtils constructor to deserialize VersionCatalog data with respect to appVersion </br>
        /// NOTE - To Successfully deserialize version-Catalog, please call CreateConnection or ConnectionManager constructor.
        /// </summary>
        /// <param name="appName">TA-Client or TM-Client or Plugin-Package</param>
        /// <param name="appVersion">TA/TM/Plugin-Pkg current version</param>
        /// <exception cref="DeserializeException">Incase any exception occur during deserializing version-Catalog</exception>
        public VersionCatalogUtils(string appName, Version appVersion)
        {
            try
            {
                // AppName and AppVersion must be set before GetValidVersionInfo runs, because
                // GetAppLatestVersion and the catalog filter read them. An unknown name or a null
                // version surfaces here as an exception.
                if (ConnectionManager.IsConnectionCreated)
                {
                    AppName = appName;
                    AppVersion = appVersion;
                    DeserializeObject();
                    // The check works on versionCatalogInfo, which DeserializeObject filled on the
                    // line above.
                    IsValidVersion = GetValidVersionInfo(ConnectionManager.DecryptedVersionCatalog);
                }
                else
                {
                    throw new Exception("Create Instance of 'CreateConnection'");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Request version expiry policy.
        ///  _applicationCatalog be update with valid version catalog either Request-version or Stable-version.
        /// </summary>
        /// <param name="updatedApplicationCatalogs"></param>
        /// <returns></returns>
        private bool IsPolicyVersionExpired(ref List<ApplicationCatalog> updatedApplicationCatalogs)
        {
            // Expects the list sorted ascending by version, so its first element is the lowest
            // version at or above AppVersion. The request counts as found only if that element's
            // version text equals AppVersion.ToString().
            bool policyVersionFound = FindRequestVersionAvail(updatedApplicationCatalogs);
            _policyVersionFound = policyVersionFound;
            if (policyVersionFound)
            {
                var lastapplicationCatalog = updatedApplicationCatalogs?.FirstOrDefault();
                // Recorded before the expiry test; if the entry proves expired,
                // GetValidVersionInfo overwrites it with the placeholder or a fallback.
                _applicationCatalog = lastapplicationCatalog;
                return IsApplicationCatalogExpired(ref lastapplicationCatalog);
            }
            else
            {
                // A missing exact match is reported as expired, which sends GetValidVersionInfo
                // down the fallback path.
                return true;
            }
        }

        /// <summary>
        /// check application-catalog validity,
        /// if version found valid application-catalog will be replaced and return true.
        ///
        /// </summary>
        /// <param name="applicationCatalog"></param>
        public bool IsApplicationCatalogExpired(ref ApplicationCatalog applicationCatalog)
        {
            if (applicationCatalog.ExpiryDate.Equals("-"))
            {
                // DateTime is never expired because = "-" that means never expired.
                return false;
            }

            // Accepts any pattern in DateTimePatterns. A date-only value parses to local midnight,
            // so an entry counts as expired from the start of its expiry day; for example, an
            // expiry of today returns true.
            if (DateTime.TryParseExact(applicationCatalog.ExpiryDate, VersionCatalogLibConstant.DateTimePatterns,
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsedDate))
            {
                return (parsedDate <= DateTime.Now);
            }

            // An expiry date that matches none of the patterns is treated as not expired.
            return false;
        }

        private bool GetValidVersionInfo(string versionFileContent)
        {
            ApplicationCatalog policyapplicationCatalog = null;
            try
            {
                if (versionCatalogInfo != null)
                {
                    // Also stores the app's download URL(s) and the grace period. It throws for an
                    // empty name, a null AppVersion or an unknown app.
                    Version latestVersion = GetAppLatestVersion();
                    if (AppVersion > latestVersion)
                    {
                        _greaterThanLatestVer = true;
                    }
                    // Keeps entries of the same app (name compared case-insensitively) whose
                    // version is at or above AppVersion, sorted ascending. An unparseable version
                    // in such an entry throws and ends in the plain Exception below. Example: a
                    // request of 2.0 with entries 1.5, 2.0 and 2.1 gives [2.0, 2.1].
                    var catlogData = versionCatalogInfo?.VersionCatalogs?
                        .Where(item => !string.IsNullOrEmpty(item.AppName)
                            && !string.IsNullOrEmpty(item.AppVersion)
                            && item.AppName.ToLower().Equals(AppName.ToLower())
                            && new Version(item.AppVersion) >= AppVersion)
                        .OrderBy(item => new Version(item.AppVersion))
                        .ToList();
                    if (catlogData != null && catlogData.Count > 0)
                    {
                        FindRequestVersionAvail(catlogData);
                        // The lowest qualifying version becomes the policy entry whether or not it
                        // equals the request.
                        policyapplicationCatalog = catlogData?.FirstOrDefault();
                        _policyappcatalog = policyapplicationCatalog;
                        // Returns true only for an exact, unexpired match; every other outcome
                        // falls through to build a fallback result.
                        if (!IsPolicyVersionExpired(ref catlogData))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        //No record found for both the applications.
                        SetVersionCatalogEnum(VersionCatalogStateEnum.FallbackToLatest);
                    }

                    // Placeholder result, kept when no fallback entry is chosen below, for example
                    // when there are no qualifying entries or the last entry's ReleaseDate does
                    // not parse.
                    _applicationCatalog = new ApplicationCatalog()
                    {
                        AppName = AppName.ToString(),
                        Index = 1
                    };

                    // With no qualifying entry, or a Regular policy entry, the placeholder points
                    // at the app's latest version; Fast, Hotfix or any other type gets
                    // VersionNotFound instead. Example: a request of 3.0 with latest 2.5 and no
                    // entries at or above 3.0 yields a placeholder of 2.5.
                    if (policyapplicationCatalog == null || policyapplicationCatalog.ReleaseType == "Regular")
                    {
                        _applicationCatalog.AppVersion = latestVersion.ToString();
                    }
                    else
                    {
                        _applicationCatalog.AppVersion = VersionCatalogLibConstant.VersionNotFound;
                    }

                    if (catlogData?.Count > 0)
                    {
                        // May replace the placeholder with the highest or second-highest
                        // qualifying entry, depending on release age.
                        GetLastOrSeocndLastAppCatalog(catlogData);
                    }
                    // Returns false even when a fallback entry was chosen, because IsValidVersion
                    // reports only an exact unexpired match.
                    return false;
                }
                else
                {
                    throw new Exception("No JSON data found.");
                }
            }
            catch (JsonException ex)
            {
                // Both handlers keep only the message, so callers receive a plain Exception
                // whatever the cause.
                throw new Exception(ex.Message);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        public bool IsPolicyVersionFound()
        {
            return _policyVersionFound;
        }
        /// <summary>
        /// Returns false whenever the request was above the latest version; otherwise it compares
        /// the two versions for equality. Any exception becomes false.
        /// </summary>
        private bool VersionCompare(Version versionA, Version versionB)
        {
            try
            {
                if (_greaterThanLatestVer)
                {
                    return false;
                }
                return object.Equals(versionA, versionB);
            }
            catch
            {
                return false;
            }
        }

        public ApplicationCatalog GetPolicyAppCatalog()
        {
            return _policyappcatalog;
        }

        /// <summary>
        /// Expects the ascending list from GetValidVersionInfo, so the last element is the highest
        /// qualifying version.
        /// </summary>
        private void GetLastOrSeocndLastAppCatalog(List<ApplicationCatalog> updatedApplicationCatalogs)
        {
            ApplicationCatalog lastapplicationCatalog = updatedApplicationCatalogs.LastOrDefault();
            DateTime currentDate = DateTime.Now.Date;

            // A missing DaysToStableVersion counts as zero, which makes the newest entry the
            // choice unless its ReleaseDate lies in the future.
            int gracePeriod = lastapplicationCatalog.DaysToStableVersion.GetValueOrDefault();
            // If ReleaseDate fails to parse, nothing is assigned and the placeholder from
            // GetValidVersionInfo stays as the result.
            if (DateTime.TryParseExact(lastapplicationCatalog.ReleaseDate, VersionCatalogLibConstant.DateTimePatterns,
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsedDate))
            {
                // A newest release younger than its stable period is passed over for the one
                // before it. Example: released 3 days ago with DaysToStableVersion 7 gives 3 < 7,
                // so the second-last entry is chosen; at 7 days or more the last entry is chosen.
                if (currentDate - parsedDate < TimeSpan.FromDays(gracePeriod))
                {
                    if (updatedApplicationCatalogs.Count > 1)
                    {
                        _applicationCatalog = updatedApplicationCatalogs.ElementAt(updatedApplicationCatalogs.Count - 2);
                    }
                    else
                    {
                        // With a single qualifying entry there is nothing older to fall back to,
                        // so the young release is used anyway.
                        _applicationCatalog = lastapplicationCatalog;
                    }
                }
                else
                {
                    _applicationCatalog = lastapplicationCatalog;
                }
            }
        }

        ///<summary>
        ///Deserialize version-catalog
        ///</summary>
        private bool DeserializeObject()
        {
            try
            {
                // Reads the decrypted catalog text from ConnectionManager rather than taking it as
                // an argument.
                var versionCatJSON = ConnectionManager.DecryptedVersionCatalog;
                if (!string.IsNullOrEmpty(versionCatJSON))
                {
                    var settings = new JsonSerializerSettings()
                    {
                        DefaultValueHandling = DefaultValueHandling.Include,
                    };
                    versionCatalogInfo = JsonConvert.DeserializeObject<VersionCatalogInfo>(versionCatJSON, settings);
                    // TM values are cached here whatever AppName is, so GetTMLatestVersion and
                    // GetTMRetryCount also work after the parameterless constructor.
                    _TMLatestVersion = versionCatalogInfo.TMClientLatestVersion;
                    _tmRetryCount = versionCatalogInfo.TMClientRetryCount;
                }
                else
                {
                    // Null or empty text raises DeserializeException, which the catch below
                    // rethrows.
                    throw new DeserializeException($"{VersionCatalogLibConstant.VersionCatFileName} data cannot be 'NULL/Empty'");
                }
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private string GetValidDateTime(string dateTime)
        {
            // Normalizes a date to yyyyMMdd so stored entries share one format; the never-expire
            // marker '-' passes through unchanged.
            string validDateTime = string.Empty;
            try
            {
                if (dateTime.Equals("-"))
                {
                    validDateTime = dateTime;
                }
                else
                {
                    validDateTime = DateTime.ParseExact(dateTime, VersionCatalogLibConstant.DateTimePatterns,
                                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal).ToString("yyyyMMdd");
                }
            }
            catch
            {
                // Any failure, including a null argument or a date that matches none of the
                // patterns, ends in this one message.
                throw new Exception($"ExpiryDate should be in '{string.Join(" , ", VersionCatalogLibConstant.DateTimePatterns)}' or Provided expiryDate '{dateTime}' is not valid");
            }

            return validDateTime;
        }

        private string GetValidReleaseType(string input)
        {
            string output = string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(input))
                {
                    // Trims the input and maps a case-insensitive match to the spelling in
                    // ReleaseTypes; for example, '  fast ' becomes 'Fast'. An unknown value such
                    // as 'beta' is returned trimmed rather than rejected.
                    output = input.Trim();
                    foreach (string item in VersionCatalogLibConstant.ReleaseTypes ?? Enumerable.Empty<string>())
                    {
                        if (item.ToLower() == output.ToLower())
                        {
                            output = item;
                            break;
                        }
                    }
                }
                else
                {
                    // Only null or empty input is rejected.
                    throw new Exception("Release-Type can't be 'NUll/Empty'");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return output;
        }

        private string GetValidAppName(string appName)
        {
            string validAppName = string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(appName))
                {
                    // Matching is case-insensitive after trimming, and the result uses the
                    // constant's own spelling; for example, ' ta-client' gives 'TA-Client'.
                    appName = appName.Trim().ToLower();
                    if (appName == VersionCatalogLibConstant.TAClient.ToLower())
                    {
                        validAppName = VersionCatalogLibConstant.TAClient;
                    }
                    else if (appName == VersionCatalogLibConstant.TMClient.ToLower())
                    {
                        validAppName = VersionCatalogLibConstant.TMClient;
                    }
                    else if (appName == VersionCatalogLibConstant.PluginPkgID.ToLower())
                    {
                        validAppName = VersionCatalogLibConstant.PluginPkgID;
                    }
                    else
                    {
                        // Any name other than the three constants throws.
                        throw new Exception($"Expected APP-Name can be '{VersionCatalogLibConstant.TAClient}' or '{VersionCatalogLibConstant.TMClient}'");
                    }
                }
                else
                {
                    throw new Exception($"Expected APP-Name can be '{VersionCatalogLibConstant.TAClient}' or '{VersionCatalogLibConstant.TMClient}'");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return validAppName;
        }

        private void SetVersionCatalogEnum(VersionCatalogStateEnum value)
        {
            // First write wins: once a state other than Default is stored, later calls are
            // ignored.
            if (catalogState.Equals(VersionCatalogStateEnum.Default))
            {
                catalogState = value;
            }
        }

        private bool FindRequestVersionAvail(List<ApplicationCatalog> updatedApplicationCatalogs)
        {
            // Compares version text, not Version values, so an entry '2.0.0' does not match a
            // request created as Version(2,0), whose text is '2.0'. A null or empty list gives
            // false.
            return ((updatedApplicationCatalogs?.FirstOrDefault()?.AppVersion?.Equals(Convert.ToString(AppVersion))) == true);
        }

        /// <summary>
        ///  Get Latest version information as respective of AppName present inside VersionCatalog.json
        /// </summary>
        /// <returns></returns>
        private Version GetAppLatestVersion()
        {
            Version latestVersion = null;
            try
            {
                // These guards run before any lookup, so an empty name or a null version fails
                // with a specific message.
                if (string.IsNullOrEmpty(AppName))
                {
                    throw new Exception("AppName can't be 'Null/Empty'");
                }

                if (AppVersion == null)
                {
                    throw new Exception("AppVersion can't be 'Null'");
                }

                // Each known app reads its own latest-version field and download URL; a
                // latest-version text that Version cannot parse throws.
                if (AppName.ToLower().Equals(VersionCatalogLibConstant.TAClient.ToLower()))
                {
                    latestVersion = new Version(versionCatalogInfo.TAClientLatestVersion);
                    _taClientMsiDownloadUrl = versionCatalogInfo.TAClientMsiDownloadUrl;
                }
                else if (AppName.ToLower().Equals(VersionCatalogLibConstant.TMClient.ToLower()))
                {
                    latestVersion = new Version(versionCatalogInfo.TMClientLatestVersion);
                    _tmClientDownloadUrl = versionCatalogInfo.TMClientDownloadUrl;
                    _tmClientUpgradeCode = versionCatalogInfo.TMClientUpgradeCode;
                }
                else if (AppName.ToLower().Equals(VersionCatalogLibConstant.PluginPkgID.ToLower()))
                {
                    latestVersion = new Version(versionCatalogInfo.PluginPackageLatestVersion);
                    _pluginPkgDownloadUrl = versionCatalogInfo.PluginPackageDownloadUrl;
                }
                else
                {
                    throw new Exception($"{AppName} is Not Valid Application.\nEither [{VersionCatalogLibConstant.TAClient}] or [{VersionCatalogLibConstant.TMClient}] is valid Application.");
                }

                // The grace period is catalog-wide and is stored only after a known app was
                // matched.
                _gracePeriod = versionCatalogInfo.UpgradationGracePeriodInDays;

            }
            catch (Exception ex)
            {
                throw ex;
            }
            return latestVersion;
        }
        /// <summary>
        /// Validate input application catalog.
        /// Ignore those catalog which are not fulfil criteria.
        /// </summary>
        /// <param name="catalog"></param>
        /// <returns></returns>
        private bool ValidateInput(ApplicationCatalog catalog)
        {
            try
            {
                // The name is only checked here; the entry keeps the caller's spelling because the
                // returned canonical name is not assigned back.
                GetValidAppName(catalog.AppName);
                // Both dates are rewritten in place to yyyyMMdd, so a validated entry is modified
                // even if it later proves to be a duplicate and is not added.
                catalog.ExpiryDate = GetValidDateTime(catalog.ExpiryDate);
                catalog.ReleaseDate = GetValidDateTime(catalog.ReleaseDate);

                // Only version text that Version.TryParse accepts passes; the parsed value itself
                // is discarded.
                if (!Version.TryParse(catalog.AppVersion, out _))
                {
                    throw new Exception($"appVersion : '{catalog.AppVersion}' is not valid");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return true;
        }

        /// <summary>
        /// This method return Valid ApplicationCatalog object according to deserialized version catalog.
        /// </summary>
        /// <returns></returns>
        public ApplicationCatalog GetValidApplicationCatalog()
        {
            // Null until GetValidVersionInfo has run, so after the parameterless constructor this
            // returns null.
            return _applicationCatalog;
        }

        /// <summary>
        /// Fetch OTA Application Catalog from specific Version
        /// </summary>
        /// <param name="rVersion"></param>
        /// <returns>Null incase Specific version not found, eslse valid object</returns>
        public ApplicationCatalog GetTaApplicationCatalogFromVer(string rVersion)
        {
            // Name and version are compared as exact, case-sensitive strings after trimming
            // rVersion; the first match in list order is returned.
            return versionCatalogInfo.VersionCatalogs
                .Where(item => item.AppName == VersionCatalogLibConstant.TAClient && item.AppVersion == rVersion?.Trim())
                ?.FirstOrDefault();
        }

        /// <summary>
        /// Fetch OTA Application Catalog from specific Version
        /// </summary>
        /// <param name="appName">[Ta-Client/TM-Client]</param>
        /// <param name="rVersion">Release Version</param>
        /// <returns>Null incase Specific version not found, else valid object</returns>
        public ApplicationCatalog GetApplicationCatalogFromVer(string appName, string rVersion)
        {
            // appName is neither trimmed nor case-folded, unlike rVersion.
            return versionCatalogInfo.VersionCatalogs
                .Where(item => item.AppName == appName && item.AppVersion == rVersion?.Trim())
                ?.FirstOrDefault();
        }

        public ApplicationCatalog GetTmApplicationCatalogFromVer(string rVersion, out string res)
        {
            // The message built below quotes the catalog's latest TM version, while the search
            // itself uses rVersion.
            string lVer = versionCatalogInfo.TMClientLatestVersion ?? string.Empty;

            var resApplicationCatalog = versionCatalogInfo.VersionCatalogs
                .Where(item => item.AppName == VersionCatalogLibConstant.TMClient && item.AppVersion == rVersion?.Trim())
                ?.FirstOrDefault();

            if (resApplicationCatalog == null)
            {
                res = $"No valid '{VersionCatalogLibConstant.TMClient}' :: '{lVer}' found in VersionCatalog.";
            }
            else
            {
                res = $"Valid '{VersionCatalogLibConstant.TMClient}' :: '{lVer}' found in VersionCatalog.";
            }

            return resApplicationCatalog;
        }

        public ApplicationCatalog GetTaNonRingApplicationCatalog()
        {
            // Returns the TA entry whose version text equals the catalog's latest TA version; a
            // missing latest value searches for an empty string.
            var lVer = versionCatalogInfo.TAClientLatestVersion ?? string.Empty;

            return versionCatalogInfo.VersionCatalogs
                .Where(item => item.AppName == VersionCatalogLibConstant.TAClient && item.AppVersion == lVer.Trim())
                ?.FirstOrDefault();
        }

        public ApplicationCatalog GetTmNonRingApplicationCatalog(out string res)
        {
            // Same lookup as the TA variant, but it also reports through res whether the latest TM
            // entry exists.
            string lVer = versionCatalogInfo.TMClientLatestVersion ?? string.Empty;

            var resApplicationCatalog = versionCatalogInfo.VersionCatalogs
                .Where(item => item.AppName == VersionCatalogLibConstant.TMClient && item.AppVersion == lVer.Trim())
                ?.FirstOrDefault();

            if (resApplicationCatalog == null)
            {
                res = $"No valid '{VersionCatalogLibConstant.TMClient}' :: '{lVer}' found in VersionCatalog.";
            }
            else
            {
                res = $"Valid '{VersionCatalogLibConstant.TMClient}' :: '{lVer}' found in VersionCatalog.";
            }
            return resApplicationCatalog;
        }

        /// <summary>
        /// This method return Valid Previous ApplicationCatalog object despite of matching with TA client version
        /// </summary>
        /// <returns></returns>
        public ApplicationCatalog GetPrevApplicationCatalog()
        {
            return _prevApplicationCatalog;
        }

        public string GetTMClientDownloadUrl()
        {
            return _tmClientDownloadUrl;
        }

        public bool GetIsDateExpired()
        {
            return _isDateExpired;
        }

        public string GetTMClientUpgradeCode()
        {
            return _tmClientUpgradeCode;
        }

        public string GetExpiredDate()
        {
            if (_prevApplicationCatalog == null)
            {
                return VersionCatalogLibConstant.NeverExpired;
            }
            else
            {
                return _prevApplicationCatalog.ExpiryDate;
            }
        }

        public string GetTAClientMsiDownloadUrl()
        {
            return _taClientMsiDownloadUrl;
        }

        public VersionCatalogStateEnum GetVersionCatalogEnum()
        {
            return catalogState;
        }

        public int GetUpgradationGracePeriodInDays()
        {
            // Zero until GetAppLatestVersion has run, which only the two-argument constructor
            // triggers.
            return _gracePeriod;
        }

        public int GetVersionLifeTimeDays()
        {
            return _versionlifetimedays;
        }

        /// <summary>
        /// Append ApplicationCatalog into VersionCatalog.
        /// If version mentioned is exist then return with exist as-is.
        /// </summary>
        /// <param name="applicationCatalog"></param>
        /// <returns>list of UpdatedApplicationCatalog</returns>
        /// <exception cref="DeserializeException"></exception>
        public IList<ApplicationCatalog> AppendApplicationCatalog(ApplicationCatalog applicationCatalog)
        {
            try
            {
                // A missing model or list is created, so entries can be added to an empty catalog.
                if (versionCatalogInfo == null)
                {
                    versionCatalogInfo = new VersionCatalogInfo();
                }

                if (versionCatalogInfo.VersionCatalogs == null)
                {
                    versionCatalogInfo.VersionCatalogs = new List<ApplicationCatalog>();
                }

                // ValidateInput throws rather than returning false, so invalid input ends the call
                // with an exception. A null argument returns the list unchanged.
                if (applicationCatalog != null && ValidateInput(applicationCatalog))
                {
                    bool isExist = false;
                    int index = 0;
                    // The scan renumbers every existing entry's Index from 1 to n. It marks a
                    // duplicate when the name matches exactly and the versions are equal as
                    // Version values: '1.2' matches '1.2' but not '1.2.0'.
                    foreach (var item in versionCatalogInfo.VersionCatalogs)
                    {
                        item.Index = ++index;
                        if (item.AppName == applicationCatalog.AppName
                            && (new Version(item.AppVersion).Equals(new Version(applicationCatalog.AppVersion))))
                        {
                            isExist = true;
                        }
                    }
                    if (!isExist)
                    {
                        // A new entry gets Index n+1 after the existing n; a duplicate leaves the
                        // list as it was apart from the renumbering.
                        applicationCatalog.Index = ++index;
                        versionCatalogInfo.VersionCatalogs.Add(applicationCatalog);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            // Returns the list object itself, so changes the caller makes to it also change
            // versionCatalogInfo.
            return versionCatalogInfo.VersionCatalogs;
        }

        /// <summary>
        /// Remove ApplicationCatalog into VersionCatalog.
        /// If version not mentioned then rest of the all element with be removed.
        /// </summary>
        /// <param name="applicationCatalog"></param>
        /// <returns>list of UpdatedApplicationCatalog</returns>
        /// <exception cref="DeserializeException"></exception>
        public IList<ApplicationCatalog> DeleteApplicationCatalog(ApplicationCatalog applicationCatalog)
        {
            try
            {
                // A null AppName switches to deleting by version alone, across all apps.
                bool isAppNameSupplied = applicationCatalog.AppName != null;
                var sortedAppcat = new List<ApplicationCatalog>();
                if (versionCatalogInfo == null)
                {
                    versionCatalogInfo = new VersionCatalogInfo();
                }
                if (versionCatalogInfo.VersionCatalogs == null)
                {
                    versionCatalogInfo.VersionCatalogs = new List<ApplicationCatalog>();
                }

                if (applicationCatalog != null)
                {
                    int index = 0;
                    // Kept entries are copied into a new list with Index renumbered from 1.
                    // Example: entries TA 1.0, TM 1.0 and TA 2.0 with a request of no name and
                    // version 1.0 leave only TA 2.0, with Index 1.
                    foreach (var item in versionCatalogInfo.VersionCatalogs)
                    {
                        if (isAppNameSupplied)
                        {
                            if (!(applicationCatalog.AppName == item.AppName && new Version(item.AppVersion).Equals(new Version(applicationCatalog.AppVersion))))
                            {
                                item.Index = ++index;
                                sortedAppcat.Add(item);
                            }
                        }
                        else
                        {
                            if (!(new Version(item.AppVersion).Equals(new Version(applicationCatalog.AppVersion))))
                            {
                                item.Index = ++index;
                                sortedAppcat.Add(item);
                            }
                        }
                    }
                    // The list is replaced rather than edited, so a list returned earlier by
                    // another method no longer reflects the catalog.
                    versionCatalogInfo.VersionCatalogs = sortedAppcat;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return versionCatalogInfo.VersionCatalogs;
        }

        /// <summary>
        /// Update ApplicationCatalog into VersionCatalog.
        /// any empty field will NOT affect existing data.
        /// </summary>
        /// <param name="applicationCatalog"></param>
        /// <returns>list of UpdatedApplicationCatalog</returns>
        /// <exception cref="DeserializeException"></exception>
        public IList<ApplicationCatalog> UpdateApplicationCatalog(ApplicationCatalog applicationCatalog, bool updateOrAppend = true)
        {
            try
            {
                if (versionCatalogInfo == null)
                {
                    versionCatalogInfo = new VersionCatalogInfo();
                }
                if (versionCatalogInfo.VersionCatalogs == null)
                {
                    versionCatalogInfo.VersionCatalogs = new List<ApplicationCatalog>();
                }

                // These two values are copied on every call, before the argument is checked for
                // null.
                _versionlifetimedays = versionCatalogInfo.VersionLifeTimeInDays;
                _tmRetryCount = versionCatalogInfo.TMClientRetryCount;

                if (applicationCatalog != null)
                {
                    // Matches by exact version string and, when supplied, by app name, so the
                    // first entry of that app with that version is the one updated.
                    var validApplicationCatalog = versionCatalogInfo.VersionCatalogs
                                                    .Where(item => item.AppVersion.Equals(applicationCatalog.AppVersion)
                                                        && (string.IsNullOrEmpty(applicationCatalog.AppName) || item.AppName == applicationCatalog.AppName))
                                                    .FirstOrDefault();
                    // Each string field is overwritten only when the input value is non-empty, and
                    // dates and release type go through the same normalization as appended
                    // entries.
                    if (validApplicationCatalog != null)
                    {
                        validApplicationCatalog.AppName = string.IsNullOrEmpty(applicationCatalog.AppName) ? validApplicationCatalog.AppName : applicationCatalog.AppName;
                        validApplicationCatalog.ExpiryDate = string.IsNullOrEmpty(applicationCatalog.ExpiryDate) ? validApplicationCatalog.ExpiryDate : GetValidDateTime(applicationCatalog.ExpiryDate);
                        validApplicationCatalog.ReleaseType = string.IsNullOrEmpty(applicationCatalog.ReleaseType) ? validApplicationCatalog.ReleaseType : GetValidReleaseType(applicationCatalog.ReleaseType);
                        validApplicationCatalog.ReleaseDate = string.IsNullOrEmpty(applicationCatalog.ReleaseDate) ? validApplicationCatalog.ReleaseDate : GetValidDateTime(applicationCatalog.ReleaseDate);
                        // Nullable fields are overwritten only when the input value is non-null.
                        validApplicationCatalog.GracePeriod = applicationCatalog.GracePeriod != null ? applicationCatalog.GracePeriod : validApplicationCatalog.GracePeriod;
                        validApplicationCatalog.PreExpDays = applicationCatalog.PreExpDays != null ? applicationCatalog.PreExpDays : validApplicationCatalog.PreExpDays;
                        validApplicationCatalog.DaysToStableVersion = applicationCatalog.DaysToStableVersion != null ? applicationCatalog.DaysToStableVersion : validApplicationCatalog.DaysToStableVersion;
                        validApplicationCatalog.IsMSISupported = applicationCatalog.IsMSISupported != null ? applicationCatalog.IsMSISupported : validApplicationCatalog.IsMSISupported;
                        // An empty Sha256Hash string still overwrites, since only null counts as
                        // absent for this field.
                        validApplicationCatalog.Sha256Hash = applicationCatalog.Sha256Hash != null ? applicationCatalog.Sha256Hash : validApplicationCatalog.Sha256Hash;
                    }
                    else
                    {
                        // With no match, the entry is appended through AppendApplicationCatalog,
                        // which validates it; with updateOrAppend false the call throws instead.
                        if (updateOrAppend)
                        {
                            versionCatalogInfo.VersionCatalogs = AppendApplicationCatalog(applicationCatalog);
                        }
                        else
                        {
                            throw new Exception($"Unable to update No '{applicationCatalog.AppVersion}' version found in Application-Catalog.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return versionCatalogInfo.VersionCatalogs;
        }

        /// <summary>
        /// Get serialized VersionCatalog's object.
        /// </summary>
        /// <returns></returns>
        public VersionCatalogInfo GetVersionCatalogInfo()
        {
            return versionCatalogInfo;
        }

        public string GetPluginPkgDownloadUrl()
        {
            return _pluginPkgDownloadUrl;
        }

        public ApplicationCatalog GetPluginPkgNonRingApplicationCatalog()
        {
            // Finds the entry for the catalog's latest plugin package version by exact name and
            // version text, or null when there is none.
            var lVer = versionCatalogInfo.PluginPackageLatestVersion ?? string.Empty;

            return versionCatalogInfo.VersionCatalogs
                .Where(item => item.AppName == VersionCatalogLibConstant.PluginPkgID && item.AppVersion == lVer.Trim())
                ?.FirstOrDefault();
        }
    }
}
