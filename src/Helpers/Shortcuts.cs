/*
 * Creates and deletes the Evlavel.lnk shortcuts in the Start menu and on the desktop, choosing the
 * user's or the common folders by the installation's IsForMachine. Creation goes through the
 * Windows shell's link object over COM: CreateShortcut points the link at Evlavel.exe in the app
 * folder, sets that folder as the working directory and saves the .lnk file. The overloads taking
 * a user folder delete shortcuts from another profile, building the path from that profile's
 * standard layout.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace ZenleNix.Helpers
{
    /// <summary>
    /// Evlavel.lnk in the Start menu's Programs folder and on the desktop: the user's for a user
    /// installation, the common ones for a machine installation.
    /// </summary>
    static class Shortcuts
    {
        private const string ShortcutName = "Evlavel.lnk";

        /// <summary>
        /// InstallationInfo also calls the two path methods to learn whether the shortcuts exist,
        /// so creation, removal and that check all agree on one path.
        /// </summary>
        public static string GetStartMenuShortcutPath(InstallationInfo installation)
        {
            return Path.Combine(Environment.GetFolderPath(installation.IsForMachine
                ? Environment.SpecialFolder.CommonPrograms : Environment.SpecialFolder.Programs), ShortcutName);
        }

        public static string GetDesktopShortcutPath(InstallationInfo installation)
        {
            return Path.Combine(Environment.GetFolderPath(installation.IsForMachine
                ? Environment.SpecialFolder.CommonDesktopDirectory : Environment.SpecialFolder.DesktopDirectory), ShortcutName);
        }

        public static void CreateStartMenuShortcut(InstallationInfo installation)
        {
            CreateShortcut(GetStartMenuShortcutPath(installation), installation);
        }

        public static void CreateDesktopShortcut(InstallationInfo installation)
        {
            CreateShortcut(GetDesktopShortcutPath(installation), installation);
        }

        public static void RemoveStartMenuShortcut(InstallationInfo installation)
        {
            DeleteShortcut(GetStartMenuShortcutPath(installation));
        }

        public static void RemoveDesktopShortcut(InstallationInfo installation)
        {
            DeleteShortcut(GetDesktopShortcutPath(installation));
        }

        /// <summary>
        /// Removes the shortcut from the Start menu of the user profile at userFolder.
        /// </summary>
        public static void RemoveStartMenuShortcut(string userFolder)
        {
            // The path is built from the profile's fixed layout, since Environment.GetFolderPath
            // only gives the running user's folders.
            DeleteShortcut(Path.Combine(userFolder, "AppData", "Roaming", "Microsoft", "Windows", "Start Menu", "Programs", ShortcutName));
        }

        /// <summary>
        /// Removes the shortcut from the desktop of the user profile at userFolder.
        /// </summary>
        public static void RemoveDesktopShortcut(string userFolder)
        {
            DeleteShortcut(Path.Combine(userFolder, "Desktop", ShortcutName));
        }

        private static void DeleteShortcut(string path)
        {
            // An absent shortcut is no error, so removing one that was never made does nothing.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        private static void CreateShortcut(string path, InstallationInfo installation)
        {
            // The Programs or desktop folder is made if missing, so that saving the link has a
            // folder to write into.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Creating the ComImport class creates the shell's link object; the cast queries it
            // for IShellLinkW.
            var link = (IShellLinkW)new ShellLink();
            try
            {
                link.SetPath(Path.Combine(installation.AppFilesFolder, "Evlavel.exe"));
                link.SetWorkingDirectory(installation.AppFilesFolder);
                ((IPersistFile)link).Save(path, true);
            }
            finally
            {
                // Released in finally so the COM object is let go even when a setter or Save
                // throws.
                Marshal.ReleaseComObject(link);
            }
        }

        /// <summary>
        /// The Windows shell's link object.
        /// </summary>
        [ComImport]
        [Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLink
        {
        }

        /// <summary>
        /// The shell link interface, every method up to SetPath in its vtable order.
        /// </summary>
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        private interface IShellLinkW
        {
            /// <summary>
            /// Calls go by slot position, not by name: each method here holds its place whether
            /// used or not, so removing or reordering one would make SetPath and
            /// SetWorkingDirectory reach a different native method.
            /// </summary>
            void GetPath([MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int maxPath, IntPtr findData, uint flags);
            void GetIDList(out IntPtr idList);
            void SetIDList(IntPtr idList);
            void GetDescription([MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int maxName);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int maxPath);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
            void GetArguments([MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int maxPath);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
            void GetHotkey(out short hotkey);
            void SetHotkey(short hotkey);
            void GetShowCmd(out int showCmd);
            void SetShowCmd(int showCmd);
            void GetIconLocation([MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int maxPath, out int iconIndex);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconIndex);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, uint reserved);
            void Resolve(IntPtr hwnd, uint flags);
            /// <summary>
            /// SetPath is declared last, so methods that follow it in the native interface can't be
            /// called through this declaration.
            /// </summary>
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
        }
    }
}
