using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using TAInstaller.Util;

namespace TAInstaller.Model
{
    /// <summary>
    /// The installed application's record in HKLM Uninstall\{code}: version, install date
    /// (yyyyMMdd), deployers (a comma list) and the origin/target content. The non-MSI install is
    /// found in the 64-bit view, the MSI install in the 32-bit view; the members ending in 32 work
    /// on the 32-bit view. Changes are kept in the object until an Update method writes them.
    /// </summary>
    public class TAApplication
    {
        private const string DeployersValueName = "Deployers";
        private const string OriginContentValueName = "OriginContent";
        private const string TargetContentValueName = "TargetContent";

        public string ApplicationCode { get; }
        public string Version { get; private set; }
        public string InstallDate { get; private set; }
        public string Deployers { get; private set; } = string.Empty;
        public string OriginContent { get; private set; }
        public string TargetContent { get; private set; }

        public TAApplication(string applicationCode)
        {
            ApplicationCode = applicationCode;
        }

        /// <summary>
        /// The record of the non-MSI install under the application code, or null when there is none.
        /// </summary>
        public static TAApplication GetApplicationInstalled(string applicationCode)
        {
            return Read(RegistryView.Registry64, applicationCode);
        }

        /// <summary>
        /// The record of the MSI install under its product code, or null when there is none.
        /// </summary>
        public static TAApplication GetMSIApplicationInstalled(string productCode)
        {
            return Read(RegistryView.Registry32, productCode);
        }

        private static TAApplication Read(RegistryView view, string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return null;
            }
            using (var key = RegistryUtils.OpenRegistry(RegistryHive.LocalMachine, view, Constants.UNINSTALL_REG_PATH + @"\" + code, false))
            {
                if (key == null)
                {
                    return null;
                }
                return new TAApplication(code)
                {
                    Version = key.ReadValue<string>("DisplayVersion"),
                    InstallDate = key.ReadValue<string>("InstallDate"),
                    Deployers = key.ReadValue<string>(DeployersValueName) ?? string.Empty,
                    OriginContent = key.ReadValue<string>(OriginContentValueName),
                    TargetContent = key.ReadValue<string>(TargetContentValueName)
                };
            }
        }

        public bool HasDeployer(string deployer)
        {
            return DeployerList().Contains(deployer);
        }

        /// <summary>
        /// True when deployer is the only deployer listed.
        /// </summary>
        public bool HasUniqueDeployer(string deployer)
        {
            var deployers = DeployerList();
            return deployers.Count == 1 && deployers[0] == deployer;
        }

        /// <summary>
        /// Appends deployer unless it is empty or listed already (exact match).
        /// </summary>
        public void AddDeployer(string deployer)
        {
            if (!string.IsNullOrEmpty(deployer) && !HasDeployer(deployer))
            {
                SetDeployers(string.Join(",", DeployerList().Concat(new[] { deployer })));
            }
        }

        public void RemoveDeployer(string deployer)
        {
            SetDeployers(string.Join(",", DeployerList().Where(d => d != deployer)));
        }

        public void SetDeployers(string deployers)
        {
            Deployers = deployers ?? string.Empty;
        }

        public void SetOriginContent(string content)
        {
            OriginContent = content;
        }

        public void SetTargetContent(string content)
        {
            TargetContent = content;
        }

        /// <summary>
        /// Takes content when it is not empty and keeps the current value otherwise.
        /// </summary>
        public void AddOriginContent(string content)
        {
            if (!string.IsNullOrEmpty(content))
            {
                OriginContent = content;
            }
        }

        /// <summary>
        /// Takes content when it is not empty and keeps the current value otherwise.
        /// </summary>
        public void AddTargetContent(string content)
        {
            if (!string.IsNullOrEmpty(content))
            {
                TargetContent = content;
            }
        }

        /// <summary>
        /// Writes the deployers and the origin/target content (when set) to the 64-bit view.
        /// </summary>
        public void UpdateDeployerInWindowsRegistry()
        {
            Write(RegistryView.Registry64);
        }

        public void UpdateDeployerInWindowsRegistry32()
        {
            Write(RegistryView.Registry32);
        }

        /// <summary>
        /// Deletes the record from the 64-bit view; false when there was none.
        /// </summary>
        public bool RemoveFromWindowsRegistry()
        {
            return Remove(RegistryUtils.UninstallRegistryKey);
        }

        public void RemoveFromWindowsRegistry32()
        {
            Remove(RegistryUtils.UninstallWow6432RegistryKey);
        }

        private void Write(RegistryView view)
        {
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).CreateSubKey(Constants.UNINSTALL_REG_PATH + @"\" + ApplicationCode))
            {
                key.SetValue(DeployersValueName, Deployers);
                if (OriginContent != null)
                {
                    key.SetValue(OriginContentValueName, OriginContent);
                }
                if (TargetContent != null)
                {
                    key.SetValue(TargetContentValueName, TargetContent);
                }
            }
        }

        private bool Remove(RegistryKey uninstallKey)
        {
            using (uninstallKey)
            {
                using (var key = uninstallKey?.OpenSubKey(ApplicationCode))
                {
                    if (key == null)
                    {
                        return false;
                    }
                }
                RegistryUtils.DeleteRegSubKey(uninstallKey, ApplicationCode);
                return true;
            }
        }

        private List<string> DeployerList()
        {
            return Deployers.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }
    }
}
