/*
 * Loads the installer's signed JSON manifest from an embedded resource chosen by the machine
 * variable TAINSTALLER_ENV or from a file, and exposes its install paths and download URLs. Both
 * loaders verify the signature with the installer public key before deserializing. ChangePaths
 * expands folder placeholders, and the held catalog can be saved or checked against local files.
 * Download URLs switch to a v2 folder when TAIConfig enables .NET version support and the
 * installed .NET is at least the supported version.
 */
using System;
using Newtonsoft.Json;
using System.IO;
using System.Reflection;
using CommonHelperLibrary.Utils;
using TAInstaller.Util;
using TAInstaller.Helpers;

namespace TAInstaller.Model
{
    public class Manifest
    {
        public string ApplicationCode { get; set; }
        public string ApplicationName { get; set; }
        public string CatalogFileFromArchive { get; set; }
        public string CatalogFileName { get; set; }
        public string CatalogConnection { get; set; }
        public string Author { get; set; }
        public Catalog Catalog { get; set; }
        public string InstallLocation { get; set; }
        public string InstallProgramDataFolder { get; set; }
        private string LocalCatalogVersionPath { get; set; }
        public string LocalCatalogApplicationPath { get; set; }
        public string ApplicationExe { get; set; }
        public string InstallerLatestVersionUrl { get; set; }

        /// <summary>
        /// Construct a different URL to download the right TAI version based on DotNet installed version in the end users machines
        /// </summary>
        [JsonIgnore]
        public string InstallerDownloadUrl
        {
            // Evaluated on every read, so the TAIConfig and .NET checks run again each time.
            get
            {
                if (ShouldUpdateUsingV2())
                {
                    return CreateVersionUrl(InstallerLatestVersionUrl, "v2");
                }
                else
                {
                    return InstallerLatestVersionUrl;
                }
            }
        }

        /// <summary>
        /// Applies the same v2 rule as InstallerDownloadUrl to a URL the caller passes in.
        /// </summary>
        internal string InstallerDaaSDownloadUrl(string tAIDownloadURL)
        {
            {
                if (ShouldUpdateUsingV2())
                {
                    return CreateVersionUrl(tAIDownloadURL, "v2");
                }
                else
                {
                    return tAIDownloadURL;
                }
            }
        }

        public string ConfigurationEnvironment { get; set; }

        /// <summary>
        /// GetManifestResourceStream returns null when no resource has that name, and the
        /// StreamReader constructor then throws; that, a bad signature or bad JSON all surface as
        /// ArgumentException.
        /// </summary>
        public static Manifest GetEmbeddedManifest()
        {
            Assembly _assembly = Assembly.GetExecutingAssembly();
            try
            {
                using (Stream stream = _assembly.GetManifestResourceStream(ManifestFileName))
                using (StreamReader reader = new StreamReader(stream))
                {
                    return GetManifestFromJsonContent(reader.ReadToEnd());
                }
            }
            catch (Exception ex)
            {
                Log.Error("Unable to get embedded manifest file. Reason: " + ex.Message);

                // The Installer cannot continue if the embedded manifest file doesn't exist
                throw new ArgumentException("Unable to get Embedded Manifest file", ex);
            }
        }

        public static string ManifestFileName
        {
            get
            {
                // Only the machine-level variable is read: TAINSTALLER_ENV=Stage gives
                // "TAInstaller.Resources.manifest-stage.json", while unset or empty gives
                // "TAInstaller.Resources.manifest.json".
                string environmentNameOnMachine = Environment.GetEnvironmentVariable("TAINSTALLER_ENV", EnvironmentVariableTarget.Machine);
                if (!string.IsNullOrEmpty(environmentNameOnMachine))
                {
                    Log.Info($"Using manifest file from [{environmentNameOnMachine}] environment");
                    environmentNameOnMachine = $"-{environmentNameOnMachine.ToLower()}";
                }
                else
                {
                    Log.Info($"Using manifest file from [PRODUCTION] environment");
                }

                string environmentFile = string.Format("TAInstaller.Resources.manifest{0}.json", environmentNameOnMachine);
                Log.Info($"Manifest file name to be used: {environmentFile}");
                return environmentFile;
            }
        }

