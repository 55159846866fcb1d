using System;
using System.Globalization;
using Microsoft.Win32;

namespace TAInstaller.Util
{
    /// <summary>
    /// Registry reads, writes and deletes under HKEY_LOCAL_MACHINE. A missing key or value reads
    /// as null (or the type's default); opened keys are null when missing.
    /// </summary>
    public static class RegistryUtils
    {
        /// <summary>
        /// The Uninstall key of the 64-bit view, writable. Each read opens a new handle, so callers
        /// may dispose it.
        /// </summary>
        public static RegistryKey UninstallRegistryKey
        {
            get { return OpenRegistry(RegistryHive.LocalMachine, RegistryView.Registry64, Constants.UNINSTALL_REG_PATH, true); }
        }

        /// <summary>
        /// The Uninstall key of the 32-bit view (WOW6432Node on a 64-bit OS), writable.
        /// </summary>
        public static RegistryKey UninstallWow6432RegistryKey
        {
            get { return OpenRegistry(RegistryHive.LocalMachine, RegistryView.Registry32, Constants.UNINSTALL_REG_PATH, true); }
        }

        public static RegistryKey PelroRaVersionPolicy
        {
            get { return OpenRegistry(RegistryHive.LocalMachine, RegistryView.Default, Constants.MellaDorPolicyRegistryPath + @"\DorviLor\GPO\PelroRaVersionPolicy", false); }
        }

        public static RegistryKey HPAnalyticsPoliciesKey
        {
            get { return OpenRegistry(RegistryHive.LocalMachine, RegistryView.Default, Constants.HP_ANALYTICS_POLICIES_REG_PATH, true); }
        }

        public static RegistryKey OpenRegistry(RegistryHive hive, RegistryView view, string subKey, bool writable)
        {
            return RegistryKey.OpenBaseKey(hive, view).OpenSubKey(subKey, writable);
        }

        public static string ReadValue(RegistryKey root, string subKey, string name)
        {
            using (var key = root.OpenSubKey(subKey))
            {
                return ReadValue(key, name);
            }
        }

        public static string ReadValue(RegistryKey key, string name)
        {
            return ReadValue<string>(key, name);
        }

        public static T ReadValue<T>(RegistryHive hive, string subKey, string name)
        {
            using (var key = OpenRegistry(hive, RegistryView.Default, subKey, false))
            {
                return ReadValue<T>(key, name);
            }
        }

        /// <summary>
        /// Converts the value to T; a null key or a missing value gives default(T). A multi-string
        /// value reads as its lines joined by new lines.
        /// </summary>
        public static T ReadValue<T>(this RegistryKey key, string name)
        {
            var value = key?.GetValue(name);
            if (value == null)
            {
                return default(T);
            }
            if (value is string[] lines)
            {
                value = string.Join(Environment.NewLine, lines);
            }
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public static void WriteValue(RegistryKey key, string name, RegistryValueKind kind, string value)
        {
            key.SetValue(name, value, kind);
        }

        /// <summary>
        /// Deletes HKLM\path\subKey with everything under it; a missing key is no error.
        /// </summary>
        public static void DeleteRegSubKey(string path, string subKey)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(path, true))
            {
                if (key != null)
                {
                    DeleteRegSubKey(key, subKey);
                }
            }
        }

        public static void DeleteRegSubKey(RegistryKey key, string subKey)
        {
            key.DeleteSubKeyTree(subKey, false);
        }

        /// <summary>
        /// Deletes the value name of HKLM\path; a missing key or value is no error.
        /// </summary>
        public static void DeleteRegValue(string path, string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(path, true))
            {
                key?.DeleteValue(name, false);
            }
        }

        /// <summary>
        /// The MFD status values (MFDSource flags as a DWORD) are kept in the installer key
        /// <see cref="Constants.TPM_UPDATER_PATH"/>; a missing value reads as 0.
        /// </summary>
        public static int GetMFDStatusReg(string name)
        {
            return ReadValue<int>(RegistryHive.LocalMachine, Constants.TPM_UPDATER_PATH, name);
        }

        public static void SetMFDStatusReg(int status, string name)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(Constants.TPM_UPDATER_PATH))
            {
                key.SetValue(name, status, RegistryValueKind.DWord);
            }
        }

        public static void DeleteMFDStatusReg(string name)
        {
            DeleteRegValue(Constants.TPM_UPDATER_PATH, name);
        }

        /// <summary>
        /// <see cref="Constants.MDMDeviceClientIdPath"/> keeps its doubled backslashes, so a key
        /// may have been written under that invalid path. Its DeviceClientId is copied to the
        /// valid path (single backslashes) when that lacks one. Nothing is deleted: where the
        /// registry treats both paths as the same key, there is nothing to migrate.
        /// </summary>
        public static void MigrateMDMInvalidlocationkey()
        {
            try
            {
                var value = ReadValue<string>(RegistryHive.LocalMachine, Constants.MDMDeviceClientIdPath, Constants.MDMDeviceClientId);
                if (value == null)
                {
                    return;
                }
                using (var validKey = Registry.LocalMachine.CreateSubKey(Constants.MDMDeviceClientIdPath.Replace(@"\\", @"\")))
                {
                    if (validKey.GetValue(Constants.MDMDeviceClientId) == null)
                    {
                        validKey.SetValue(Constants.MDMDeviceClientId, value);
                        Log.Info("Migrated '" + Constants.MDMDeviceClientId + "' to '" + validKey.Name + "'.");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Unable to migrate the MDM registry key.", ex);
            }
        }
    }
}
