/*
 * Decides from a location prefix whether the installer runs in a whitelisted environment. In a
 * whitelisted environment it writes an embedded JSON resource into a folder; otherwise it deletes
 * that file there. The constructor derives TAInstallerEnv from the text before the first hyphen of
 * the prefix, and IsQAEnv compares it with the whitelist. SaveTestingPropertiesFile uses that
 * answer to either load the resource and write it, or delete the target. Passing false for
 * enableCopying makes every environment count as non-whitelisted, so the file is deleted.
 */
using CommonHelperLibrary.Utils;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using TAInstaller.Util;

namespace TAInstaller.Helper
{
    public sealed class TestingPropertiesHelper
    {
        /// <summary>
        /// Each entry is trimmed and lower-cased before comparison, so the upper case written here
        /// does not matter.
        /// </summary>
        private static readonly string[] _whiteListedEnv = new string[] { "STABLE", "STAGING" };
        /// <summary>
        /// Manifest resource name, formed from the default namespace, folder and file name joined
        /// by dots.
        /// </summary>
        private static readonly string _testingPropResouseFullName = "TAInstaller.Resources.testingproperties.json";
        private const string testingPropFileName = "testingproperties.json";
        public FileSystemUtils TestingPropertiesFile
        {
            get
            {
                // Check target file if exist or not.
                _testingPropertiesSource.Refresh();
                // Refresh runs on every access, so existence and attributes reflect the disk at
                // that moment rather than when the FileInfo was created.
                return new FileSystemUtils(_testingPropertiesSource);
            }
            private set { }
        }
        public string TAInstallerEnv { get; private set; }

        private readonly FileInfo _testingPropertiesSource;
        private readonly bool _enable;

        public TestingPropertiesHelper(string folderPath, string locPrefix) : this(folderPath, locPrefix, true) { }

        public TestingPropertiesHelper(string folderPath, string locPrefix, bool enableCopying)
        {
            // The forward slash is accepted by Windows file APIs as a directory separator.
            _testingPropertiesSource = new FileInfo($"{folderPath}/{testingPropFileName}");
            _enable = enableCopying;
            TAInstallerEnv = GetEnv(locPrefix);
        }

        public bool IsQAEnv()
        {
            // Example: a prefix of "Staging-eu" gives env "staging", which matches "STAGING" after
            // lower-casing, so this returns true; "prod-x" gives "prod" and returns false.
            if (_enable && _whiteListedEnv != null && _whiteListedEnv.Length > 0)
            {
                foreach (var locEnv in _whiteListedEnv)
                {
                    if ((string.IsNullOrEmpty(locEnv) ? string.Empty : locEnv.Trim().ToLower()) == TAInstallerEnv)
                        return true;
                }
            }
            return false;
        }

        public bool SaveTestingPropertiesFile()
        {
            try
            {
                if (IsQAEnv())
                {
                    string content = LoadTestingPropetiesFile();
                    if (!string.IsNullOrEmpty(content) || !string.IsNullOrWhiteSpace(content))
                        return TestingPropertiesFile.WriteAllText(content);
                    else
                        Log.Warning($"'{TestingPropertiesFile?.FileInfo?.Name}' contains 'Empty/Null' data in embedded resource folder.");
                }
                else
                {
                    // The delete branch always ends by returning false; true can only come from a
                    // successful write.
                    TestingPropertiesFile.Delete();
                    Log.Info($"'{TestingPropertiesFile?.FileInfo?.Name}' Delete file for environment '{TAInstallerEnv}'.");
                }
            }
            catch (Exception ex)
            {
                // Failures such as a missing resource or a write or delete error are logged and
                // reported as false instead of propagating.
                Log.Warning(ex.Message);
            }
            return false;
        }

        private string LoadTestingPropetiesFile()
        {
            var content = string.Empty;
            try
            {
                // Loading testing file from embedded resource folder.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(_testingPropResouseFullName))
                using (StreamReader reader = new StreamReader(stream))
                {
                    // If the resource is absent, GetManifestResourceStream returns null, the
                    // StreamReader constructor throws ArgumentNullException, and that exception
                    // reaches the caller's catch.
                    content = reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return content;
        }

        private string GetEnv(string locPrefix)
        {
            try
            {
                if (!string.IsNullOrEmpty(locPrefix))
                {
                    // Example: "STABLE-01" splits into "STABLE" and "01", and the first part
                    // becomes "stable". Leading hyphens are skipped by RemoveEmptyEntries, and a
                    // prefix made only of hyphens yields no entry, giving an empty string.
                    var splitKey = locPrefix.Split("-".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)?.FirstOrDefault();
                    return string.IsNullOrEmpty(splitKey) ? string.Empty : splitKey.Trim().ToLower();
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex.Message);
            }
            return string.Empty;
        }
    }
}
