/*
 * Holds the options of the page shown when an installation already exists, seeded from that
 * installation, and starts a reinstall or update task from them. It uses the same version lookup
 * and retry-then-wait flow as the install page, but passes the existing installation to
 * StartInstall as the one being replaced and compares its version with the lookup result to tell
 * an update from a reinstall. Uninstall only moves the main window to the uninstall page.
 */
using System;
using System.Threading.Tasks;
using ZenleNix.Pages;

namespace ZenleNix.Models
{
    public class ManagePageModel
    {
        public ManagePageModel()
        {
            UpdateAvailableVersions();
        }

        private InstallationInfo _existingInstallation;
        public InstallationInfo ExistingInstallation
        {
            get => _existingInstallation;
            // Copies the installation's settings into the editable options; for null the defaults
            // are desktop off, start menu on, current user only and the "Stable" channel. _channel
            // is set directly, so unlike the Channel setter no redraw happens here.
            set
            {
                _existingInstallation = value;
                AddDesktopShortcut = value?.HasDesktopShortcut ?? false;
                AddStartMenuShortcut = value?.HasStartMenuShortcut ?? true;
                ForAllUsers = value?.IsForMachine ?? false;
                _channel = value?.Properties?.Channel ?? "Stable";
            }
        }

        private string _channel = "Stable";
        public string Channel
        {
            get => _channel;
            // Redraws because the shown available version depends on the selected channel.
            set
            {
                _channel = value;
                ViewModelHelpers.StateChanged(Owner);
            }
        }

        public bool ForAllUsers { get; set; }

        public bool AddStartMenuShortcut { get; set; }

        public bool AddDesktopShortcut { get; set; }

        public MainWindowModel Parent { get; set; }
        public ManagePage Owner { get; set; }

        public void Continue()
        {
            Task.Run(async () =>
            {
                try
                {
                    // Same retry-then-wait logic as the install page.
                    if (AvailableVersions == null || ErrorGettingAvailableVersions == true)
                    {
                        var promise = new TaskCompletionSource<object>();
                        UpdateAvailableVersions(() => promise.TrySetResult(null));
                        await promise.Task;
                    }
                    if (ErrorGettingAvailableVersions == true)
                    {
                        throw new InvalidOperationException(AvailableVersionsError?.Message ?? "Error checking for latest version");
                    }

                    var channel = GetChannel();
                    if (channel == null)
                    {
                        throw new InvalidOperationException("No package found to install");
                    }

                    // Passed to StartInstall as the old installation, while the freshly built
                    // installInfo carries the chosen scope and shortcuts as the new one.
                    var existingInstall = ExistingInstallation;
                    var installInfo = ForAllUsers ? InstallationInfo.ForWholeMachine() : InstallationInfo.ForSingleUser();
                    installInfo.HasDesktopShortcut = AddDesktopShortcut;
                    installInfo.HasStartMenuShortcut = AddStartMenuShortcut;
                    installInfo.Properties.Language = Translations.CurrentLanguage?.Key ?? "en";

                    var task = new TaskInfo();
                    task.OnStart = () => InstallSteps.StartInstall(task, existingInstall, installInfo, channel);

                    Parent.StartTask(task);
                }
                catch (Exception e)
                {
                    Program.HandleError(e);
                }
            });
        }

        public void Uninstall()
        {
            // Only switches pages; nothing is removed until the uninstall page starts its task.
            Parent.Page = new UninstallPageModel() { Installation = ExistingInstallation, Parent = Parent };
            ViewModelHelpers.StateChanged(Parent.Owner);
        }

        public bool IsUpdatingAvailableVersions { get; private set; }
        public bool ErrorGettingAvailableVersions { get; set; }
        public Exception AvailableVersionsError { get; set; }

        internal LatestVersions AvailableVersions { get; set; }

        private readonly object _lookupLock = new object();
        private Action _pendingOnDone;

        public string AvailableVersion => GetChannel()?.Version ?? "";

        private ChannelInfo GetChannel()
        {
            return AvailableVersions?.GetChannel(Channel);
        }

        /// <summary>
        /// Any difference between the version strings counts, not only a newer one; e.g. installed
        /// "2.1" against available "2.0" also reads as an update. Before a lookup succeeds
        /// AvailableVersion is "", so any non-empty installed version also counts as an update.
        /// </summary>
        public bool IsUpdateAvailable => ExistingInstallation != null
            ? AvailableVersion != ExistingInstallation?.AppFilesIndex?.Version
            : false;

        /// <summary>
        /// Same single-lookup scheme as the install page: callers arriving during a lookup only
        /// queue onDone, and the queue is taken and cleared together with the flag when it ends.
        /// </summary>
        public void UpdateAvailableVersions(Action onDone = null)
        {
            lock (_lookupLock)
            {
                _pendingOnDone += onDone;
                if (IsUpdatingAvailableVersions) return;
                IsUpdatingAvailableVersions = true;
            }
            ViewModelHelpers.StateChanged(Owner);
            Task.Run(async () =>
            {
                try
                {
                    // On failure the previous AvailableVersions is kept, but the error flag makes
                    // the page show "Error" and makes Continue retry.
                    AvailableVersions = await LatestVersions.Get();
                    ErrorGettingAvailableVersions = false;
                }
                catch (Exception e)
                {
                    ErrorGettingAvailableVersions = true;
                    AvailableVersionsError = e;
                }
                finally
                {
                    Action done;
                    lock (_lookupLock)
                    {
                        IsUpdatingAvailableVersions = false;
                        done = _pendingOnDone;
                        _pendingOnDone = null;
                    }
                    ViewModelHelpers.StateChanged(Owner);

                    done?.Invoke();
                }
            });
        }
    }
}
