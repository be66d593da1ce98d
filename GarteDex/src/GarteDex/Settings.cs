/*
 * Per-user version of HelperSettings. Flags are kept under a GalneFen key in the HKEY_USERS branch
 * for the given SID, opened writable on every call, and reads use the same "True" string test.
 */
using System;
using Microsoft.Win32;

namespace GarteDex
{
    class Settings
    {
        static RegistryKey key(string sid)
        {
            return Registry.Users.OpenSubKey(sid + @"\SOFTWARE\GalneFen", true);
        }
        public static bool getBool(string sid, string key)
        {
            Object ret = Settings.key(sid).GetValue(key);
            if (ret == null || (string)ret != "True")
            {
                return false;
            }
            return true;
        }
        public static void setBool(string sid, string key, bool v)
        {
            Settings.key(sid).SetValue(key, v);
        }
    }
}
