/*
 * Repairs MSI-installed services by running msiexec with a command template read from config.
 * Checks run first and may skip the attempt, hand off to a temp copy of the running updater, or
 * give up. Every public repair method goes through PerformRepair: ForceRepairIfFileMissing behind
 * a config flag, RepairTMComponents and RepairTAComponents for one fixed service each, and
 * RepairDueToServiceFileCorrupt for services listed under this device's serial number.
 * PerformRepair can end the whole process when it relaunches the updater from temp, so callers may
 * not get control back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using CommonHelperLibrary.Utils;
using Microsoft.Win32;
using Newtonsoft.Json;
using TAInstaller.Enums;
using TAInstaller.Helpers;
using TAInstaller.Model;
using TAInstaller.Util;
using TAInstaller.Util.Recovery;

namespace TAInstaller.Util.Recovery
{
    internal sealed class MsiRecovery : AbsRecoveryMechanism, IDisposable
    {
        /// <summary>
        /// Resolved once in the static constructor to msiexec.exe under the System folder; whether
        /// it exists is checked at repair time.
        /// </summary>
        private static readonly FileInfo _msiFileInfo;

        protected override InstallerType InstallerType { get; } = InstallerType.Msi;

        /// <summary>
        /// Expression-bodied, so the config value is read again on every access.
        /// </summary>
        protected override bool MfdRepairEnable => Convert.ToBoolean(Config.ReadBool("repairCondition.mfdRepair-v3.msi"));

        protected override bool RepairOnFileMissingEnable => Convert.ToBoolean(Config.ReadBool("repairCondition.fileMissingRepair-v2.msi"));

        static MsiRecovery()
        {
            _msiFileInfo = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe"));
        }

        internal MsiRecovery() : base()
        {

        }

        protected override bool PerformRepair(MFDSource service)
        {
            // Stays false on every early return and on exceptions; only an msiexec exit code equal
            // to ExitCodes.Success sets it to true.
            bool isRepairSuccess = false;
            try
            {
                // An open services console is treated as a reason to skip the repair entirely,
                // returning false.
                if (GetServiceConsoleRunning())
                {
                    Log.Info("Skip repair, service mmc is running.");
                    return isRepairSuccess;
                }

                MsiUtils.WaitForMsiExec();
                var productCode = ServiceFactoryImpl.GetProductCode(service);
                // With no product code there is nothing to pass to msiexec. The service's MFD
                // state is still cleared even though the result is false.
                if (string.IsNullOrWhiteSpace(productCode))
                {
                    MFDStateHelper.ClearServiceMFD(service);
                    Log.Info($"No msi product code found for service '{service}'");
                    return isRepairSuccess;
                }

                var updaterPath = Program.UpdaterRunningLocation ?? string.Empty;
                var soucreLocations = TaInstallerSourceLocation();
                // Matches against the lowercased updater path, so configured locations only match
                // if stored in lowercase. A null list makes the nullable result null, which
                // Convert.ToBoolean turns into false.
                bool soucreLocationsContains = Convert.ToBoolean(soucreLocations?.ToList()?.Contains(updaterPath.ToLower()));
                Log.Info($"'{updaterPath}' found in config.json :: {soucreLocationsContains}");
                // When the updater runs from a listed source location, the repair is not done in
                // this process. It copies itself to temp, relaunches from there and exits.
                if (soucreLocationsContains)
                {
                    bool status = CopyTaInstallerToTempFolder(updaterPath, out FileInfo tobeCopyFi);
                    Log.Info($"'{tobeCopyFi?.FullName}' file copied status :: {status}");

                    if (status && tobeCopyFi != null)
                    {
                        string arg = Program.ArgumentPassed ?? string.Empty;
                        // Flags are appended only when absent, so repeated relaunches do not stack
                        // them. Force-repair state is recorded only on the run that first adds
                        // IgnoreTempDelete.
                        if (!arg.Contains("--skip"))
                        {
                            arg += " --skip";
                        }
                        if (!arg.Contains(IgnoreTempDelete))
                        {
                            ForceRepairStateHelper.SetForceRepair(service);
                            arg += $" {IgnoreTempDelete}";
                        }

                        // The 5-second cmd timeout delays starting the copy so this process can
                        // reach Environment.Exit first.
                        string arguments = $"/C timeout /T 5 & \"{tobeCopyFi.FullName}\" {arg}";
                        RunProcess(CmdFileInfo, arguments, TimeSpan.FromMilliseconds(0));

                        string executedMsg = $"{CmdFileInfo} exit code :: '{Environment.ExitCode}', Exit current TAI and try to run from location :: {tobeCopyFi.FullName}, for '{ServiceFactoryImpl.GetServiceContants(service).ServiceName}'";
                        Log.Info(executedMsg);
                        LogInEventViewer(executedMsg, WindowsEventCodes.Msi_RepairFromTemp, ServiceFactoryImpl.GetServiceContants(service));

                        // Ends the whole process; on this branch PerformRepair never returns to
                        // its caller.
                        Environment.Exit((int)ExitCodes.Success);
                    }
                    else
                    {
                        string cantBeExecutedMsg = $"Unable to run tai-updater from path {tobeCopyFi}, copy status :: {status} for '{ServiceFactoryImpl.GetServiceContants(service).ServiceName}'";
                        Log.Info(cantBeExecutedMsg);

                        LogInEventViewer(cantBeExecutedMsg, WindowsEventCodes.Msi_RepairFromTempFailure, ServiceFactoryImpl.GetServiceContants(service));

                        return isRepairSuccess;
                    }
                }


                // Reached only when the updater is not running from a listed source location.
                if (!_msiFileInfo.Exists)
                {
                    Log.Warning(string.Concat("No msi executable found '", _msiFileInfo?.FullName, "'"));
                    return isRepairSuccess;
                }

                string repairCondition = Config.ReadString("repairCondition.msiRepairCommand");
                // Replaces the template token, e.g. "/fa [ProductCode] /qn" becomes "/fa
                // {product-guid} /qn". A missing template stays null and is caught by the check
                // below.
                repairCondition = repairCondition?.Replace("[ProductCode]", productCode);

                if(string.IsNullOrWhiteSpace(repairCondition))
                {
                    Log.Warning("Unable to read repair command from config file.");
                    return isRepairSuccess;
                }

                // A null exit code is logged as 'Not Found' and counts as failure, like any code
                // other than ExitCodes.Success.
                var exitCode = RunProcess(_msiFileInfo, repairCondition, MsiExecTimeout);
                string message = string.Empty;
                if (!exitCode.HasValue)
                {
                    message = $"[{service}] :: exit code 'Not Found'";
                }
                else
                {
                    message = $"[{service}] :: exit code '{exitCode}'";
                }

                if (exitCode.HasValue && (exitCode.Value == Convert.ToInt32(ExitCodes.Success)))
                {
                    isRepairSuccess = true;
                    Log.Info(message);
                    Log.Info($"'{service}' msi repaired successfully.");
                    MFDStateHelper.ClearServiceMFD(service);
                }
                else
                {
                    Log.Warning(message);
                }

            }
            catch (Exception ex)
            {
                // Any exception, including ones from config reads and service lookups above, is
                // logged and yields false.
                Log.Error("Problem repairing: {0}", ex.Message);
            }

            return isRepairSuccess;

        }

        public void Dispose()
        {
            //no need implementation 
        }

        public override bool ForceRepairIfFileMissing(MFDSource service)
        {
            // A disabled repair returns true, so callers see nothing to do rather than a failure.
            if (!RepairOnFileMissingEnable)
            {
                Log.Info("Force repair is disabled in config");
                return true;
            }

            try
            {
                Log.Info($"Execute repair for '{service}'");
                bool isMsiRepairSuccess = PerformRepair(service);

                if (isMsiRepairSuccess)
                {
                    Log.Info($"{service} repaired successfully.");
                }
                else
                {
                    Log.Warning($"Unable to repaired {service}.");
                }

                return isMsiRepairSuccess;
            }
            catch (Exception ex)
            {
                Log.Warning($"Unable to repair '{service}' service.Error :: {ex.Message}");
                return false;
            }
        }

        public bool RepairTMComponents()
        {
            bool repairResult = false;

            // Same as RepairTAComponents but for MFDSource.TMService; the result is exactly what
            // PerformRepair returns.
            if (PerformRepair(MFDSource.TMService))
            {
                repairResult = true;
                Log.Info("RepairTMComponents : A repair attemp was successful");
            }
            else
            {
                Log.Info($" RepairTMComponents : A repair attemp was Failed");
            }
            return repairResult;
        }

        public bool RepairTAComponents()
        {
            bool repairResult = false;

            if (PerformRepair(MFDSource.TAService))
            {
                repairResult = true;
                Log.Info("RepairTAComponents : A repair attemp was successful");
            }
            else
            {
                Log.Info($" RepairTAComponents : A repair attemp was Failed");
            }
            return repairResult;
        }

        public void RepairDueToServiceFileCorrupt()
        {
            try
            {
                // A missing config entry becomes an empty map. Each entry is rebuilt so that
                // SerialNos is always a fresh, non-null set.
                var serviceRepairPaths = Config.ReadObject<Dictionary<MFDSource, RepairOnFileCorruptInfo>>("repairCondition.fileCorruptRepair.msi") ?? new Dictionary<MFDSource, RepairOnFileCorruptInfo>();
                var serviceRepairPaths1 = serviceRepairPaths.ToDictionary(item => item.Key,
                    item => new RepairOnFileCorruptInfo()
                    {
                        Enable = item.Value.Enable,
                        SerialNos = new HashSet<string>(item.Value.SerialNos?.ToList() ?? new List<string>())
                    });


                // Without entries, or below without a readable serial number, nothing can match,
                // so it returns without repairing.
                if (serviceRepairPaths1.Count == 0)
                {
                    return;
                }

                var dSerialNo = GetDeviceSerialNumber();
                if (string.IsNullOrWhiteSpace(dSerialNo))
                {
                    return;
                }

                foreach (var item in serviceRepairPaths1)
                {
                    // Only enabled entries that list this device's serial number exactly
                    // (case-sensitive) are considered. An entry is skipped when both a force
                    // repair is recorded for the service and Program.IgnoreTaiUpdaterTempDelete is
                    // set.
                    if (item.Value.Enable && Convert.ToBoolean(item.Value?.SerialNos?.Any(x => x == dSerialNo)) && (!ForceRepairStateHelper.IsForceRepair(item.Key) || !Program.IgnoreTaiUpdaterTempDelete))
                    {
                        var serviceStatus = GetServiceStatus(item.Key);
                        // A service confirmed to be running is left alone; any other status,
                        // including a failed status query, goes on to repair.
                        if(serviceStatus.Item1 == ServiceControlStatus.Sucess && serviceStatus.Item2 == ServiceControllerStatus.Running)
                        {
                            continue;
                        }

                        bool status = PerformRepair(item.Key);
                        Log.Info($"'{item.Key}' msi repair in case of corrupt file(s) status :: [{status}]");
                    }

                    
                }

            }
            catch (Exception)
            {
                //EmptyCatch
            }
        }

        #region Help

        /// <summary>
        /// Tries sources in order and stops at the first non-blank value: the policy registry
        /// serialNumber (trimmed), WMI Win32_BIOS, WMI Win32_SystemEnclosure, then the SMBIOS
        /// system information table. An exception returns whatever was found so far, which may be
        /// empty.
        /// </summary>
        internal static string GetDeviceSerialNumber()
        {
            string serialNo = string.Empty;
            try
            {
                var serialNoFromReg = RegistryUtils.ReadValue(Registry.LocalMachine, Constants.MellaDorPolicyRegPath64 + "\\IXVEVO Touchpoint Manager", "serialNumber");
                if (!string.IsNullOrWhiteSpace(serialNoFromReg))
                {
                    serialNo = serialNoFromReg.Trim();
                    return serialNo;
                }

                serialNo = WmiUtils.GetSingleWmiValue<string>("root\\cimv2:Win32_BIOS", "SerialNumber");

                if (string.IsNullOrWhiteSpace(serialNo))
                {
                    serialNo = WmiUtils.GetSingleWmiValue<string>("root\\cimv2:Win32_SystemEnclosure", "SerialNumber");
                }

                if (string.IsNullOrWhiteSpace(serialNo))
                {
                    SMBIOSdata objSMBIOSdata = new SMBIOSdata();
                    serialNo = objSMBIOSdata.GetSMBIOSPropertyInfo((int)SMBIOSRawTable.SystemInformation, (int)SystemInformation.SerialNumber);
                }
            }
            catch (Exception)
            {
                //EmptyCatch
            }

            return serialNo;
        }
        #endregion
    }


    /// <summary>
    /// Config entry for one service under repairCondition.fileCorruptRepair.msi, read from the JSON
    /// names enable and serialNos.
    /// </summary>
    public class RepairOnFileCorruptInfo
    {
        [JsonProperty("enable")]
        public bool Enable { get; set; }

        [JsonProperty("serialNos")]
        public HashSet<string> SerialNos { get; set; } = new HashSet<string>();
    }



}
