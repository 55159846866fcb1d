/*
 * Compares the installed ActiveHealth.exe, found under a folder read from the registry, with a
 * replacement file passed to the constructor. IsNeedHpsaIntegration reports whether the host
 * product is registered, the executable exists, and the candidate has a higher file version.
 * UpdateActiveHealth repeats the existence checks and verifies the candidate's signature. It then
 * backs up the current file and copies the candidate over it. Versions are read from the files'
 * version resources on every property access, so nothing is cached between calls.
 */
using System;
using System.IO;
using TAInstaller.Util;
using FileInfo = System.IO.FileInfo;

namespace TAInstaller.Hpsa
{
    public class HpsaActiveHealthIntegration
    {
        public string DummyActiveHealthFullPath { get; set; }

        public static string ActiveHealthFileName => "ActiveHealth.exe";
        /// <summary>
        /// When the registry has no install path, HpsaActiveHealthPath is null and Path.Combine
        /// throws ArgumentNullException.
        /// </summary>
        public static string ActiveHealthExeFullPath => Path.Combine(HpsaActiveHealthPath, ActiveHealthFileName);

        public HpsaActiveHealthIntegration(string dummyActiveHealthFullPath)
        {
            DummyActiveHealthFullPath = dummyActiveHealthFullPath;
        }

        /// <summary>
        /// If the ActiveHealth already installed
        /// </summary>
        public static bool ActiveHealthInstalled => File.Exists(ActiveHealthExeFullPath);

        public static string HpsaActiveHealthPath
        {
            get
            {
                string path = null;
                if (!string.IsNullOrEmpty(HpsaUtils.HpsaPath))
                {
                    // Example: a registry Path of C:\App gives C:\App\Resources\HPActiveHealth.
                    path = Path.Combine(HpsaUtils.HpsaPath, "Resources", "HPActiveHealth");
                }

                return path;
            }
        }

        public static Version ActiveHealthFileVersion => new Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(ActiveHealthExeFullPath).FileVersion);
        public Version DummyActiveHealthFileVersion => new Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(DummyActiveHealthFullPath).FileVersion);

        public bool IsNeedHpsaIntegration()
        {
            if (HasHpsaActiveHealthInstalled)
            {
                // Checked before any version is read, because reading the version needs the file
                // to exist.
                if (!File.Exists(ActiveHealthExeFullPath))
                {
                    Log.Info("Legacy ActiveHealth not found in " + ActiveHealthExeFullPath + ".");
                    return false;
                }

                if (ActiveHealthFileVersion != null && NeedUpdate)
                    return true;
                else
                    Log.Info($"Legacy ActiveHealth is already updated. Version {ActiveHealthFileVersion}.");
            }
            else
            {
                Log.Info("Deployer is not HPSA or HPSA is not installed.");
            }

            return false;
        }

        public static bool HasHpsaActiveHealthInstalled
        {
            get
            {
                if (HpsaUtils.HpsaInstalled && ActiveHealthInstalled)
                    return true;

                return false;
            }
        }

        public bool NeedUpdate => DummyActiveHealthFileVersion > ActiveHealthFileVersion;

        public void UpdateActiveHealth()
        {
            try
            {
                if (!File.Exists(DummyActiveHealthFullPath))
                {
                    throw new Exception("The new ActiveHealth.exe file not found in " + DummyActiveHealthFullPath + ".");
                }

                if (!File.Exists(ActiveHealthExeFullPath))
                {
                    throw new Exception("Current HPSA ActiveHealth.exe file not found in " + ActiveHealthExeFullPath + ".");
                }

                var dummyFile = new FileInfo(DummyActiveHealthFullPath);
                // The signature is checked against an expected value before anything on disk is
                // touched.
                if (!SecurityUtils.VerifyFileSignature(dummyFile, "xy3W3vVdYew3ETxmvFCfiDnfNeu94m5g5NPLAVi6bvaG45Hyc9X/h28RcyFkQzhzsaD14YXaZ1kBbAC+7pKFCw=="))
                {
                    throw new Exception("The new ActiveHealth.exe file is not signed by IXVEVO. File located in " + DummyActiveHealthFullPath + ".");
                }

                if (NeedUpdate)
                {
                    // Example: ...\ActiveHealth.exe becomes ...\ActiveHealth.old; that backup is
                    // overwritten on each update, so only the most recent previous copy is kept.
                    var backupFile = Path.ChangeExtension(ActiveHealthExeFullPath, "old");
                    File.Copy(ActiveHealthExeFullPath, backupFile, true);
                    // The backup is made first, so if this copy fails the earlier file still
                    // exists as .old.
                    File.Copy(DummyActiveHealthFullPath, ActiveHealthExeFullPath, true);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error updating HPSA ActiveHealth: " + ex.Message);
                // The error is logged and rethrown, so the caller still sees the failure.
                throw;
            }
        }
    }
}
