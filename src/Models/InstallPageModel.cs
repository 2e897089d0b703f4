/*
 * Holds the choices of the first-time install page and turns them into an install task. The
 * constructor starts a background lookup of available versions; Continue waits for that lookup, or
 * retries it once after a failure, then builds an InstallationInfo from the chosen options and
 * hands a TaskInfo whose OnStart calls StartInstall to Parent.StartTask. Lookup state is shared
 * between the UI thread and pool threads, with _lookupLock guarding the in-progress flag and the
 * queued callbacks.
 */
using System;
using System.Threading.Tasks;

namespace ZenleNix.Models
{
    public class InstallPageModel
    {
        public InstallPageModel()
        {
            UpdateAvailableVersions();
        }

        public string Channel { get; set; } = "Stable";

        public bool ForAllUsers { get; set; }

        public bool AddStartMenuShortcut { get; set; } = true;

        public bool AddDesktopShortcut { get; set; }

        public MainWindowModel Parent { get; set; }
        public Pages.InstallPage Owner { get; set; }

        public void Continue()
        {
            Task.Run(async () =>
            {
                try
                {
                    // A missing or failed lookup is retried once here; if a lookup is already
                    // running, this waits for it to end.
                    if (AvailableVersions == null || ErrorGettingAvailableVersions == true)
                    {
                        var promise = new TaskCompletionSource<object>();
                        UpdateAvailableVersions(() => promise.TrySetResult(null));
                        await promise.Task;
                    }
                    // Checked again because the retried lookup may also have failed; its exception
                    // message is reused.
                    if (ErrorGettingAvailableVersions == true)
                    {
                        throw new InvalidOperationException(AvailableVersionsError?.Message ?? "Error checking for latest version");
                    }

                    var channel = GetChannel();
                    if (channel == null)
                    {
                        throw new InvalidOperationException("No package found to install");
                    }

                    var installInfo = ForAllUsers ? InstallationInfo.ForWholeMachine() : InstallationInfo.ForSingleUser();
                    installInfo.HasDesktopShortcut = AddDesktopShortcut;
                    installInfo.HasStartMenuShortcut = AddStartMenuShortcut;
                    installInfo.Properties.Language = Translations.CurrentLanguage?.Key ?? "en";

                    var task = new TaskInfo();
                    // No existing installation is passed; MainWindowModel.Init only shows this
                    // page when none was found.
                    task.OnStart = () => InstallSteps.StartInstall(task, null, installInfo, channel);

                    Parent.StartTask(task);
                }
                catch (Exception e)
                {
                    // This runs on a pool thread after Continue has returned, so errors go to
                    // Program.HandleError instead of a caller.
                    Program.HandleError(e);
                }
            });
        }
        public bool IsUpdatingAvailableVersions { get; private set; }
        public bool ErrorGettingAvailableVersions { get; set; }
        public Exception AvailableVersionsError { get; set; }

        internal LatestVersions AvailableVersions { get; set; }

        private readonly object _lookupLock = new object();
        /// <summary>
        /// Callbacks queued during the current lookup, combined into one multicast delegate and
        /// cleared when the lookup ends.
        /// </summary>
        private Action _pendingOnDone;

        /// <summary>
        /// Empty while no lookup has succeeded or when the selected channel is missing from the
        /// results.
        /// </summary>
        public string AvailableVersion => GetChannel()?.Version ?? "";

        private ChannelInfo GetChannel()
        {
            return AvailableVersions?.GetChannel(Channel);
        }

        public void UpdateAvailableVersions(Action onDone = null)
        {
            // Only one lookup runs at a time; a second call made during a lookup has its onDone
            // callback run when that lookup ends.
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
                    AvailableVersions = await LatestVersions.Get();
                    // Reset on success so a later Continue no longer retries.
                    ErrorGettingAvailableVersions = false;
                }
                catch (Exception e)
                {
                    ErrorGettingAvailableVersions = true;
                    AvailableVersionsError = e;
                }
                finally
                {
                    // Clearing the flag and taking the callbacks in one locked step means a caller
                    // either joins this lookup and is invoked here, or sees the flag off and
                    // starts a new lookup; no callback is dropped.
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
