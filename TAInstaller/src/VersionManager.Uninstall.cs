/*
 * Removes the installed client application. It handles three paths: a non-MSI install found
 * through its registry record, an MSI install found through its upgrade code, and relocation of an
 * old install folder. A full uninstall follows a fixed order. It stops the client and GPU info
 * processes, asks the client to uninstall itself, and removes the Windows service. It then deletes
 * the ProgramData and install folders, clears registry entries, uninstalls CASL, and starts a cmd
 * process that deletes the installer. The steps share Manifest, lstArguments and the
 * InstallUninstallDependencies flag. Errors recorded through InitFailureExceptionObject are
 * rethrown and stop the run, while InitWarningExceptionObject errors let it continue.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using TAInstaller.Enums;
using TAInstaller.Model;
using TAInstaller.Util;

namespace TAInstaller
{
    public partial class VersionManager
    {
        #region Public Methods
        /// <summary>
        /// Moves the old install aside instead of deleting it. After the pre-steps it stops a
        /// running client, stops the GPU info helper and removes the service. It then moves the
        /// install folder's files to the path from GetOldTACProgramfiles. Any exception that
        /// reaches the outer catch is recorded as UninstallFailure and rethrown.
        /// </summary>
        public void UninstallOldTAC()
        {
            try
            {
                // Runs before the registry lookup, the same as in Uninstall and ListDeployers.
                ExecutePreSteps();
                TAApplication applicationInstalled = TAApplication.GetApplicationInstalled(Manifest.ApplicationCode);

                if (IsRunningTaclient())
                {
                    try
                    {
                        Log.Info("TAClient is running. Forcing to kill TAClient.");
                        KillTaClient();
                        Log.Info("TAClient process has finished successfuly.");
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Error trying to kill TAClient running process: " + ex.Message);
                        // Rethrowing sends control to the outer catch, so the service and the
                        // folder are left untouched when the client could not be stopped.
                        throw;
                    }
                }

                // Never throws, because its own errors are only logged.
                KillGpuClientInfo();
                RemoveService();
                // BackupProgramFilesFolder records its failures as warnings and does not rethrow,
                // so this last step cannot fail the method.
                BackupProgramFilesFolder(Manifest.InstallLocation, GetOldTACProgramfiles());
            }
            catch (Exception ex)
            {
                Log.Error("Uninstall problem. {0}", ex.Message);
                InitFailureExceptionObject(ex, ErrorCodes.UninstallFailure);
                throw;
            }
        }
        /// <summary>
        /// Best-effort stop of every running process with the GPU info helper's name. A failed kill
        /// is logged at Info level and the loop moves to the next process. An error while listing
        /// processes is also only logged.
        /// </summary>
        private void KillGpuClientInfo()
        {
            try
            {
                string procName = "TouchpointGpuInfo";

                // ProcessName has no ".exe" suffix, so it is compared directly with the bare name
                // after both sides are lowered. The ?. operator turns a null name into null, which
                // never equals the literal.
                var procs = Process.GetProcesses()?.Where(item => item.ProcessName?.ToLower() == procName.ToLower());
                // Where is lazy, so Count() and the foreach below each filter the process list
                // again.
                if (procs != null && procs.Count() > 0)
                {
                    foreach (var item in procs)
                    {
                        try
                        {
                            item.Kill();
                        }
                        catch (Exception ex)
                        {
                            Log.Info("Error trying to kill GPU-Info running process: " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Info("Error trying to kill GPU-Info running process: " + e.Message);
            }
        }
        /// <summary>
        /// Deletes the installer executable if it is still in the client's fixed folder under
        /// Program Files, which is resolved for the current process bitness. Only the file is
        /// removed, not the folder. Any exception is swallowed and logged as an error.
        /// </summary>
        public void CleanTAIOnOldTACPathUninstall()
        {
            try
            {

                // Despite the variable name, this is the full path of the installer executable,
                // not a directory.
                var tacOldInstalledDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "IXVEVO", "IXVEVO Touchpoint Analytics Client", "TAInstaller.exe");
                var oldTAIFile = new FileInfo(tacOldInstalledDirectory);

                if (oldTAIFile.Exists)
                {
                    oldTAIFile.Delete();
                }
            }
            catch
            {
                Log.Error("Unable to delete tainstaller.exe file. ");
            }
        }

        /// <summary>
        /// Full removal. deployerName is the deployer asking for the uninstall, or
        /// "--ignore-deployers". With infUninstall set, the method skips deployer bookkeeping, the
        /// client's own --uninstall command, ProgramData deletion and the final CASL uninstall, and
        /// backs up the entropy registry values instead. Example: with registry deployers "A,B" and
        /// deployerName "A", only A is removed from the list and the application stays installed.
        /// </summary>
        public void Uninstall(string deployerName, string arguments = "", bool infUninstall = false)
        {
            try
            {
                ExecutePreSteps();
                // The service's installer type picks the branch. Only NonMsi reads the registry
                // record; Msi or Inf leave applicationInstalled null, which sends control to the
                // MSI branch below.
                InstallerType serviceInstallerType = ServiceFactoryImpl.GetServiceInstallerType(MFDSource.TAService);

                Log.Info($"While uninstalling, '{MFDSource.TAService}' installed as {serviceInstallerType}");
                TAApplication applicationInstalled = serviceInstallerType == InstallerType.NonMsi
                    ? TAApplication.GetApplicationInstalled(Manifest.ApplicationCode)
                    : null;

                if (applicationInstalled == null)
                {
                    // CheckForMSIUninstall returns true only when ExecuteMSIUninstall succeeded. A
                    // deployer-only removal, a missing product code or a caught exception returns
                    // false, and the method then logs "Application not installed".
                    if (CheckForMSIUninstall(deployerName, infUninstall))
                    {
                        CleanTAIOnOldTACPathUninstall();
                        // After a successful MSI removal, CASL is uninstalled a second time only
                        // when the command line holds all three tokens checked by the argument
                        // test below.
                        if (IsPelroraUninstalling())
                        {
                            UninstallCASL();
                        }
                        return;
                    }
                    Log.Error("Application not installed");
                    return;

                }
                // Reaching this line means a registry record was found; from here on
                // applicationInstalled is never null.
                Log.Error($"Non TAC version found. Not uninstalling MSI. ApplicationCode: {applicationInstalled.ApplicationCode} Version:{applicationInstalled.Version}");

                // Deployer bookkeeping is skipped for "--ignore-deployers" and for INF uninstalls.
                // Otherwise an empty deployerName cancels the whole uninstall without changing
                // anything.
                if (deployerName != "--ignore-deployers" && !infUninstall)
                {
                    // Split does not trim, so deployer names are matched exactly as they are
                    // stored, including any spaces.
                    List<string> deployers = applicationInstalled.Deployers.Split(',').ToList();
                    if (string.IsNullOrEmpty(deployerName))
                    {
                        Log.Error("Missing deployer name argument or --ignore-deployers. Uninstall was cancelled");
                        return;
                    }
                    // The partial path needs the deployer to be listed and at least one other
                    // deployer to remain. If deployerName is the only deployer, or is not listed
                    // at all, execution falls through to the full removal.
                    if (deployers.Contains(deployerName) && deployers.Count > 1)
                    {
                        Log.Info("There are more than one deployer. The uninstall will only remove the deployer {0}.", deployerName);
                        Log.Info("Removing deployer {0}.", deployerName);
                        applicationInstalled.RemoveDeployer(deployerName);
                        applicationInstalled.UpdateDeployerInWindowsRegistry();
                        Log.Info("Deployer {0} removed with success.", deployerName);
                        // When the deployer check on the remaining list passes, the dependency
                        // flag is set and CASL is uninstalled. A CASL failure is swallowed so the
                        // deployer removal still counts as done.
                        if (HasUniqueDeployerHPSA(applicationInstalled))
                        {
                            InstallUninstallDependencies = true; // to enable caslinstaller uninstall
                            try
                            {
                                UninstallCASL();
                            }
                            catch
                            {
                            }
                        }
                        Log.Info("Exiting uninstall");
                        return;
                    }
                }
                else
                {
                    Log.Info("Ignoring deployers. Removing application.");
                }
                // Same stop sequence as UninstallOldTAC. A failure here aborts before any file or
                // registry change.
                if (IsRunningTaclient())
                {
                    try
                    {
                        Log.Info("TAClient is running. Forcing to kill TAClient.");
                        KillTaClient();
                        Log.Info("TAClient process has finished successfuly.");
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Error trying to kill TAClient running process: " + ex.Message);
                        throw;
                    }
                }
                KillGpuClientInfo();
                try
                {
                    // Clears InstallUninstallDependencies when the deployer check passes. If the
                    // check throws, the error is only logged and the flag keeps its current value.
                    if (HasUniqueDeployerHPSA(applicationInstalled)) InstallUninstallDependencies = false;
                }
                catch (Exception ex)
                {
                    Log.Error("Problem checking if HPSA is unique deployer during Uninstall process. " + ex.Message);
                }

                // RemoveTADependencies reads applicationInstalled.Version, which relies on the
                // null case having returned above.
                RemoveTADependencies(applicationInstalled, infUninstall, arguments, Manifest.GetFullNameApplicationExe());
                RemoveService();
                if (!infUninstall)
                    RemoveProgramDataFolder();
                // Runs after RemoveService, so the service is already stopped and uninstalled when
                // its folder is deleted.
                RemoveProgramFilesFolder(Manifest.InstallLocation); // removes the current install folder

                CleanTAIOnOldTACPathUninstall();

                string fullNameServiceExe = Path.Combine(Manifest.InstallLocation, Constants.SERVICE_FILE_NAME);

                // Post-check: if the client or service executable survived the delete attempts,
                // this throws. That skips all registry cleanup and installer self-deletion, and
                // the outer catch reports it as UninstallFailure.
                if (File.Exists(Manifest.GetFullNameApplicationExe()) || File.Exists(fullNameServiceExe))
                {
                    throw new Exception("Application exe file or service exe still in install folder!!!");
                }

                // INF uninstalls keep the entropy values by copying them to the policies key;
                // other uninstalls call RemoveSoftwarePoliciesReg instead.
                if (infUninstall)
                {
                    BackupRegistryEntropy();
                }
                else if (!infUninstall)
                {
                    RemoveSoftwarePoliciesReg();
                }
                RemoveSoftwareBackupReg();
                RemoveRegistryEntries(applicationInstalled);
                RemoveAutoUpdateBefEnrollRegEntry();
                DeleteInstallerTemporaryFiles();
                // Any CASL failure is swallowed so that installer self-deletion still runs.
                try
                {
                    if (!infUninstall)
                        UninstallCASL();
                }
                catch { }
                // Final step: it starts a detached cmd that deletes the installer files after a
                // delay.
                DeleteInstallerAndExit();
            }
            catch (Exception ex)
            {
                Log.Error("Uninstall problem. {0}", ex.Message);
                InitFailureExceptionObject(ex, ErrorCodes.UninstallFailure);
                throw;
            }
        }

        /// <summary>
        /// Returns true only when lstArguments contains each of the three tokens, in any order.
        /// </summary>
        private bool IsPelroraUninstalling()
        {
            bool _iPelroraUninstalling = false;
            if (lstArguments.Contains("--uninstall") && lstArguments.Contains("--deployer") && lstArguments.Contains("TPM"))
            {
                _iPelroraUninstalling = true;
            }
            return _iPelroraUninstalling;
        }

        /// <summary>
        /// Looks up the MSI product code from the upgrade code Manifest.ApplicationCode and reads
        /// the MSI application record. It applies the same deployer rules as Uninstall, but saves a
        /// deployer-only change through UpdateDeployerInWindowsRegistry32. It returns true only
        /// when ExecuteMSIUninstall reports success. Exceptions are logged and give false.
        /// </summary>
        private bool CheckForMSIUninstall(string deployerName, bool infUninstall = false)
        {
            bool _isMSIUninstalled = false;

            try
            {
                Log.Info("Start Uninstalling TAC MSI");

                string productCode = GetProductcodefromUpgradecode(Manifest.ApplicationCode);

                // No product code means nothing is removed, but the INF block below still runs.
                if (String.IsNullOrEmpty(productCode))
                {
                    Log.Error("TAC MSI not installed");
                }
                else
                {
                    TAApplication msiapplicationInstalled = TAApplication.GetMSIApplicationInstalled(productCode);

                    if (msiapplicationInstalled != null)
                    {
                        // A sole or unlisted deployer reaches the same full MSI uninstall as the
                        // ignore branch.
                        if (deployerName != "--ignore-deployers" && !infUninstall)
                        {
                            List<string> deployers = msiapplicationInstalled.Deployers.Split(',').ToList();
                            if (string.IsNullOrEmpty(deployerName))
                            {
                                Log.Error("Missing deployer name argument or --ignore-deployers. Uninstall was cancelled");
                                // infUninstall is false on this path, so skipping the INF block
                                // below by returning early changes nothing.
                                return _isMSIUninstalled;
                            }
                            if (deployers.Contains(deployerName) && deployers.Count > 1)
                            {
                                Log.Info("There are more than one deployer. The uninstall will only remove the deployer {0}.", deployerName);
                                Log.Info("Removing deployer {0}.", deployerName);
                                msiapplicationInstalled.RemoveDeployer(deployerName);
                                msiapplicationInstalled.UpdateDeployerInWindowsRegistry32();
                                Log.Info("Deployer {0} removed with success.", deployerName);
                                Log.Info("Exiting uninstall");
                                return _isMSIUninstalled;
                            }
                            else
                            {
                                Log.Info("Executing tac msi uninstall1");
                                _isMSIUninstalled = ExecuteMSIUninstall(productCode, deployerName, msiapplicationInstalled, true);

                            }
                        }
                        else
                        {
                            Log.Info("Executing tac msi uninstall1");
                            _isMSIUninstalled = ExecuteMSIUninstall(productCode, deployerName, msiapplicationInstalled, true);
                        }

                    }

                }

                // Runs whether or not the MSI was found or removed. It backs up the entropy
                // values, calls RestoreInfServiceIfRequired with false and updates the deployer
                // install state.
                if (infUninstall)
                {
                    BackupRegistryEntropy();
                    InfUtils.RestoreInfServiceIfRequired(false);
                    UpdateDeployerForInstallState();

                }

            }
            catch (Exception ex)
            {
                Log.Error("Exception while uninstalling TAC MSI {0}", ex.Message);
            }
            return _isMSIUninstalled;
        }

        /// <summary>
        /// Stops the GPU info helper and, when remove_casl is true, uninstalls CASL. It then calls
        /// UninstallMSI until it returns the success exit code, and returns true on the first
        /// success. An exception from UninstallMSI ends the retries at once and gives false.
        /// </summary>
        private bool ExecuteMSIUninstall(string prod_code, string deployerName, TAApplication msiapplicationInstalled, bool remove_casl = true)
        {
            bool _isAppUninstalled = false;
            Log.Info($"TAC MSI Prod code is " + prod_code);
            try
            {

                KillGpuClientInfo();
                if (remove_casl) UninstallCASL();
                // The loop tries again while attemptsLeft is still 0 or more after the decrement.
                // Starting from 5, that allows up to 6 calls to UninstallMSI before giving up.
                int attemptsLeft = 5;
                try
                {
                    do
                    {
                        // Any exit code other than ExitCodes.Success, converted to int, counts as
                        // a failed attempt.
                        if (UninstallMSI(prod_code) == Convert.ToInt32(ExitCodes.Success))
                        {
                            _isAppUninstalled = true;
                            Log.Info("Uninstalled TAC MSI successfully");
                            break;
                        }
                        attemptsLeft--;
                    } while (0 <= attemptsLeft);
                }
                catch (Exception ex)
                {
                    Log.Info("Error in installing TAC through MSI: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception while TAC MSO {0}", ex.Message);
            }
            return _isAppUninstalled;
        }

        /// <summary>
        /// A null application only logs and returns. A false result from RemoveFromWindowsRegistry
        /// is only logged. An exception is recorded as RemovingFromWindowsRegistry and rethrown,
        /// which reaches Uninstall's outer catch, where UninstallFailure is recorded as well.
        /// </summary>
        private void RemoveRegistryEntries(TAApplication applicationInstalled)
        {
            if (applicationInstalled == null)
            {
                Log.Info("RemoveRegistryEntries::Application not present for removal");
                return;
            }
            try
            {
                if (applicationInstalled.RemoveFromWindowsRegistry())
                {
                    Log.Info("Application removed from Windows registry.");
                }
                else
                {
                    Log.Info("Error removing from Windows Registry");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error removing from Windows Registry. {0}", ex.Message);
                InitFailureExceptionObject(ex, ErrorCodes.RemovingFromWindowsRegistry);
                throw ex;
            }
        }
        /// <summary>
        /// Opens tpmAutoUpdatePATH under HKEY_LOCAL_MACHINE for writing and deletes the
        /// UpdateBefEnrollSuccess value. Passing false to DeleteValue means a missing value does
        /// not throw. A missing key is only logged, and any other error is logged without recording
        /// a warning.
        /// </summary>
        public void RemoveAutoUpdateBefEnrollRegEntry()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(tpmAutoUpdatePATH, true))
                {
                    // The path in this message is fixed text and does not read tpmAutoUpdatePATH.
                    Log.Info($"Trying to delete UpdateBefEnrollSuccess from reg path 'SOFTWARE\\Policies\\MellaDor\\IXVEVO Touchpoint Manager'");
                    if (key != null)
                    {
                        key.DeleteValue("UpdateBefEnrollSuccess", false);
                    }
                    else
                    {
                        Log.Info($"No Reg path found 'SOFTWARE\\Policies\\MellaDor\\IXVEVO Touchpoint Manager'");
                    }

                }
            }
            catch (Exception ex)
            {
                Log.Error("Error while removing UpdateBefEnrollSuccess. {0}", ex.Message);

            }
        }

        /// <summary>
        /// Asks the installed client to uninstall its own parts by running it with "--uninstall"
        /// plus the caller's arguments. This happens only when the executable exists and the run is
        /// not an INF uninstall. A signature failure, a wrong file name or a start failure is
        /// recorded as a warning, and the uninstall continues.
        /// </summary>
        private void RemoveTADependencies(TAApplication applicationInstalled, bool infUninstall, string arguments, string tac_path)
        {
            Log.Info("Removing version {0}.", applicationInstalled.Version);
            string appExePath = Manifest.GetFullNameApplicationExe();
            try
            {
                if (File.Exists(appExePath) && !infUninstall)
                {
                    Log.Info("Starting uninstall service.");

                    // CheckTAClientSignature throws on a bad signature, which lands in this
                    // method's catch as a warning, so the client is never started.
                    CheckTAClientSignature(tac_path); //will throw if fails
                    ProcessStartInfo startInfo = new ProcessStartInfo();

                    // Only a file named after the client executable is started, compared without
                    // regard to case.
                    if(Path.GetFileName(appExePath).ToLower() != "TouchpointAnalyticsClient.exe".ToLower())
                    {
                        throw new Exception($"Unknown executable mentioned, will not invoke {appExePath}");
                    }

                    startInfo.FileName = appExePath;
                    startInfo.Arguments = "--uninstall " + arguments;
                    Log.Info("Running application uninstall command: {0}", startInfo.FileName + " " + startInfo.Arguments);
                    // WaitForExit with a timeout returns false if the client is still running. The
                    // result is ignored, and after the extra sleep removal continues either way.
                    Process.Start(startInfo).WaitForExit(Constants.PROCESSWAIT_MILLISECONDS); // wait a little to finish up the uninstall
                    Thread.Sleep(Constants.PROCESSWAIT_SHORT_MILLISECONDS);
                    Log.Info("Application uninstall command complete.");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error executing --uninstall {0}", arguments);
                InitWarningExceptionObject(ex, ErrorCodes.ApplicationUninstallCommandFailure);
            }
        }

        /// <summary>
        /// Moves every file under source to the same relative path under destination, overwriting
        /// existing files, and then deletes the source tree recursively. Example: source "C:\A\"
        /// and destination "D:\B" are trimmed to "C:\A" and "D:\B", so "C:\A\x\f.dll" moves to
        /// "D:\B\x\f.dll". Folders are created only from file locations, so empty folders are not
        /// recreated.
        /// </summary>
        private void BackupProgramFilesFolder(string source, string destination)
        {
            try
            {
                if (Directory.Exists(source))
                {

                    // Trimming trailing backslashes and spaces lets the Replace below match
                    // directory names returned by EnumerateFiles, which carry no trailing
                    // separator.
                    string sourcePath = source.TrimEnd('\\', ' ');
                    string destinationPath = destination.TrimEnd('\\', ' ');

                    var files = Directory.EnumerateFiles(sourcePath, "*", SearchOption.AllDirectories)
                                         .GroupBy(s => Path.GetDirectoryName(s));
                    foreach (var folder in files)
                    {
                        // Replace swaps every occurrence of sourcePath in the folder path, not
                        // only the leading one.
                        var targetFolder = folder.Key.Replace(sourcePath, destinationPath);
                        Directory.CreateDirectory(targetFolder);
                        foreach (var file in folder)
                        {
                            var targetFile = Path.Combine(targetFolder, Path.GetFileName(file));
                            if (File.Exists(targetFile)) File.Delete(targetFile);
                            try
                            {
                                // A failed move is ignored, and that file is left in place until
                                // the recursive delete below.
                                File.Move(file, targetFile);
                            }
                            catch { }
                        }
                    }
                    Log.Info("Delete Directory" + source);
                    Directory.Delete(source, true);
                }

            }
            catch (Exception ex)
            {
                Log.Error("Error copying ProgramFiles from. {0} to {1}", source, destination);
                InitWarningExceptionObject(ex, ErrorCodes.DeleteProgramFilesinInstallLocationError);
            }
        }

        /// <summary>
        /// Makes up to five delete attempts with no pause between them and stops at the first
        /// success. If every attempt fails, only Info logs are written and no warning is recorded.
        /// Uninstall's executable check afterwards catches the leftover files.
        /// </summary>
        private void RemoveProgramFilesFolder(string dirInstallLocation)
        {
            try
            {
                if (Directory.Exists(dirInstallLocation))
                {
                    for (int i = 0; i < 5; i++) // try removing 5 times
                    {
                        try
                        {
                            Log.Info("Directory Delete" + dirInstallLocation);
                            Directory.Delete(dirInstallLocation, true);
                            Log.Info("Application Files deleted.");
                            break;

                        }
                        catch (Exception ex)
                        {
                            Log.Info("Problem trying to remove ProgramFiles in InstallLocation. {0}", ex.Message);
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                Log.Error("Error deleting ProgramFiles in InstallLocation. {0}", ex.Message);
                InitWarningExceptionObject(ex, ErrorCodes.DeleteProgramFilesinInstallLocationError);
            }
        }

        /// <summary>
        /// Deletes the ProgramData folder recursively. A failure is recorded as
        /// DeleteProgramDataFolderError and does not stop the uninstall.
        /// </summary>
        private void RemoveProgramDataFolder()
        {
            try
            {
                string dirInstallProgramDataLocation = Manifest.InstallProgramDataFolder;

                if (Directory.Exists(dirInstallProgramDataLocation))
                {
                    Log.Info("Directory Delete " + dirInstallProgramDataLocation);
                    Directory.Delete(dirInstallProgramDataLocation, true);
                    Log.Info("ProgramData Application deleted.");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error deleting ProgramDataFolder. {0}", ex.Message);
                InitWarningExceptionObject(ex, ErrorCodes.DeleteProgramDataFolderError);
            }
        }

        /// <summary>
        /// Acts only on running processes named like the service executable. Nothing happens if the
        /// service process is not running. A copy whose path contains "Program Files"
        /// (case-sensitive) has its service stopped and then force-uninstalled, while a copy under
        /// DriverStore is left alone.
        /// </summary>
        private void RemoveService()
        {
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Constants.SERVICE_FILE_NAME)))
            {
                // Reading MainModule sits outside the try, so an exception here leaves this method
                // and reaches the caller's catch.
                string fileName = process.MainModule.FileName;
                Log.Info("Found Service with path: " + fileName);
                // Remove the service only if it is in ProgramFiles.
                if (fileName.Contains("Program Files"))
                {
                    try
                    {
                        var sc = ServiceController.GetServices().FirstOrDefault(_o => _o.ServiceName == "HPTouchpointAnalyticsService");
                        if (sc != null)
                        {
                            sc.Stop();
                            // WaitForStatus throws after 30 seconds if the service has not
                            // stopped. That is caught below as RemoveServiceFailure, and the force
                            // uninstall is skipped.
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        }
                        Log.Info("Service is in ProgramFiles. Uninstalling....");
                        ForceUninstallService("HPTouchpointAnalyticsService", Constants.TAINSTALLER_LOGFOLDER_TEMP);
                        Log.Info("Service uninstalled with success");
                    }
                    catch (Exception ex)
                    {
                        Log.Info("Error trying to remove service. {0}", ex.Message);
                        InitWarningExceptionObject(ex, ErrorCodes.RemoveServiceFailure);
                    }

                }
                else if (fileName.Contains("DriverStore"))
                {
                    Log.Info("Service is in DriverStore. Leaving in place.");
                }
            }
        }

        /// <summary>
        /// Copies OriginContent and TargetContent from the old uninstall subkey into the analytics
        /// policies key. This happens only when the policies key has neither value, so existing
        /// values are never overwritten. If the old key lacks a value, GetValue returns null and
        /// ToString throws, which is recorded as EntropyRegistryBackupFailure.
        /// </summary>
        private void BackupRegistryEntropy()
        {
            try
            {
                var newEntropyRegkey = RegistryUtils.HPAnalyticsPoliciesKey;

                if (newEntropyRegkey == null)
                {
                    // Path.Combine with one argument returns it unchanged, so this logs the fixed
                    // key path.
                    Log.Info("No reg found at '" + Path.Combine("SOFTWARE\\Policies\\IXVEVO\\IXVEVO Analytics") + "'");
                    return;
                }

                var hasOriginContentValue = newEntropyRegkey.GetValue("OriginContent") != null;
                var hasTargetContentValue = newEntropyRegkey.GetValue("TargetContent") != null;

                if (!hasOriginContentValue && !hasTargetContentValue)
                {
                    var oldUninstallRegkey = RegistryUtils.UninstallRegistryKey?.OpenSubKey("{E5FB98E0-0784-44F0-8CEC-95CD4690C43F}", true);

                    if (oldUninstallRegkey == null)
                    {
                        Log.Info("No reg found at '" + Path.Combine("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall", "{E5FB98E0-0784-44F0-8CEC-95CD4690C43F}") + "'");
                        return;
                    }

                    var oldOriginContentValue = oldUninstallRegkey.GetValue("OriginContent").ToString();
                    var oldTargetContentValue = oldUninstallRegkey.GetValue("TargetContent").ToString();

                    newEntropyRegkey.SetValue("OriginContent", oldOriginContentValue);
                    newEntropyRegkey.SetValue("TargetContent", oldTargetContentValue);
                    Log.Info($"Registry successfully backup up to new location: '{newEntropyRegkey}'");
                }
                else
                {
                    Log.Info($"New entropy regkeys already have values, not adjusting.");
                }

            }
            catch (Exception ex)
            {
                Log.Error("Problem encountered during Entropy Registry backup: " + ex.Message);
                InitWarningExceptionObject(ex, ErrorCodes.EntropyRegistryBackupFailure);
            }
        }

        /// <summary>
        /// Deletes the local catalog folder recursively. A failure is recorded as a warning and
        /// does not stop the uninstall.
        /// </summary>
        public void DeleteInstallerTemporaryFiles()
        {
            Log.Info("Deleting temporary files.");
            try
            {
                if (Directory.Exists(Manifest.LocalCatalogApplicationPath))
                {
                    Log.Info("Directory Delete " + Manifest.LocalCatalogApplicationPath);
                    Directory.Delete(Manifest.LocalCatalogApplicationPath, true);
                    Log.Info("Temporary files deleted.");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Problem deleting temporary files. {0}", ex.Message);
                InitWarningExceptionObject(ex, ErrorCodes.DeletingTemporaryfilesFailure);
            }
        }

        /// <summary>
        /// Starts a hidden cmd that runs "timeout /T 5" and then deletes the installer executable,
        /// the config file and the whole installing folder. The &amp; separators run each command
        /// even if the one before it failed. Nothing is started when the installer executable is
        /// absent. A start failure is recorded as DeletingTAInstallerError and rethrown.
        /// </summary>
        private void DeleteInstallerAndExit()
        {
            try
            {
                string tai_config_file = Path.Combine(GetTACInstallingLocation(), Constants.FILE_TO_DELETE1);
                string tai_exe = Path.Combine(GetTACInstallingLocation(), Constants.TAInstallerExeName);
                if (File.Exists(tai_exe))
                {
                    Process.Start(new ProcessStartInfo()
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        FileName = Constants.CMD_EXE,
                        Arguments = string.Format(" /C timeout /T 5 & del \"{0}\" & del \"{1}\" & rmdir /S /Q \"{2}\"", tai_exe, tai_config_file, GetTACInstallingLocation())
                    });
                    Log.Info("Exiting");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error deleting tainstaller.");
                InitFailureExceptionObject(ex, ErrorCodes.DeletingTAInstallerError);
                throw;
            }
        }

        /// <summary>
        /// Matches ProcessName exactly and case-sensitively against the application executable name
        /// without its extension.
        /// </summary>
        private bool IsRunningTaclient()
        {
            string processName = Path.GetFileNameWithoutExtension(Manifest.ApplicationExe);
            List<Process> listProcess = Process.GetProcesses().ToList();
            return listProcess.Exists(_o => _o.ProcessName == processName);
        }

        /// <summary>
        /// Kills only the first process with the client's name and returns without waiting for it
        /// to exit.
        /// </summary>
        private void KillTaClient()
        {
            Process[] paProc = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Manifest.ApplicationExe));
            if (paProc.Length > 0)
            {
                Process proc = paProc[0];
                proc.Kill();
            }
        }

        /// <summary>
        /// The list includes this process itself, so a count above one means another instance with
        /// the same name is running.
        /// </summary>
        private bool IsRunningInstaller()
        {
            string processName = Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().ProcessName);
            List<Process> listProcess = Process.GetProcesses().ToList();
            return listProcess.Where(_o => _o.ProcessName == processName).Count() > 1;
        }
        #endregion

        #region TAClient commands

        /// <summary>
        /// Matches the fixed service name without regard to case. If listing the services throws,
        /// the method returns true, treating the service as installed.
        /// </summary>
        public bool ISTACServiceInstalled()
        {
            try
            {
                ServiceController SC = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.ToLower() == "HPTouchpointAnalyticsService".ToLower());
                if (SC == null)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Info("Detection of TAC Service failed, returning false, treating it as installed" + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Starts the client with the given arguments and waits up to TACLIENT_PROCESS_WAIT_MIN
        /// milliseconds. For an INF install GetTACFileName returns empty. The signature check skips
        /// empty paths, but the file name check then throws, which is recorded as
        /// RunningApplicationError and rethrown.
        /// </summary>
        public void RunApplication(string arguments)
        {
            Log.Info("Executing application after updating service.");
            try
            { // this will be used to run TAC after first install, service changes or TAC update.
              // get full path to TAClient
                string fileName = GetTACFileName();

                CheckTAClientSignature(fileName, true);

                if(Path.GetFileName(fileName).ToLower() != "TouchpointAnalyticsClient.exe".ToLower())
                {
                    throw new Exception($"Unknown executable mentioned, will not invoke {fileName}");
                }

                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = GetTACFileName();
                startInfo.Arguments = arguments;

                Log.Info("Running application command: {0}", startInfo.FileName + " " + startInfo.Arguments);
                Process.Start(startInfo).WaitForExit(Constants.TACLIENT_PROCESS_WAIT_MIN);
            }
            catch (Exception ex)
            {
                Log.Info("Error running application. {0}", ex.Message);
                InitFailureExceptionObject(ex, ErrorCodes.RunningApplicationError);
                throw;
            }
        }

        /// <summary>
        /// Builds the client path from the service installer type. Msi uses Program Files (x86) on
        /// a 64-bit OS and Program Files otherwise. Any other type except Inf uses the process's
        /// Program Files folder. Inf only writes an event log entry. The method returns an empty
        /// string for Inf or on any error.
        /// </summary>
        private string GetTACFileName()
        {
            string fileName = string.Empty;

            try
            {
                InstallerType serviceInstallerType = ServiceFactoryImpl.GetServiceInstallerType(MFDSource.TAService);
                if (serviceInstallerType == InstallerType.Msi)
                {
                    fileName = Path.Combine(Environment.GetFolderPath(Environment.Is64BitOperatingSystem ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles),
                    "IXVEVO", "IXVEVO Touchpoint Analytics Client", "TouchpointAnalyticsClient.exe");
                }
                else if (serviceInstallerType != InstallerType.Inf)
                {
                    // The bracketed placeholder is replaced by the Program Files path, which a
                    // 32-bit process resolves to the x86 folder.
                    fileName = Path.Combine("[ProgramFiles64Folder]\\IXVEVO\\IXVEVO Touchpoint Analytics Client", "TouchpointAnalyticsClient.exe")
                     .Replace("[ProgramFiles64Folder]", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
                }
                else
                {
                    // Fusion Code starts, TA-installer is present with fusion,, TA-installer will not fire TAClient 
                    EventLogUtils.WriteEntryInEvents("TA-Installer is present with Fusion. Will not invoke core from TA-installer",
                        EventLogEntryType.Information, WindowsEventCodes.SignatureFailure, nameof(GetTACFileName), EventLogEntryType.Information, "HPTADiag");
                }
            }
            catch
            {
                Log.Error("Unable to get file name in fucntion GetTACFileName() of VersionManager.");
            }
            return fileName;
        }



        /// <summary>
        /// Logs the comma-separated deployer string exactly as stored, or "Application not
        /// installed" when there is no registry record.
        /// </summary>
        public void ListDeployers()
        {
            ExecutePreSteps();

            Log.Info("Listing deployers...");
            TAApplication applicationInstalled = TAApplication.GetApplicationInstalled(Manifest.ApplicationCode);
            if (applicationInstalled == null)
            {
                Log.Info("Application not installed");
            }
            else
            {
                Log.Info("Deployers: {0}.", applicationInstalled.Deployers);
            }
        }

        #endregion

        #region Fusion file checks
        /// <summary>
        /// Signature checking is skipped entirely in the DEBUG configuration, and an empty path
        /// passes silently. An existing file must pass SecurityUtils.VerifyFileSignature against
        /// the embedded key string. A missing file writes an event log entry and throws only when
        /// throwAlways is true. Every exception, including the ones thrown here, is recorded as
        /// VerifyingTAClientSignature and rethrown.
        /// </summary>
        public void CheckTAClientSignature(string tac_path, bool throwAlways = true)
        {
            try
            {
                if (Constants.CURRENT_CONFIGURATION != Constants.CONFIGURATION_TYPE.DEBUG)
                {
                    if (!string.IsNullOrEmpty(tac_path))
                    {
                        if (File.Exists(tac_path))
                        {
                            if (!SecurityUtils.VerifyFileSignature(new FileInfo(tac_path), "xy3W3vVdYew3ETxmvFCfiDnfNeu94m5g5NPLAVi6bvaG45Hyc9X/h28RcyFkQzhzsaD14YXaZ1kBbAC+7pKFCw=="))
                            {
                                throw new Exception("TAClient is not signed by IXVEVO");
                            }
                        }
                        else
                        {
                            string error = $"Not found at install location {tac_path}";
                            EventLogUtils.WriteEntryInEvents(error, EventLogEntryType.Information,
                                 WindowsEventCodes.SignatureFailure, nameof(CheckTAClientSignature), EventLogEntryType.Information, "HPTADiag");
                            if (throwAlways)
                                throw new Exception(error);
                         }
                    }
                }
                else
                {
                    Log.Info($"DEBUG MODE - Not verifying TAClient signature");
                }
            }
            catch (Exception ex)
            {
                InitFailureExceptionObject(ex, ErrorCodes.VerifyingTAClientSignature);
                throw;
            }
        }
        #endregion

        #region Helper uninstall
        /// <summary>
        /// Uninstalls the named service through ServiceInstaller.Uninstall, with an InstallContext
        /// that writes its log to logFolder. No rollback state is passed.
        /// </summary>
        private void ForceUninstallService(string serviceName, string logFolder)
        {
            // the MSI may have failed to uninstall the service. We may need to force it to remove again
            ServiceInstaller tacServiceInstaller = new ServiceInstaller();
            InstallContext installContext = new InstallContext(logFolder, null);
            tacServiceInstaller.Context = installContext;
            tacServiceInstaller.ServiceName = serviceName;
            tacServiceInstaller.Uninstall(null);
        }
        #endregion
    }
}
