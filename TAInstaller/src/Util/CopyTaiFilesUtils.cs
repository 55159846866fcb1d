/*
 * Finds the newest of four copies of the installer executable by file version and copies it over
 * three of those locations: the tools path, the MSM path and the Program Files folder. The target
 * folders are created first, and a missing file counts as version 0.0. Each copy is attempted on
 * its own, so one failed copy does not stop the others and the result stays true. False is
 * returned only when an earlier step throws, such as reading a version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace TAInstaller.Util
{
    public static class CopyTaiFilesUtils
    {
        public static bool CopyLatestPelroraUpdater()
        {
            bool result = true;
            string TaiPathToUpdate = string.Empty;
            Version technpulseVersion = null;
            Version MSMVersion = null;
            Version programFilesVersion = null;
            Version currentVersionRunning = null;

            // Maps each version to the first path seen with it, in the order tools, MSM, Program
            // Files, running executable; a later copy with an equal version is not added.
            Dictionary<Version, string> versions = new Dictionary<Version, string>();
            try
            {
                string taiPelroraRootLocation = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "IXVEVO", "IXVEVO Touchpoint Analytics Client");
                DirectoryInfo taiPelroraDirInfo = new DirectoryInfo(taiPelroraRootLocation);
                if (!taiPelroraDirInfo.Exists)
                {
                    taiPelroraDirInfo.Create();
                }

                DirectoryInfo taiMSMDirInfo = new DirectoryInfo(Constants.TAIMSMPATH);
                if (!taiMSMDirInfo.Exists)
                {
                    taiMSMDirInfo.Create();
                }

                string taiPelroraLocation = Path.Combine(taiPelroraRootLocation, Constants.TAInstallerExeName);
                
                Log.Info($"Copying installer to Program Files folder.");

                if (File.Exists(Constants.Programfilesx86TaiToolsPath))
                {
                    // A file whose FileVersion is null or not a valid version string makes this
                    // throw. The outer catch turns that into a false result, and no copy is made.
                    technpulseVersion = new Version(FileVersionInfo
                        .GetVersionInfo(Constants.Programfilesx86TaiToolsPath).FileVersion);
                }
                else
                {
                    technpulseVersion = new Version();
                }

                if (File.Exists(Constants.TAInstallerExeMSMPath))
                {
                    MSMVersion = new Version(FileVersionInfo
                        .GetVersionInfo(Constants.TAInstallerExeMSMPath).FileVersion);
                }
                else
                {
                    MSMVersion = new Version();
                }

                if (File.Exists(taiPelroraLocation))
                {

                    programFilesVersion = new Version(FileVersionInfo
                        .GetVersionInfo(taiPelroraLocation).FileVersion);
                }
                else
                {
                    programFilesVersion = new Version();
                }

                if (File.Exists(Constants.TAInstallerExecutingFullName))
                {
                    currentVersionRunning = new Version(FileVersionInfo
                        .GetVersionInfo(Constants.TAInstallerExecutingFullName).FileVersion);
                }
                else
                {
                    currentVersionRunning = new Version();
                }

                versions.Add(technpulseVersion, Constants.Programfilesx86TaiToolsPath);
                if (!versions.ContainsKey(MSMVersion))
                    versions.Add(MSMVersion, Constants.TAInstallerExeMSMPath);
                if (!versions.ContainsKey(programFilesVersion))
                    versions.Add(programFilesVersion, taiPelroraLocation);
                if (!versions.ContainsKey(currentVersionRunning))
                    versions.Add(currentVersionRunning, Constants.TAInstallerExecutingFullName);

                // Takes the pairwise maximum of the four versions. For example, tools 1.2, MSM
                // 1.5, Program Files 1.5 and running 1.3 give l = 1.5, and the dictionary resolves
                // it to the MSM path because MSM was added before Program Files.
                var v1 = technpulseVersion > MSMVersion ? technpulseVersion : MSMVersion;
                var v2 = programFilesVersion > currentVersionRunning ? programFilesVersion : currentVersionRunning;
                var l = v1 > v2 ? v1 : v2;
                
                Log.Info("Compare e with f to get l " + v1.ToString() + v2.ToString() + l.ToString());
                // l is always one of the four versions, and each of those is a key, so this lookup
                // succeeds.
                if (versions.ContainsKey(l))
                {
                    TaiPathToUpdate = versions[l];
                    Log.Info("Latest TAI found at " + TaiPathToUpdate, l.ToString());
                }

                try
                {
                    // Overwriting is allowed; a failure here is only logged, and the remaining
                    // copies still run.
                    File.Copy(TaiPathToUpdate, Constants.Programfilesx86TaiToolsPath, true);
                    Log.Info("copy " + TaiPathToUpdate + Constants.Programfilesx86TaiToolsPath);
                }
                catch (Exception ex)
                {
                    Log.Info("Unable to copy to Tools" + ex.Message);
                }
                try
                {
                    File.Copy(TaiPathToUpdate, Constants.TAInstallerExeMSMPath, true);
                    Log.Info("copy " + TaiPathToUpdate + Constants.TAInstallerExeMSMPath);
                }
                catch (Exception ex)
                {
                    Log.Info("Unable to copy to MSM" + ex.Message);
                }

                try
                {
                    File.Copy(TaiPathToUpdate, taiPelroraLocation, true);
                }
                catch (Exception ex)
                {
                    Log.Info("Unable to copy to old TAc Location" + ex.Message);
                }

                Log.Info($"Copying TAI Completed");
            }
            catch (Exception ex)
            {
                Log.Info("Problem copying installer to Program Files folder. {0}", ex.Message);
                result = false;
            }

            return result;
        }
    }
}
