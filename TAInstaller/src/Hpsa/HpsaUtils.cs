/*
 * Reads the host product's key under HKEY_LOCAL_MACHINE to report whether the product is
 * installed, its version string and its install folder. Each property reopens the key on every
 * access. A missing key or an empty value gives null.
 */
using System;
using Microsoft.Win32;

namespace TAInstaller.Hpsa
{
    public class HpsaUtils
    {
        private static string HPSA_REG
        {
            get
            {
                // On 64-bit Windows, HKLM\SOFTWARE entries of 32-bit applications live under
                // Wow6432Node, so that path is used there.
                return Environment.Is64BitOperatingSystem ?  @"SOFTWARE\Wow6432Node\MellaDor\HPActiveSupport" :  @"SOFTWARE\MellaDor\HPActiveSupport";
            }
        }

        public static bool HpsaInstalled
        {
            get
            {
                // Only the Version value decides this; the Path value is not checked.
                return !string.IsNullOrEmpty(HpsaVersion);
            }
        }


        public static string HpsaVersion
        {
            get
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(HPSA_REG);
                if (key == null) return null;
                string val = (string)key.GetValue("Version");
                if (string.IsNullOrEmpty(val))
                    return null;
                string[] ver = val.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries);

                // The value is returned exactly as stored, for example "9.1.2".
                return val;
            }
        }

        public static string HpsaPath
        {
            get
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(HPSA_REG);
                if (key == null) return null;
                string val = (string)key.GetValue("Path");
                if (string.IsNullOrEmpty(val))
                    return null;

                return val;
            }
        }       

    }
}