        /// <summary>
        /// Unlike the catalog loader this logs nothing; signature and JSON failures go straight to
        /// the caller.
        /// </summary>
        private static Manifest GetManifestFromJsonContent(string jsonManifest)
        {
            var sigCheck = new SignatureHelper("", Constants.INSTALLER_PUBLIC_KEY);
            bool isValid = sigCheck.CheckSignedString(jsonManifest);
            if (!isValid)
                throw new Exception("Manifest signed error.");

            return Newtonsoft.Json.JsonConvert.DeserializeObject<Manifest>(sigCheck.RemoveSignature(jsonManifest));
        }

        public static Manifest GetManifestFromFile(string FileLocation)
        {
            using (StreamReader file = File.OpenText(FileLocation))
            {
                return GetManifestFromJsonContent(file.ReadToEnd());
            }
        }

        /// <summary>
        /// Writes only the Catalog as indented, unsigned JSON, overwriting any existing file;
        /// JsonIgnore properties such as LocalSourceLocation are left out.
        /// </summary>
        public void SaveCatalog(string jsonFile)
        {
            using (StreamWriter file = File.CreateText(jsonFile))
            {
                JsonSerializer serializer = new JsonSerializer();
                serializer.Formatting = Formatting.Indented;
                serializer.Serialize(file, this.Catalog);
            }
        }

        /// <summary>
        /// True only if every file's LocalSourceFullName exists, stopping at the first missing one;
        /// an empty file list gives false. Catalog.ChangePaths must have run first, since
        /// LocalSourceFullName throws on a null LocalSourceLocation.
        /// </summary>
        public bool CheckLocalCatalogFiles()
        {
            bool fileExists = false;

            foreach (var item in this.Catalog.Files)
            {
                fileExists = File.Exists(item.LocalSourceFullName);
                if (!fileExists) break;
            }

            return fileExists;
        }

        /// <summary>
        /// InstallProgramDataFolder, InstallLocation and LocalCatalogApplicationPath must be
        /// non-null or this throws; [UserTempPath] becomes the current user's temp path.
        /// </summary>
        public void ChangePaths()
        {
            this.InstallProgramDataFolder = this.InstallProgramDataFolder.Replace("[CommonApplicationData]", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            this.InstallLocation = this.InstallLocation.Replace("[ProgramFiles64Folder]", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            this.LocalCatalogApplicationPath = this.LocalCatalogApplicationPath.Replace("[UserTempPath]", Path.GetTempPath());
            this.LocalCatalogApplicationPath = this.LocalCatalogApplicationPath.Replace("[CommonApplicationData]", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        }

        public string GetFullNameApplicationExe()
        {
            return Path.Combine(this.InstallLocation, this.ApplicationExe);
        }

        /// <summary>
        /// Determines if TAI should perform updation using v2 or not which uses a different URL to donwload
        /// </summary>
        /// <returns></returns>
        private bool ShouldUpdateUsingV2()
        {
            // Gives true only when TAIConfig exists, DotNetVersionSupport.self.enabled is true and
            // LatestVersion is at least the supported framework; a missing flag or any exception
            // gives false.
            var taiConfig = TAIConfig.GetInstance();

            if (taiConfig == null)
            {
                return false;
            }

            try
            {
                bool isDotNetVersionSupportEnabled = taiConfig.ReadBool("DotNetVersionSupport.self.enabled") ?? false;
                if (!isDotNetVersionSupportEnabled)
                {
                    return false;
                }

                var dotNetSupportAppHelper = new DotNetSupportAppHelper(taiConfig);
                return DotNetUtils.LatestVersion >= dotNetSupportAppHelper.SupportedDotNetFramework();
            }
            catch
            {
                // To make sure current version continues to work fine
                return false;
            }
        }

        /// <summary>
        /// Creates a URL with the version folder inserted before the file name (e.g. .../v2/TAInstaller.exe)
        /// which is used to get the specific version of TAI based on .net version installed
        /// </summary>
        /// <param name="url"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        private string CreateVersionUrl(string url, string version)
        {
            // The url must contain '/'; with none, LastIndexOf gives -1 and Substring throws.
            var splitter = url.LastIndexOf("/");
            return url.Substring(0, splitter) + "/" + version + url.Substring(splitter); ;
        }
    }
}
