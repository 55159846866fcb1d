/*
 * Shared helpers for catalog work: decoding an entitlement bit string, building catalog meta
 * names, and stopping and restarting the TA service around catalog processing. StopTAService sets
 * a static flag when it stops the service itself. StartService restarts nothing unless that flag
 * is set or ForceStartService is configured, so the start must follow a successful stop. Attempt
 * counts and waits come from TAIConfig, with defaults in code.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using TAInstaller.Enums;
using TAInstaller.Helpers;
using TAInstaller.Util;

namespace TAInstaller.CatalogManager.Utils
{
    internal class CommonUtil
    {
        /// <summary>
        /// Set only after StopTAService's own attempts bring the service to Stopped, not when it
        /// was found already stopped. Nothing here resets it, so it stays true for the rest of the
        /// process.
        /// </summary>
        internal static bool isServiceStoppedByExtCatalog{get; private set;} = false;

        /// <summary>
        /// Picks items by a bit string read right to left: the i-th character from the end selects
        /// itemList[i]. E.g. "101" with [A,B,C] yields [A,C]. Null or empty gives an empty list,
        /// and "*" returns itemList itself. Characters beyond the shorter length are ignored. A '-'
        /// still occupies a position, so "1-1" with [A,B,C] gives [A,C,"-"]. Exceptions are logged
        /// and whatever was collected is returned.
        /// </summary>
        public static List<string> ResolveBinary(string binaryString, List<string> itemList)
        {
            List<string> Result = new List<string>();

            try
            {
                if (string.IsNullOrEmpty(binaryString)) return Result;

                else if (binaryString == "*") return itemList;

                else
                {
                    var binaryFlag = binaryString?.Reverse().ToArray();

                    for (int i = 0; i < binaryFlag.Length && i < itemList.Count; i++)
                    {
                        if (binaryFlag[i] == '1')
                        {
                            Result.Add(itemList[i]);
                        }
                    }

                    //adding local extension commands
                    if (binaryString.Contains("-")) Result.Add("-");
                }
            }
            catch(Exception e)
            {
                Log.Error("error in converting string to byte. Reason:" + e.Message);
            }

            return Result;
        }
        /// <summary>
        /// Only the name is lowercased; the version is kept as given. A null name throws.
        /// </summary>
        public static string GetCatalogMetaName(string catalogName, string catalogVersion)
        {
            return $"{catalogName.ToLower()}-ch-v{catalogVersion}";
        }

        /// <summary>
        /// Returns true only when the service ends up Stopped. It returns false when the
        /// StopService toggle is off or missing, when every attempt fails, or on an exception.
        /// </summary>
        public static bool StopTAService()
        {
            try
            {
                // A missing value reads as false, so stopping must be switched on in config.
                bool stopService = TAIConfig.GetInstance().ReadBool("ServiceStopConfig.StopService") ?? false;
                if (stopService == false)
                {
                    Log.Debug("Skipping service Stop as \"StopService\" Toggle Is Off in config");
                    return false;
                }

                Log.Debug("Getting Service Name to Stop Service for catalog Download");

                string serviceName = ServiceFactoryImpl.GetServiceContants(MFDSource.TAService).ServiceName;
                ServiceControlHelper serviceControlHelper = new ServiceControlHelper();
                ServiceController serviceController = serviceControlHelper.GetService(serviceName);
                // Found already stopped returns true without setting isServiceStoppedByExtCatalog,
                // so StartService will later leave it stopped unless forced.
                if (serviceController.Status == ServiceControllerStatus.Stopped)
                {
                    Log.Info($"{serviceName} Service Already Stopped");
                    return true;
                }

                // With the defaults of 5 attempts and 6000 ms waits, a service that will not stop
                // costs 5 × 6000 = 30000 ms of sleeping before false is returned.
                int numberOfAttempts = TAIConfig.GetInstance().ReadInt("ServiceStopConfig.MaxAttempt") ?? 5;
                int sleepTimeMS = TAIConfig.GetInstance().ReadInt("ServiceStopConfig.SleepTimeMS") ?? 6000;

                Log.Info($"Stopping {serviceName} Service");
                for (int i = 0; i < numberOfAttempts; i++)
                {
                    Log.Debug($"Service stop attempt: {i + 1} out of {numberOfAttempts}");
                    // A stop request is sent only while Running; a service in StopPending is just
                    // polled again after the sleep.
                    if (serviceController.Status == ServiceControllerStatus.Running)
                    {
                        ServiceControlStatus status = serviceControlHelper.StopService(serviceName);
                        Log.Debug($"Service stop status :{status}");
                        serviceController.Refresh();
                    }
                    if (serviceController.Status == ServiceControllerStatus.Stopped)
                    {
                        Log.Info($"{serviceName} Service is Stopped");
                        isServiceStoppedByExtCatalog = true;
                        return true;
                    }
                        Log.Debug($"Sleeping for {sleepTimeMS}");
                        Thread.Sleep(sleepTimeMS);
                        // ServiceController caches Status until Refresh is called, so the next
                        // check needs fresh state.
                        serviceController.Refresh();
                }
                Log.Debug($"{serviceName} is Failed to stop");
            }
            catch (Exception e)
            {
                var errMsg = $"Error in Stoping service {ServiceFactoryImpl.GetServiceContants(MFDSource.TAService).ServiceName}. Reason:: {e}";
                Log.Info(errMsg);
                EventLogUtils.WriteEntryInEvents(errMsg, System.Diagnostics.EventLogEntryType.Error, WindowsEventCodes.External_Catalog_Process_Error);
            }
            return false;
        }

        /// <summary>
        /// Starts the service only if this process stopped it or ForceStartService is true. It then
        /// blocks for a settle time, 30000 ms by default, so later work sees a running service.
        /// Errors are logged and written to the event log.
        /// </summary>
        internal static void StartService()
        {
            Log.Debug("Inside Service Start by external Catalog.");
            try
            {
                bool ForceStart = TAIConfig.GetInstance().ReadBool("ServiceStartConfig.ForceStartService") ?? false;

                if (ForceStart == false && isServiceStoppedByExtCatalog == false)
                {
                    Log.Info("Service is not stopped by TAI. Skipping service Start");
                    return;
                }
                string serviceName = ServiceFactoryImpl.GetServiceContants(MFDSource.TAService).ServiceName;

                Log.Debug($"Starting service {serviceName} by Catalog Manager");
                ServiceControlHelper serviceControlHelper = new ServiceControlHelper();
                serviceControlHelper.StartService(serviceName);

                int sleepTimeMS = TAIConfig.GetInstance().ReadInt("ServiceStartConfig.SleepTimeMS") ?? 30000;
                Log.Info($"{serviceName} service Started by Catalog Manager. Sleeping for {sleepTimeMS} miliseconds");
                Thread.Sleep(sleepTimeMS);
            }
            catch (Exception e)
            {
                var errMsg = $"Error in Starting {ServiceFactoryImpl.GetServiceContants(MFDSource.TAService).ServiceName}. Reason: {e}";
                Log.Error(errMsg);
                EventLogUtils.WriteEntryInEvents(errMsg, System.Diagnostics.EventLogEntryType.Error, WindowsEventCodes.External_Catalog_Process_Error);
            }
        }
    }
}
