/*
 * Reads and writes per-user values under HKEY_CURRENT_USER\SOFTWARE\GalneFen, opening the key for
 * writing on every call and creating it when it is absent. Each getter returns its default when
 * the value is missing.
 */
using Microsoft.Win32;

namespace GalneFen
{
    class Settings
    {
        private static RegistryKey key()
        {
            var key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\GalneFen", true);
            if (key == null)
            {
                key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\GalneFen");
            }
            return key;
        }

        public static bool getBool(string key)
        {
            // setBool stores the bool through SetValue, which writes it as the string "True" or
            // "False", so only that exact text reads as true.
            object v = Settings.key().GetValue(key);
            if (v == null)
            {
                return false;
            }
            if ((string)v == "True")
            {
                return true;
            }
            return false;
        }

        public static void setBool(string key, bool v)
        {
            Settings.key().SetValue(key, v);
        }

        public static void setInt(string key, int v)
        {
            Settings.key().SetValue(key, v);
        }

        public static void setString(string key, string v)
        {
            Settings.key().SetValue(key, v);
        }

        public static int getInt(string key, int defaultValue = 0)
        {
            object v = Settings.key().GetValue(key);
            if (v == null)
            {
                return defaultValue;
            }
            // The cast expects the DWORD value that setInt writes.
            return (int)v;
        }

        public static string getString(string key, string defaultValue = "")
        {
            object v = Settings.key().GetValue(key);
            if (v == null)
            {
                return defaultValue;
            }
            return (string)v;
        }
    }
}
