/*
 * Reads and writes flags and strings under the GarteDex key in the machine-wide registry hive,
 * opening the key again for each call and closing it after the call.
 */
using System;
using Microsoft.Win32;

namespace GarteDex
{
    class HelperSettings
    {
        static RegistryKey key(bool writable = false)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            {
                return baseKey.OpenSubKey(@"SOFTWARE\GarteDex", writable);
            }
        }
        /// <summary>
        /// SetValue stores a bool as its text, so setBool(k, true) leaves "True". This method
        /// returns true only for that exact string, and a missing value gives false.
        /// </summary>
        public static bool getBool(string key)
        {
            Object ret;
            using (RegistryKey k = HelperSettings.key())
            {
                ret = k.GetValue(key);
            }
            if (ret == null || (string)ret != "True")
            {
                return false;
            }
            return true;
        }
        public static void setBool(string key, bool v)
        {
            using (RegistryKey k = HelperSettings.key(true))
            {
                k.SetValue(key, v);
            }
        }

        public static void setString(string key, string v)
        {
            using (RegistryKey k = HelperSettings.key(true))
            {
                k.SetValue(key, v);
            }
        }

    }
}
