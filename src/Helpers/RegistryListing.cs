/*
 * Writes and deletes the Uninstall entry that lists Evlavel among installed programs, under HKLM
 * or HKCU by the installation's IsForMachine, and can delete that entry from every user hive under
 * HKEY_USERS. The entry's UninstallString runs the app folder's ZenleNix.exe with --uninstall,
 * plus --whole-machine for a machine installation.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace ZenleNix.Helpers
{
    /// <summary>
    /// Lists Evlavel among the installed apps: HKLM for a machine installation, HKCU for a user one.
    /// </summary>
    static class RegistryListing
    {
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Evlavel";

        private static RegistryKey GetHive(InstallationInfo installation)
        {
            return installation.IsForMachine ? Registry.LocalMachine : Registry.CurrentUser;
        }

        public static void AddUninstallToRegistry(InstallationInfo installation)
        {
            var appFolder = installation.AppFilesFolder;
            // The installer that the app package keeps in the app folder does the uninstall.
            var uninstallArgs = new Args() { Uninstall = true, WholeMachine = installation.IsForMachine };
            // CreateSubKey opens the key when it exists, so installing again overwrites the values
            // in place.
            using (var key = GetHive(installation).CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", "Evlavel");
                // DisplayVersion is empty while the app folder has no index.json.
                key.SetValue("DisplayVersion", installation.AppFilesIndex?.Version ?? "");
                key.SetValue("DisplayIcon", Path.Combine(appFolder, "Evlavel.exe"));
                key.SetValue("InstallLocation", appFolder);
                // Windows reads EstimatedSize as kilobytes in a DWORD, hence the division by 1024
                // and the cast to int.
                key.SetValue("EstimatedSize", (int)(IOHelpers.GetSize(appFolder) / 1024), RegistryValueKind.DWord);
                // For example "C:\Program Files\Evlavel\ZenleNix.exe" --uninstall --whole-machine,
                // the path quoted for its space.
                key.SetValue("UninstallString", Args.EscapeArguments(
                    new[] { Path.Combine(appFolder, "ZenleNix.exe") }.Concat(uninstallArgs.ToCommandLineArgs())));
            }
        }

        public static void RemoveUninstallFromRegistry(InstallationInfo installation)
        {
            // With false, a missing key raises no error.
            GetHive(installation).DeleteSubKeyTree(UninstallKey, false);
        }

        // This should only be used for uninstallation
        public static void RemoveUninstallFromRegistryForUsers()
        {
            try
            {
                foreach (var subkeyName in Registry.Users.GetSubKeyNames())
                {
                    try
                    {
                        // A failure on one user's key is logged and the loop goes on with the next
                        // user.
                        using (var userKey = Registry.Users.OpenSubKey(subkeyName, true))
                        {
                            // OpenSubKey gives null when the named key is absent, and the ?. then
                            // skips it.
                            userKey?.DeleteSubKeyTree(UninstallKey, false);
                        }
                    }
                    catch (Exception err)
                    {
                        Logging.Log("Error in registry user key " + subkeyName);
                        Program.HandleNonCriticalError(err);
                    }
                }
            }
            catch (Exception err)
            {
                Program.HandleNonCriticalError(err);
            }
        }
    }
}
