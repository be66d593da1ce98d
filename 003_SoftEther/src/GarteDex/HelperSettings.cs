using System;
using Microsoft.Win32;

namespace GarteDex
{
    /// <summary>
    /// Settings stored machine-wide under HKEY_LOCAL_MACHINE. OpenSubKey returns null when the
    /// subkey is absent.
    /// </summary>
    class HelperSettings
    {
        static RegistryKey key(bool writable = false)
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).OpenSubKey(@"SOFTWARE\GarteDex", writable);
        }
        /// <summary>
        /// SetValue stores a bool as the string "True" or "False", hence the string compare. A
        /// missing value reads as false.
        /// </summary>
        public static bool getBool(string key)
        {
            Object ret = HelperSettings.key().GetValue(key);
            if (ret == null || (string)ret != "True")
            {
                return false;
            }
            return true;
        }
        public static void setBool(string key, bool v)
        {
            HelperSettings.key(true).SetValue(key, v);
        }

        public static void setString(string key, string v)
        {
            HelperSettings.key(true).SetValue(key, v);
        }

    }
}
