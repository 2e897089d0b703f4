/*
 * Registers the .bpad extension with the Windows shell and removes it again. The extension points
 * to a ProgID whose keys hold a display name, an icon and an open command that runs the executable
 * in the installation's app folder. Every write goes under Software\Classes in HKEY_LOCAL_MACHINE
 * or HKEY_CURRENT_USER, chosen by the installation, through GetOrCreateSubKey. AddFileAssociation
 * always clears the old entries first and ends by notifying the shell so icons and handlers
 * refresh. Removal ignores or logs errors rather than passing them to the caller.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ZenleNix.Helpers
{
    static class FileAssociations
    {
        /// <summary>
        /// Shell change notification. It is called once the keys are written so Explorer rereads
        /// file associations without a restart.
        /// </summary>
        [DllImport("shell32.dll")]
        static extern void SHChangeNotify(HChangeNotifyEventID wEventId, HChangeNotifyFlags uFlags, IntPtr dwItem1,
            IntPtr dwItem2);

        public static void AddFileAssociation(InstallationInfo installation)
        {
            string appFolder = installation.AppFilesFolder;
            string evlavelPath = Path.Combine(appFolder, "Evlavel.exe");
            string bpadIconPath = Path.Combine(appFolder, "evlavel file icon.ico");

            // Clearing first keeps values from an earlier install, such as an old app folder path,
            // from surviving alongside the new ones.
            RemoveFileAssociation(installation);

            // The extension key's default value names the ProgID. The null-conditional calls skip
            // a write if no key came back.
            var bpadSubkey = GetOrCreateSubKey(installation, @"Software\Classes\.bpad");
            bpadSubkey?.SetValue("", "Evlavel.File");
            var bpadFileSubkey = GetOrCreateSubKey(installation, @"Software\Classes\Evlavel.File");
            bpadFileSubkey?.SetValue("", "Evlavel File");
            var iconSubkey = GetOrCreateSubKey(installation, @"Software\Classes\Evlavel.File\DefaultIcon");
            // ExpandString lets the shell expand any environment variables in the icon path.
            iconSubkey?.SetValue("", bpadIconPath, RegistryValueKind.ExpandString);
            GetOrCreateSubKey(installation, @"Software\Classes\Evlavel.File\shell");
            GetOrCreateSubKey(installation, @"Software\Classes\Evlavel.File\shell\Open");
            var openSubkey = GetOrCreateSubKey(installation, @"Software\Classes\Evlavel.File\shell\Open\command");
            // Both the executable and %1 are quoted so paths with spaces arrive as single
            // arguments, e.g. "C:\Apps\X\app.exe" "D:\My Files\a.bpad".
            openSubkey?.SetValue("", '\"' + evlavelPath + "\" \"%1\"");

            // The association-changed event is sent with IDLIST flags and both item pointers set
            // to zero.
            SHChangeNotify(HChangeNotifyEventID.SHCNE_ASSOCCHANGED, HChangeNotifyFlags.SHCNF_IDLIST, 
                IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Opens the key writable if it exists, otherwise creates it, in the hive matching
        /// IsForMachine.
        /// </summary>
        static RegistryKey GetOrCreateSubKey(InstallationInfo installation, string subkey)
        {
            var hive = installation.IsForMachine ? Registry.LocalMachine : Registry.CurrentUser;
            return hive.OpenSubKey(subkey, true) 
                   ?? hive.CreateSubKey(subkey);
        }

        public static void RemoveFileAssociation(InstallationInfo installation)
        {
            // HKEY_CLASSES_ROOT is the merged per-user and per-machine view. Passing false means a
            // missing key is not an error, and any other failure, such as lacking rights, is
            // ignored.
            try
            {
                Registry.ClassesRoot.DeleteSubKeyTree(@".bpad", false);
                Registry.ClassesRoot.DeleteSubKeyTree(@"Evlavel.File", false);
            }
            catch { }

            try
            {
                // Clears the hive that AddFileAssociation writes to for this installation.
                if (installation.IsForMachine)
                {
                    Registry.LocalMachine.DeleteSubKeyTree(@"Software\Classes\.bpad", false);
                    Registry.LocalMachine.DeleteSubKeyTree(@"Software\Classes\Evlavel.File", false);
                }
                else
                {
                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\.bpad", false);
                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\Evlavel.File", false);
                }
            }
            catch { }
        }

        // This should only be used for uninstallation
        public static void RemoveFileAssociationForUsers()
        {
            // The outer catch covers failing to list HKEY_USERS. The inner one keeps a single
            // unreadable user hive from stopping the rest.
            try
            {
                foreach (var subkeyName in Registry.Users.GetSubKeyNames())
                {
                    try
                    {
                        using (var userKey = Registry.Users.OpenSubKey(subkeyName, true))
                        {
                            // OpenSubKey returns null when the hive cannot be found, so that user
                            // is skipped.
                            if(userKey == null)
                                continue;
                            userKey.DeleteSubKeyTree(@"Software\Classes\.bpad", false);
                            userKey.DeleteSubKeyTree(@"Software\Classes\Evlavel.File", false);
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

        /// <summary>
        /// These values mirror the shell's SHCNE event constants; only SHCNE_ASSOCCHANGED is used
        /// here.
        /// </summary>
        [Flags]
        private enum HChangeNotifyEventID
        {
            SHCNE_ALLEVENTS = 0x7FFFFFFF,
            SHCNE_ASSOCCHANGED = 0x08000000,
            SHCNE_ATTRIBUTES = 0x00000800,
            SHCNE_CREATE = 0x00000002,
            SHCNE_DELETE = 0x00000004,
            SHCNE_DRIVEADD = 0x00000100,
            SHCNE_DRIVEADDGUI = 0x00010000,
            SHCNE_DRIVEREMOVED = 0x00000080,
            SHCNE_EXTENDED_EVENT = 0x04000000,
            SHCNE_FREESPACE = 0x00040000,
            SHCNE_MEDIAINSERTED = 0x00000020,
            SHCNE_MEDIAREMOVED = 0x00000040,
            SHCNE_MKDIR = 0x00000008,
            SHCNE_NETSHARE = 0x00000200,
            SHCNE_NETUNSHARE = 0x00000400,
            SHCNE_RENAMEFOLDER = 0x00020000,
            SHCNE_RENAMEITEM = 0x00000001,
            SHCNE_RMDIR = 0x00000010,
            SHCNE_SERVERDISCONNECT = 0x00004000,
            SHCNE_UPDATEDIR = 0x00001000,
            SHCNE_UPDATEIMAGE = 0x00008000,
        }

        [Flags]
        public enum HChangeNotifyFlags
        {
            SHCNF_DWORD = 0x0003,
            /// <summary>
            /// IDLIST is zero, so passing it alone adds no flag bits.
            /// </summary>
            SHCNF_IDLIST = 0x0000,
            SHCNF_PATHA = 0x0001,
            SHCNF_PATHW = 0x0005,
            SHCNF_PRINTERA = 0x0002,
            SHCNF_PRINTERW = 0x0006,
            SHCNF_FLUSH = 0x1000,
            SHCNF_FLUSHNOWAIT = 0x2000,
        }
    }
}
