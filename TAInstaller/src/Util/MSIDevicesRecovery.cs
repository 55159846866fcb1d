using System;
using System.Collections.Generic;
using System.IO;
using CommonHelperLibrary.Utils;
using Microsoft.Win32;
using Newtonsoft.Json;
using TAInstaller.Enums;
using TAInstaller.Helpers;
using TAInstaller.Util.Recovery;

namespace TAInstaller.Util
{
    /// <summary>
    /// Recovery of the services that the agent's MSI packages install. SaveModuleInfo keeps each
    /// one's registration (name, display name, image path) from the service registry while it
    /// is there; RepairMSIDevices re-creates a registration that has gone while its MSI product
    /// is still installed, and starts the service. Unlike MsiRecovery it never runs msiexec, so it
    /// also works inside a repair started by the MSI itself (--self-repair).
    /// </summary>
    internal sealed class MSIDevicesRecovery : AbsRecoveryMechanism, IDisposable
    {
        private static readonly MFDSource[] _msiServices = { MFDSource.TAService, MFDSource.TMService, MFDSource.WatchdogService };
        private readonly ServiceControlHelper _scHelper = new ServiceControlHelper();
        private readonly FileSystemUtils _moduleInfoFile = new FileSystemUtils(Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, Constants.ServiceInfoFilename));
        private Dictionary<MFDSource, ModuleInfo> _modules = new Dictionary<MFDSource, ModuleInfo>();
        private bool _selfRepair;

        protected override InstallerType InstallerType => InstallerType.Msi;

        /// <summary>
        /// The MSI repair toggle; a repair the MSI started does not need it.
        /// </summary>
        protected override bool MfdRepairEnable => _selfRepair || Convert.ToBoolean(Config.ReadBool("repairCondition.mfdRepair-v3.msi"));

        protected override bool RepairOnFileMissingEnable => throw new NotSupportedException();

        public MSIDevicesRecovery() : base() { }

        public override bool ForceRepairIfFileMissing(MFDSource service)
        {
            Log.Info($"This method is not supported by {nameof(MSIDevicesRecovery)}, returning true");
            return true;
        }

        /// <summary>
        /// Updates the saved registration of every MSI-installed service that is registered, and
        /// forgets the services no longer installed by MSI; a registration missing now keeps the
        /// one saved before.
        /// </summary>
        public void SaveModuleInfo()
        {
            try
            {
                var modules = LoadModuleInfo();
                foreach (MFDSource source in _msiServices)
                {
                    if (source.GetServiceInstallerType() != InstallerType.Msi)
                    {
                        modules.Remove(source);
                        continue;
                    }
                    string serviceName = source.GetServiceContants().ServiceName;
                    using (RegistryKey serviceKey = Registry.LocalMachine.OpenSubKey(Constants.ServiceRegistryPath + "\\" + serviceName))
                    {
                        string imagePath = RegistryUtils.ReadValue(serviceKey, "ImagePath");
                        if (!string.IsNullOrWhiteSpace(imagePath))
                        {
                            modules[source] = new ModuleInfo { ServiceName = serviceName, DisplayName = RegistryUtils.ReadValue(serviceKey, "DisplayName"), ImagePath = imagePath };
                        }
                    }
                }
                _moduleInfoFile.WriteAllText(JsonConvert.SerializeObject(modules));
            }
            catch (Exception ex)
            {
                Log.Warning("Unable to save msi service info: " + ex.Message);
            }
        }

        /// <summary>
        /// Repairs each saved service whose MSI product is installed and whose registration the
        /// service manager no longer accepts; outside a self-repair only while the toggle is on.
        /// </summary>
        public void RepairMSIDevices(bool selfRepair)
        {
            _selfRepair = selfRepair;
            _modules = LoadModuleInfo();
            foreach (MFDSource source in _modules.Keys)
            {
                if (string.IsNullOrEmpty(source.GetProductCode()))
                {
                    Log.Info($"'{source}' msi product is not installed; nothing to recover.");
                    continue;
                }
                RepairServiceFromMfdState(source);
            }
        }

        /// <summary>
        /// Starts the service, first re-creating it from the saved registration when it is not
        /// installed.
        /// </summary>
        protected override bool PerformRepair(MFDSource service)
        {
            ModuleInfo module = _modules[service];
            ServiceControlStatus status = _scHelper.StartService(module.ServiceName);
            if (status == ServiceControlStatus.ServiceNotInstalled)
            {
                status = _scHelper.CreateService(module.ServiceName,
                    ServiceControlHelper.BinPath.ValueAt(module.ImagePath),
                    ServiceControlHelper.DisplayName.ValueAt(module.DisplayName ?? module.ServiceName));
                Log.Info($"Re-created service '{module.ServiceName}' from '{module.ImagePath}' :: {status}");
                if (status == ServiceControlStatus.Sucess)
                {
                    status = _scHelper.StartService(module.ServiceName);
                }
            }
            Log.Info($"'{module.ServiceName}' start result :: {status}");
            return status == ServiceControlStatus.Sucess;
        }

        public void Dispose() { }

        private Dictionary<MFDSource, ModuleInfo> LoadModuleInfo()
        {
            try
            {
                if (_moduleInfoFile.FileInfo.Exists)
                {
                    return JsonConvert.DeserializeObject<Dictionary<MFDSource, ModuleInfo>>(_moduleInfoFile.ReadToEnd()) ?? new Dictionary<MFDSource, ModuleInfo>();
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Unable to read msi service info: " + ex.Message);
            }
            return new Dictionary<MFDSource, ModuleInfo>();
        }

        private sealed class ModuleInfo
        {
            public string ServiceName { get; set; }
            public string DisplayName { get; set; }
            public string ImagePath { get; set; }
        }
    }
}
