using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using ZenleNix.Helpers;

namespace ZenleNix
{
    /// <summary>
    /// An installation of Evlavel, for the whole machine (Program Files\Evlavel) or for this user
    /// (%LOCALAPPDATA%\Evlavel\appfiles), as it is on disk: its properties, its app files' index and
    /// its shortcuts.
    /// </summary>
    public class InstallationInfo
    {
        public bool IsForMachine { get; private set; }
        public bool IsForUser => !IsForMachine;
        public string AppFilesFolder { get; private set; }
        public bool HasStartMenuShortcut { get; set; }
        public bool HasDesktopShortcut { get; set; }
        /// <summary>
        /// Null while no app files are installed.
        /// </summary>
        public AppFilesInfo AppFilesIndex { get; set; }
        public InstallProperties Properties { get; private set; }

        public static InstallationInfo ForWholeMachine()
        {
            return Read(true, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Evlavel"));
        }

        public static InstallationInfo ForSingleUser()
        {
            return Read(false, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evlavel", "appfiles"));
        }

        /// <summary>
        /// The machine's installation if there is one, else the user's, else null.
        /// </summary>
        public static InstallationInfo GetCurrent()
        {
            var machineInstall = ForWholeMachine();
            if (machineInstall.AppFilesIndex != null)
            {
                return machineInstall;
            }
            var userInstall = ForSingleUser();
            return userInstall.AppFilesIndex != null ? userInstall : null;
        }

        private static InstallationInfo Read(bool isForMachine, string appFilesFolder)
        {
            var installation = new InstallationInfo()
            {
                IsForMachine = isForMachine,
                AppFilesFolder = appFilesFolder,
                AppFilesIndex = AppFilesInfo.FromFolder(appFilesFolder),
                Properties = new InstallProperties(),
            };
            var propertiesPath = Path.Combine(appFilesFolder, "install.json");
            if (File.Exists(propertiesPath))
            {
                installation.Properties = Json.Deserialize<InstallProperties>(File.ReadAllText(propertiesPath));
            }
            installation.HasStartMenuShortcut = File.Exists(Shortcuts.GetStartMenuShortcutPath(installation));
            installation.HasDesktopShortcut = File.Exists(Shortcuts.GetDesktopShortcutPath(installation));
            return installation;
        }

        public void Launch()
        {
            Process.Start(new ProcessStartInfo(Path.Combine(AppFilesFolder, "Evlavel.exe"))
            {
                WorkingDirectory = AppFilesFolder,
            });
        }
    }

    /// <summary>
    /// What the installer keeps of an installation in its install.json.
    /// </summary>
    [DataContract]
    public class InstallProperties
    {
        [DataMember(Name = "channel")]
        public string Channel { get; set; } = "Stable";

        [DataMember(Name = "language")]
        public string Language { get; set; }

        [DataMember(Name = "installDate")]
        public string InstallDate { get; set; }
    }
}
