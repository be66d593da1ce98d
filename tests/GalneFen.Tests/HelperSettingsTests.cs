/*
 * Tests GarteDex's two registry stores: HelperSettings under HKLM SOFTWARE\GarteDex, and the
 * per-user Settings read from HKEY_USERS by SID.
 */
extern alias GarteDex;

using System;
using GarteDex::GarteDex;
using Microsoft.Win32;
using Xunit;
using UserSettings = GarteDex::GarteDex.Settings;

namespace GalneFen.Tests
{
    /// <summary>
    /// GarteDex's registry settings; Mono keeps the registry in files.
    /// </summary>
    public class HelperSettingsTests
    {
        [Fact]
        public void HelperSettingsReadTrueOnlyFromTheTextTrue()
        {
            // CreateSubKey opens the key or makes it, so the first read meets an absent value and
            // gives false.
            RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\GarteDex");
            try
            {
                Assert.False(HelperSettings.getBool("testFlag"));
                HelperSettings.setBool("testFlag", true);
                Assert.True(HelperSettings.getBool("testFlag"));
                HelperSettings.setBool("testFlag", false);
                Assert.False(HelperSettings.getBool("testFlag"));
                HelperSettings.setString("testFlag", "true");
                Assert.False(HelperSettings.getBool("testFlag"));
            }
            finally
            {
                key.DeleteValue("testFlag", false);
            }
        }

        [Fact]
        public void UserSettingsReadTheKillSwitchFromTheUsersHive()
        {
            // A random SID-shaped name gives a key no real user has; the finally deletes its whole
            // tree.
            string sid = "S-1-5-21-" + Guid.NewGuid().ToString("N");
            RegistryKey key = Registry.Users.CreateSubKey(sid + @"\SOFTWARE\GalneFen");
            try
            {
                Assert.False(UserSettings.getBool(sid, "killSwitchEnabled"));
                key.SetValue("killSwitchEnabled", "True");
                Assert.True(UserSettings.getBool(sid, "killSwitchEnabled"));
                // Only the text "True" counts; "yes" reads as false.
                key.SetValue("killSwitchEnabled", "yes");
                Assert.False(UserSettings.getBool(sid, "killSwitchEnabled"));

                UserSettings.setBool(sid, "killSwitchActivated", true);
                // setBool stores the text "True", the same text getBool accepts.
                Assert.Equal("True", key.GetValue("killSwitchActivated"));
            }
            finally
            {
                Registry.Users.DeleteSubKeyTree(sid);
            }
        }
    }
}
