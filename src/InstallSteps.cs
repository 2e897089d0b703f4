/*
 * Builds and runs ordered lists of install, uninstall, update and update-check steps for the
 * Evlavel app, either for one user or for the whole machine. Each public entry point first builds
 * the full step array, which fixes each step's flags and the task's done message. If any step
 * needs admin rights while the process lacks them, or must change the folder the running installer
 * lives in, the installer relaunches itself with equivalent arguments instead of running.
 * Otherwise RunSteps runs the steps in order on the task, weighting progress by each step's
 * estimated time. Later steps rely on state that earlier ones leave behind, such as the fetched
 * channel and the staged pending folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ZenleNix.Helpers;

namespace ZenleNix
{
    /// <summary>
    /// Every step here is an InstallStep that carries a message, a relative time estimate, flags
    /// for admin and self-modification, and an async body that gets a progress callback and a
    /// cancellation token.
    /// </summary>
    static class InstallSteps
    {
        /// <summary>
        /// When a channel is passed, its name is written into the new installation's properties
        /// before the steps are built, so an elevated relaunch carries the same channel.
        /// </summary>
        public static void StartInstall(TaskInfo task, InstallationInfo existingInstall, InstallationInfo newInstall, ChannelInfo channel = null)
        {
            if (channel != null)
            {
                newInstall.Properties.Channel = channel.Name;
            }
            var steps = GetInstallSteps(task, existingInstall, newInstall, channel).ToArray();
            // The steps are built in full first, so the admin check sees every step's
            // RequiresAdmin flag, including those for shortcuts and machine-wide cleanup.
            if (steps.Any(step => step.RequiresAdmin) && !HasAdmin)
            {
                // The relaunch repeats every choice as an explicit flag, and each Given* or
                // SetChannel flag is set to true. GetActionSteps then uses these values in the
                // elevated process and does not fall back to its defaults or to the existing
                // installation.
                Restart(new Args()
                {
                    Install = true,
                    WholeMachine = newInstall.IsForMachine,
                    SingleUser = newInstall.IsForUser,
                    GivenStartMenu = true,
                    StartMenu = newInstall.HasStartMenuShortcut,
                    GivenDesktop = true,
                    Desktop = newInstall.HasDesktopShortcut,
                    GivenLanguage = true,
                    Language = newInstall.Properties.Language,
                    ChannelName = newInstall.Properties.Channel,
                    SetChannel = true
                }, asAdmin: true, copyToTemp: false);
                // Nothing runs in this process after a relaunch, because Restart shuts the
                // application down.
                return;
            }
            // ResultingInstallation is set before any step runs, so it already points at the new
            // installation while the install is in progress.
            task.ResultingInstallation = newInstall;
            RunSteps(task, steps);
        }

        /// <summary>
        /// A lazy iterator, so the steps are only built when the caller enumerates them. When no
        /// channel is given, a first step fetches it, and the channel variable is captured by the
        /// closures, so later steps read the value that step assigns.
        /// </summary>
        private static IEnumerable<InstallStep> GetInstallSteps(TaskInfo task, InstallationInfo existingInstall, InstallationInfo newInstall, ChannelInfo channel = null)
        {
            // This check runs while the steps are being built, before any step has run. Because of
            // that, a caller whose channel variable is still null when it calls here always gets
            // the fetch step.
            if (channel == null)
            {
                yield return new InstallStep()
                {
                    EstimatedTime = 1,
                    Message = TextToTranslate.Create("Getting version info..."),
                    Task = async (setProgress, cancellationToken) =>
                    {
                        // Each of up to three attempts skips the fetch once an earlier attempt has
                        // set the channel, so a retry after a failure further on does not fetch
                        // twice.
                        await TryMultipleTimes(3, async () =>
                        {
                            if (channel == null)
                            {
                                // LatestVersions.Get returns the published versions, and the
                                // channel is picked by the name stored in the installation's
                                // properties. A name with no matching channel throws, which counts
                                // as a failed attempt.
                                channel = (await LatestVersions.Get()).GetChannel(newInstall.Properties.Channel);
                                if (channel == null)
                                {
                                    throw new InvalidOperationException("App channel not found");
                                }
                            }
                        });
                        // A fresh installation has no file index yet, so a placeholder holding
                        // only the version is created; ApplyAppFiles later replaces it with the
                        // index built from the copied files.
                        if (newInstall.AppFilesIndex == null)
                        {
                            newInstall.AppFilesIndex = new AppFilesInfo() { Version = channel.Version };
                        }
                    }
                };
            }
            // Before files are touched, the running app is asked to close. The main executable
            // path is then checked so that copying does not meet a locked file.
            yield return new InstallStep()
            {
                EstimatedTime = 10,
                Message = TextToTranslate.Create("Preparing to install..."),
                Task = async (setProgress, cancellationToken) =>
                {
                    await EnsureNotRunning(task);
                    // The check must come after EnsureNotRunning, because a closing app can hold
                    // the file until its process ends.
                    IOHelpers.EnsureNotLocked(Path.Combine(newInstall.AppFilesFolder, "Evlavel.exe"));
                }
            };
            // The channel is passed as a delegate rather than a value, so staging reads whatever
            // the version step stored when it actually runs.
            yield return StageAppFiles(newInstall, () => channel);
            // Staging must come before applying: StageAppFiles unzips into the pending directory,
            // and ApplyAppFiles copies from that same directory.
            yield return ApplyAppFiles(newInstall);
            yield return AddUninstallToRegistry(newInstall);
            yield return AddFileAssociation(newInstall);
            // Turning a shortcut option off adds a removal step, so a shortcut left from an
            // earlier install with a different choice is cleaned up.
            if (newInstall.HasStartMenuShortcut)
            {
                yield return AddStartMenuShortcut(newInstall);
            }
            else
            {
                yield return RemoveStartMenuShortcut(newInstall);
            }
            if (newInstall.HasDesktopShortcut)
            {
                yield return AddDesktopShortcut(newInstall);
            }
            else
            {
                yield return RemoveDesktopShortcut(newInstall);
            }
            // Verify only waits a second; it adds a short pause with its own message before the
            // cleanup steps.
            yield return Verify(newInstall);
            // Only one scope stays installed. A machine-wide install removes every per-user copy,
            // and a per-user install replacing a machine-wide one adds that installation's
            // uninstall steps. Those steps have removeAll set to false, so app data is kept.
            if (newInstall.IsForMachine)
            {
                yield return RemoveIndividualUserInstallations();
            }
            else if ((existingInstall?.IsForMachine) == true)
            {
                // The uninstall steps are added after the new files are in place, so the old
                // machine-wide copy is removed only once the per-user copy is installed.
                foreach (var step in GetUninstallSteps(task, existingInstall, false))
                {
                    yield return step;
                }
            }
        }

        /// <summary>
        /// removeAll also deletes the app data folders, as well as the program files, shortcuts and
        /// registry entries.
        /// </summary>
        public static void StartUninstall(TaskInfo task, InstallationInfo existingInstall, bool removeAll)
        {
            // This is a plain substring test: the installer counts as running from the install
            // folder whenever its assembly path contains the AppFilesFolder text.
            var isUninstallerRunningFromInstallDir = typeof(InstallSteps).Assembly.Location.Contains(existingInstall.AppFilesFolder);
            var steps = GetUninstallSteps(task, existingInstall, removeAll).ToArray();
            var requiresAdmin = steps.Any(step => step.RequiresAdmin);
            // An installer inside the folder it is about to delete must first copy itself to a
            // temporary location and relaunch from there. Continue is set so that the relaunched
            // process proceeds with the uninstall.
            if ((requiresAdmin && !HasAdmin) || isUninstallerRunningFromInstallDir)
            {
                Restart(new Args()
                {
                    Uninstall = true,
                    WholeMachine = existingInstall.IsForMachine,
                    RemoveAll = removeAll,
                    Continue = true,
                }, asAdmin: requiresAdmin, copyToTemp: isUninstallerRunningFromInstallDir);
                return;
            }
            RunSteps(task, steps);
        }

        /// <summary>
        /// The null check is inside the iterator, so it throws when the sequence is first
        /// enumerated, which is the ToArray call of the caller.
        /// </summary>
        private static IEnumerable<InstallStep> GetUninstallSteps(TaskInfo task, InstallationInfo existingInstall, bool removeAll)
        {
            if (existingInstall == null)
            {
                throw new InvalidOperationException("No existing installation found");
            }
            // The first step pauses a second on each side of closing the app and granting write
            // access to the app folder. Its tiny estimate keeps it from taking up visible
            // progress.
            yield return new InstallStep()
            {
                EstimatedTime = 0.01,
                Message = TextToTranslate.Create("Uninstalling..."),
                Task = async (setProgress, cancellationToken) =>
                {
                    await Task.Delay(1000);
                    await EnsureNotRunning(task);
                    IOHelpers.EnsureFullWriteAccess(existingInstall.AppFilesFolder);
                    await Task.Delay(1000);
                }
            };
            // Files are removed first; the shortcut removals are only added when the installation
            // recorded that it has those shortcuts.
            yield return RemoveAppFiles(existingInstall);
            if (existingInstall.HasDesktopShortcut)
            {
                yield return RemoveDesktopShortcut(existingInstall);
            }
            if (existingInstall.HasStartMenuShortcut)
            {
                yield return RemoveStartMenuShortcut(existingInstall);
            }
            yield return RemoveFileAssociations(existingInstall);
            // The Excel add-in removal never asks for admin rights, whatever the installation's
            // scope.
            yield return RemoveExcelAddIn(existingInstall);
            if (removeAll)
            {
                yield return DeleteAppDataFolders(existingInstall);
            }
            // The uninstall registry entry is removed last, so the installation stays listed until
            // the other steps have succeeded.
            yield return RemoveUninstallFromRegistry(existingInstall);
        }

        /// <summary>
        /// Runs the steps one after another on the task. Progress is shared out by EstimatedTime,
        /// and a failure in any step stops the rest.
        /// </summary>
        private static void RunSteps(TaskInfo task, InstallStep[] steps)
        {
            // totalEstimate is the sum of every step's estimate, and estimatedDone is the sum for
            // the steps already finished.
            double totalEstimate = 0, estimatedDone = 0;
            foreach (var step in steps)
            {
                totalEstimate += step.EstimatedTime;
            }
            // One token source serves the whole run; cancelling the task sets it, and steps see it
            // between steps or through the token they are given.
            var cts = new CancellationTokenSource();
            task.OnCancel = () =>
            {
                cts.Cancel();
            };
            // The body runs through task.Run, so StartInstall, StartUninstall and StartActionSteps
            // can return before the steps finish.
            task.Run(async () =>
            {
                try
                {
                    task.Message = TextToTranslate.Create("Loading...");
                    task.StatusChanged();
                    foreach (var step in steps)
                    {
                        // Cancellation is checked before each step starts, so a step already
                        // running only stops if it watches the token itself.
                        cts.Token.ThrowIfCancellationRequested();
                        Logging.Log("Starting step ... " + step.Message.Text);
                        task.Message = step.Message;
                        // Each step begins at the share of the total that the finished steps
                        // cover. For example, with estimates 1 and 10 done out of a total of 100,
                        // the next step starts at 11 percent.
                        task.Progress = 100 * estimatedDone / totalEstimate;
                        task.StatusChanged();
                        await step.Task((percentComplete) =>
                        {
                            // The step reports its own 0 to 100, which is scaled into its slice.
                            // For example, with estimatedDone 20, EstimatedTime 60 and a report of
                            // 50, progress is 100 × (20 + 30) / 100 = 50 percent.
                            task.Progress = 100 * (estimatedDone + (percentComplete / 100 * step.EstimatedTime)) / totalEstimate;
                            task.StatusChanged();
                        }, cts.Token);
                        estimatedDone += step.EstimatedTime;
                    }
                    // PendingDoneMessage is set by GetActionSteps while the step array is being
                    // built, so it already holds the action's specific message when the run ends.
                    task.Message = task.PendingDoneMessage ?? TextToTranslate.Create("Success!");
                    task.IsDone = true;
                    Logging.Log("Done with steps");
                }
                catch (Exception exc)
                {
                    // The exception is stored on the task for the UI and then rethrown, so
                    // task.Run also sees the failure.
                    task.Exception = exc;
                    throw;
                }
                finally
                {
                    // StatusChanged and OnDone fire on success and on failure alike, but only when
                    // an OnDone handler is registered.
                    if (task.OnDone != null)
                    {
                        task.StatusChanged();
                        task.OnDone?.Invoke();
                    }
                }
            });
        }

        /// <summary>
        /// Runs a command-line action. It relaunches when admin rights are missing, or when a step
        /// has to change the folder holding the running installer; in the second case it runs from
        /// a temporary copy.
        /// </summary>
        public static void StartActionSteps(TaskInfo task, Args actions)
        {
            var steps = GetActionSteps(task, actions).ToArray();
            var requiresAdmin = steps.Any(step => step.RequiresAdmin);
            // MustModifySelf is set by the steps that delete folders which can contain this
            // executable, such as the app files or the per-user data folder.
            var mustModifySelf = steps.Any(step => step.MustModifySelf);
            if ((requiresAdmin && !HasAdmin) || mustModifySelf)
            {
                Restart(actions, asAdmin: requiresAdmin, copyToTemp: mustModifySelf);
                return;
            }
            RunSteps(task, steps);
        }

        /// <summary>
        /// Turns the parsed arguments into steps by action key. As a lazy iterator, it only assigns
        /// each done message once the caller has enumerated past that action's steps.
        /// </summary>
        public static IEnumerable<InstallStep> GetActionSteps(TaskInfo task, Args actions)
        {
            bool getDeviceToken = actions.GetDeviceToken;
            bool activate = actions.Activate;
            bool getValues = actions.GetValues.Any();
            bool setValues = actions.SetValues.Any();
            // Only the action key decides the branch; the device-token, activation and value flags
            // read above play no part in the steps built here.
            var actionKey = actions.GetActionKey();

            if (actionKey == "install")
            {
                var existingInstall = InstallationInfo.GetCurrent();
                // An explicit whole-machine or single-user flag picks that scope. Otherwise the
                // current installation is used, and with none at all it falls back to a
                // single-user install.
                var newInstall = GetInstallationForArgs(actions);
                if (newInstall == null)
                {
                    newInstall = InstallationInfo.ForSingleUser();
                }
                // An explicit flag wins. Otherwise the choice is kept from an existing
                // installation of the same scope, and with no existing installation or a scope
                // change it defaults to true. With no existing install, the lifted comparison of
                // null to a bool gives false, so the default applies.
                if (actions.GivenStartMenu)
                {
                    newInstall.HasStartMenuShortcut = actions.StartMenu;
                }
                else if (existingInstall?.IsForMachine == newInstall.IsForMachine)
                {
                    newInstall.HasStartMenuShortcut = existingInstall.HasStartMenuShortcut;
                }
                else
                {
                    newInstall.HasStartMenuShortcut = true;
                }
                // Same precedence as the start-menu shortcut, except that the default is no
                // desktop shortcut.
                if (actions.GivenDesktop)
                {
                    newInstall.HasDesktopShortcut = actions.Desktop;
                }
                else if (existingInstall?.IsForMachine == newInstall.IsForMachine)
                {
                    newInstall.HasDesktopShortcut = existingInstall.HasDesktopShortcut;
                }
                else
                {
                    newInstall.HasDesktopShortcut = false;
                }
                // The language is stored in lower case; a null language given with the flag stays
                // null.
                if (actions.GivenLanguage)
                {
                    newInstall.Properties.Language = actions.Language?.ToLower();
                }
                if (actions.SetChannel)
                {
                    newInstall.Properties.Channel = actions.ChannelName;
                }
                // Passing a null channel makes GetInstallSteps add its own version-fetch step,
                // which uses the channel name stored in the properties.
                foreach (var step in GetInstallSteps(task, existingInstall, newInstall, null))
                {
                    yield return step;
                }
                task.PendingDoneMessage = TextToTranslate.Create("Completed installation");
            }
            else if (actionKey == "uninstall")
            {
                // For uninstall, GetUninstallSteps throws when this lookup finds no installation.
                var existingInstall = GetInstallationForArgs(actions);
                foreach (var step in GetUninstallSteps(task, existingInstall, actions.RemoveAll))
                {
                    yield return step;
                }
                task.PendingDoneMessage = TextToTranslate.Create("Finished uninstalling");
            }
            else if (actionKey == "check-update")
            {
                yield return CheckAvailableVersion(actions, task);
            }
            else if (actionKey == "apply-update")
            {
                // The existing installation is both the old and the new installation, so the
                // update keeps its scope, shortcuts, language and channel.
                var existingInstall = GetInstallationForArgs(actions);
                if (existingInstall == null)
                {
                    throw new InvalidOperationException("Existing installation not found");
                }
                // channel is set by the check step when it runs. The whole step list is built
                // earlier by ToArray, so it is still null at the GetInstallSteps call below.
                ChannelInfo channel = null;
                yield return new InstallStep()
                {
                    Message = TextToTranslate.Create("Checking available version..."),
                    EstimatedTime = 1,
                    RequiresAdmin = false,
                    Task = async (setProgress, cancellationToken) =>
                    {
                        bool isUpToDate = false;
                        // Up to three attempts; each attempt fetches the versions again and picks
                        // the installation's channel.
                        await TryMultipleTimes(3, async () =>
                        {
                            var latest = await LatestVersions.Get();
                            channel = latest.GetChannel(existingInstall.Properties.Channel);
                            // A missing channel counts as up to date, as does a version equal to
                            // the installed file index. A null index never equals a real version,
                            // so an installation without one always looks out of date.
                            isUpToDate = channel == null || (channel.Version == existingInstall.AppFilesIndex?.Version);
                        });
                        // When up to date, the step throws, so RunSteps records the exception and
                        // none of the install steps run.
                        if (isUpToDate)
                        {
                            throw new InvalidOperationException();
                        }
                    }
                };
                // Because channel is still null here, the install steps begin with their own
                // "Getting version info" fetch.
                foreach (var step in GetInstallSteps(task, existingInstall, existingInstall, channel))
                {
                    yield return step;
                }
                task.PendingDoneMessage = TextToTranslate.Create("Finished updating");
            }
            else
            {
                throw new InvalidOperationException("Invalid process args");
            }
            // Every action except the update check ends with a step that reads the installation on
            // disk again, so the task reports the state left behind and not the object built
            // beforehand.
            if (actionKey != "check-update")
            {
                yield return new InstallStep()
                {
                    EstimatedTime = 0.001,
                    Message = TextToTranslate.Create("Finishing..."),
                    Task = (setProgress, cancellationToken) =>
                    {
                        task.ResultingInstallation = InstallationInfo.GetCurrent();
                        return Task.CompletedTask;
                    }
                };
            }
        }

        /// <summary>
        /// The scope flags are checked in order, so WholeMachine wins when both are set; with
        /// neither set, the current installation is used, which may be null.
        /// </summary>
        private static InstallationInfo GetInstallationForArgs(Args actions)
        {
            if (actions.WholeMachine)
            {
                return InstallationInfo.ForWholeMachine();
            }
            if (actions.SingleUser)
            {
                return InstallationInfo.ForSingleUser();
            }
            return InstallationInfo.GetCurrent();
        }

        private static async Task Test(Action<double> setProgress, double time, CancellationToken cancellationToken)
        {
            double elapsed = 0;
            while (elapsed < time)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Delay(100);
                elapsed += 0.1;
                setProgress(elapsed / time * 100);
            }
        }

        /// <summary>
        /// True when the current Windows token is in the built-in Administrators role. Under User
        /// Account Control, an unelevated process of an admin user is usually not in that role, so
        /// it reads false.
        /// </summary>
        public static bool HasAdmin
        {
            get
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    var principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
        }

        /// <summary>
        /// Schedules a new instance of the installer with the given arguments, then shuts this
        /// application down. The new process is started from Program.OnExit, so it starts after
        /// this one begins exiting.
        /// </summary>
        private static void Restart(Args args, bool asAdmin, bool copyToTemp)
        {
            // A hidden run cannot show an elevation prompt, so a restart that needs admin rights
            // fails with an error instead.
            if (App.IsHidden)
            {
                if (asAdmin)
                {
                    throw new InvalidOperationException("Admin access required");
                }
            }
            // Restarts are counted across relaunches through the arguments; at five, further
            // relaunches are refused, so a step that keeps requesting a restart cannot loop for
            // ever.
            if (Program.Restarts >= 5)
            {
                throw new InvalidOperationException("Too many installer restarts");
            }
            // The relaunched process logs to the same log file unless the caller gave another
            // path.
            args.Restarts = Program.Restarts + 1;
            if (args.LogPath == null)
            {
                args.LogPath = Logging.LogPath;
            }
            Logging.Log("Restarting installer with args: " + Args.EscapeArguments(args.ToCommandLineArgs()));
            // The launch happens on exit, because a process running from the install folder, or
            // still holding files there, must be gone before the new instance changes those files.
            Program.OnExit = () =>
            {
                // A temporary copy lets the new instance delete or replace the folder that held
                // this executable. Its working directory is the user profile, so it does not keep
                // the install folder in use.
                if (copyToTemp)
                {
                    var exePath = Helpers.RunningFromTemp.CopyToTempAndGetPath();
                    if (asAdmin)
                    {
                        // The "runas" verb asks Windows to start the process elevated, which
                        // normally shows the User Account Control prompt.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                        {
                            FileName = exePath,
                            Arguments = Args.EscapeArguments(args.ToCommandLineArgs()),
                            Verb = "runas",
                            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        });
                    }
                    else
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                        {
                            FileName = exePath,
                            Arguments = Args.EscapeArguments(args.ToCommandLineArgs()),
                            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        });
                    }
                }
                else
                {
                    // Without a copy, the same assembly is started again in the current working
                    // directory.
                    var exePath = typeof(InstallSteps).Assembly.Location;
                    if (asAdmin)
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                        {
                            FileName = exePath,
                            Arguments = Args.EscapeArguments(args.ToCommandLineArgs()),
                            Verb = "runas",
                            WorkingDirectory = Environment.CurrentDirectory,
                        });
                    }
                    else
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                        {
                            FileName = exePath,
                            Arguments = Args.EscapeArguments(args.ToCommandLineArgs()),
                            WorkingDirectory = Environment.CurrentDirectory,
                        });
                    }
                }
            };
            // Shutdown must run on the WPF dispatcher thread, so it is marshalled there.
            WpfHelpers.WithUIThread(() => Application.Current.Shutdown());
        }

        /// <summary>
        /// Returns once the app is closed. It asks the user first unless LaunchOnDone shows consent
        /// was already given, then closes the app and waits about one second for it to exit.
        /// </summary>
        private static async Task EnsureNotRunning(TaskInfo taskInfo)
        {
            if (IsAppOpen())
            {
                if (taskInfo.LaunchOnDone)
                {
                    // there's already been confirmation
                }
                else
                {
                    // When the user declines, or there is no main window to show the dialog,
                    // ConfirmRestartApp returns false and the step fails.
                    if (!await ConfirmRestartApp())
                    {
                        throw new InvalidOperationException("Please make sure that Evlavel is not running before continuing");
                    }
                }
                // The app is asked to shut down through its client connection, which saves its
                // workspace state.
                await Helpers.AppClient.ShutdownWithWorkspaceState();
                // The app is polled ten times at 100 ms intervals, so the wait stops early once
                // the app has exited.
                foreach (var i in Enumerable.Range(1, 10))
                {
                    if (!IsAppOpen())
                    {
                        break;
                    }
                    await Task.Delay(100);
                }
                // If the app is still open after the wait, the step fails rather than copying over
                // or deleting files in use.
                if (IsAppOpen())
                {
                    throw new InvalidOperationException("Please make sure that Evlavel is not running before continuing");
                }
            }
        }

        /// <summary>
        /// Shows the restart confirmation on the UI thread and returns true only when the dialog
        /// closes with a true result.
        /// </summary>
        private static async Task<bool> ConfirmRestartApp()
        {
            bool result = false;
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // With no main window, for example in a hidden run, no dialog is shown and the
                // result stays false.
                if (Application.Current.MainWindow == null)
                {
                    return;
                }
                var dialog = new Pages.ConfirmRestart();
                if (dialog.ShowDialog().GetValueOrDefault())
                {
                    result = true;
                }
            });
            return result;
        }

        /// <summary>
        /// The app counts as open when its pipe server answers, or when another process holds the
        /// named mutex it uses.
        /// </summary>
        public static bool IsAppOpen()
        {
            if (Helpers.AppClient.IsPipeServerOpen())
            {
                return true;
            }
            // A named mutex is shared across processes. If it cannot be acquired within 1 ms,
            // another process owns it, so the app is running.
            var mutex = new Mutex(false, "Evlavel.exe");
            try
            {
                // When the wait succeeds, this process now owns the mutex, so it releases it at
                // once; otherwise the app would see it as held.
                if (!mutex.WaitOne(1))
                {
                    return true;
                }
                mutex.ReleaseMutex();
            }
            finally
            {
#pragma warning disable CA1416 // Validate platform compatibility
                mutex?.Close();
#pragma warning restore CA1416 // Validate platform compatibility
                mutex = null;
                GC.Collect();
            }
            return false;
        }

        private static void EnsureFullWriteAccess(string path)
        {
        }

        /// <summary>
        /// Downloads the channel's package to a temporary file with up to three tries, then unzips
        /// it into the shared pending directory and deletes the download. Download progress fills 0
        /// to 90 percent of this step, and 95 is set before unzipping.
        /// </summary>
        private static InstallStep StageAppFiles(InstallationInfo installation, Func<ChannelInfo> getChannel)
        {
            return new InstallStep()
            {
                Message = TextToTranslate.Create("Staging app files..."),
                EstimatedTime = 60,
                RequiresAdmin = false,
                Task = async (setProgress, cancellationToken) =>
                {
                    var channel = getChannel();
                    // The channel is read only now, after the version step has run, so getChannel
                    // returns the fetched channel and not null.
                    var tempPath = IOHelpers.GetTempDownloadPath(channel.Path);

                    await TryMultipleTimes(3, async () =>
                    {
                        // ProgressBetween maps the download's 0 to 100 onto 0 to 90; for example,
                        // a report of 50 becomes 45.
                        await IOHelpers.Download(channel.Path, tempPath, ProgressBetween(setProgress, 0, 90), cancellationToken);
                    });

                    // The same pending directory is read by ApplyAppFiles, which is why staging
                    // has to run first.
                    var tempUnzip = IOHelpers.GetPendingDirectory();
                    setProgress(95);
                    IOHelpers.Unzip(tempPath, tempUnzip);
                    IOHelpers.DeleteFile(tempPath);
                }
            };
        }

        /// <summary>
        /// Replaces the contents of the install folder with the staged files and writes
        /// install.json. This needs admin rights for a machine-wide install.
        /// </summary>
        private static InstallStep ApplyAppFiles(InstallationInfo installation)
        {
            return new InstallStep()
            {
                Message = TextToTranslate.Create("Copying app files..."),
                EstimatedTime = 5,
                RequiresAdmin = installation.IsForMachine,
                Task = async (setProgress, cancellationToken) =>
                {
                    // The install date is stored in the round-trip "o" format, so it can be parsed
                    // back exactly.
                    installation.Properties.InstallDate = DateTime.Now.ToString("o");
                    
                    var tempUnzip = IOHelpers.GetPendingDirectory();

                    // restoreOnException asks ClearFolderContents to put the old files back if
                    // clearing fails, so a failure partway through does not leave a half-emptied
                    // folder.
                    IOHelpers.ClearFolderContents(installation.AppFilesFolder, restoreOnException: true);
                    IOHelpers.CopyFolderContents(tempUnzip, installation.AppFilesFolder);
                    // install.json holds the serialized properties, including the channel,
                    // language and install date set earlier.
                    IOHelpers.SaveFile(Path.Combine(installation.AppFilesFolder, "install.json"),
                        Helpers.Json.Serialize(installation.Properties));
                    IOHelpers.DeleteFolder(tempUnzip);
                    // The index is rebuilt from the copied folder, replacing the placeholder from
                    // the version step, so later update checks compare against the installed
                    // version.
                    installation.AppFilesIndex = AppFilesInfo.FromFolder(installation.AppFilesFolder);
                }
            };
        }

        /// <summary>
        /// Clears the app folder and then tries to delete the folder itself. MustModifySelf is set
        /// when the running assembly path contains the folder path, which forces a relaunch from a
        /// temporary copy.
        /// </summary>
        private static InstallStep RemoveAppFiles(InstallationInfo installation)
        {
            return new InstallStep()
            {
                Message = TextToTranslate.Create("Removing app files..."),
                EstimatedTime = 5,
                RequiresAdmin = installation.IsForMachine,
                MustModifySelf = typeof(InstallSteps).Assembly.Location.Contains(installation.AppFilesFolder),
                Task = async (setProgress, cancellationToken) =>
                {
                    IOHelpers.ClearFolderContents(installation.AppFilesFolder, restoreOnException: true);
                    try
                    {
                        IOHelpers.DeleteFolder(installation.AppFilesFolder);
                    }
                    catch (Exception ex)
                    {
                        // If the now empty folder cannot be deleted, this is reported as
                        // non-critical and the uninstall goes on.
                        Program.HandleNonCriticalError(ex);
                    }
                }
            };
        }

        /// <summary>
        /// Every registry, association and shortcut step below needs admin rights exactly when the
        /// installation is machine-wide.
        /// </summary>
        private static InstallStep AddUninstallToRegistry(InstallationInfo installation)
        {
            return new InstallStep()
            {
                Message = TextToTranslate.Create("Installing application..."),
                EstimatedTime = 1,
                RequiresAdmin = installation.IsForMachine,
                Task = async (setProgress, cancellationToken) =>
                {
                    Helpers.RegistryListing.AddUninstallToRegistry(installation);
                }
            };
        }

        private static InstallStep RemoveUninstallFromRegistry(InstallationInfo installation)
        {
            return new InstallStep()
            {
                Message = TextToTranslate.Create("Uninstalling application..."),
                EstimatedTime = 1,
                RequiresAdmin = installation.IsForMachine,
                Task = async (setProgress, cancellationToken) =>
                {
                    Helpers.RegistryListing.RemoveUninstallFromRegistry(installation);
                }
            };
        }

        private static InstallStep AddFileAssociation(InstallationInfo installation)
        {
            return new InstallStep()
            {
                Message = TextToTranslate.Create("Installing application..."),
                EstimatedTime = 1,
                RequiresAdmin = installation.IsForMachine,
                Task = async (setProgress, cancellationToken) =>
                {
                    Helpers.FileAssociations.AddFileAssociation(installation);
                }
            };
        }

        private static InstallStep RemoveFileAssociations(InstallationInfo installation)
        {
            return new InstallStep()
            {
                Message = TextToTranslate.Create("Uninstalling application..."),
                EstimatedTime = 1,
                RequiresAdmin = installation.IsForMachine,
                Task = async (setProgress, cancellationToken) =>
                {
                    Helpers.FileAssociations.RemoveFileAssociation(installation);
                }
            };
        }

        private static InstallStep AddStartMenuShortcut(InstallationInfo installation)
        {
            return new InstallStep()
            {
                Message = TextToTranslate.Create("Creating shortcuts..."),
                EstimatedTime = 1,
                RequiresAdmin = installation.IsForMachine,
                Task = async (setProgress, cancellationToken) =>
                {
                    Helpers.Shortcuts.CreateStartMenuShortcut(installation);
                }
            };
        }
        
        private static InstallStep RemoveStartMenuShortcut(InstallationInfo installation)
        {
            return new InstallStep()
            {
                Message = TextToTranslate.Create("Removing shortcuts..."),
                EstimatedTime = 1,
                RequiresAdmin = installation.IsForMachine,
                Task = async (setProgress, cancellationToken) =>
                {
                    Helpers.Shortcuts.RemoveStartMenuShortcut(installation);
                }
            };
        }

        private static InstallStep AddDesktopShortcut(InstallationInfo installation)
        {
            return new InstallStep()
            {
                Message = TextToTranslate.Create("Creating shortcuts..."),
                EstimatedTime = 1,
                RequiresAdmin = installation.IsForMachine,
                Task = async (setProgress, cancellationToken) =>
                {
                    Helpers.Shortcuts.CreateDesktopShortcut(installation);
                }
            };
        }

        private static InstallStep RemoveDesktopShortcut(InstallationInfo installation)
        {
            return new InstallStep()
            {
                Message = TextToTranslate.Create("Removing shortcuts..."),
                EstimatedTime = 1,
                RequiresAdmin = installation.IsForMachine,
                Task = async (setProgress, cancellationToken) =>
                {
                    Helpers.Shortcuts.RemoveDesktopShortcut(installation);
                }
            };
        }

        /// <summary>
        /// The Excel add-in removal has no admin requirement, so it never triggers an elevated
        /// relaunch by itself.
        /// </summary>
        private static InstallStep RemoveExcelAddIn(InstallationInfo installation)
        {
            return new InstallStep()
            {
                Message = TextToTranslate.Create("Uninstalling..."),
                EstimatedTime = 1,
                RequiresAdmin = false,
                Task = async (setProgress, cancellationToken) =>
                {
                    Helpers.ExcelAddIn.RemoveExcelAddIn(installation);
                }
            };
        }

        /// <summary>
        /// Removes each user's own installation after a machine-wide install: their appfiles
        /// folder, their shortcuts, and the per-user registry and file-association entries. It
        /// always requires admin rights, since it writes into other users' profiles.
        /// </summary>
        private static InstallStep RemoveIndividualUserInstallations()
        {
            return new InstallStep()
            {
                Message = TextToTranslate.Create("Removing app files..."),
                RequiresAdmin = true,
                EstimatedTime = 1,
                MustModifySelf = typeof(InstallSteps).Assembly.Location.Contains(@"AppData\Local\Evlavel\appfiles"),
                Task = async (setProgress, cancellationToken) =>
                {
                    // The outer catch makes the whole step non-critical, so a failure here never
                    // fails the install.
                    try
                    {
                        // delete individual user installations
                        foreach (var userFolder in GetUserProfileDirectories(false))
                        {
                            Logging.Log("Removing individual files at " + userFolder);
                            // Each profile is handled separately, so one profile that cannot be
                            // cleaned does not stop the others.
                            try
                            {
                                IOHelpers.DeleteFolder(Path.Combine(userFolder, "AppData", "Local", "Evlavel", "appfiles"));
                                Helpers.Shortcuts.RemoveDesktopShortcut(userFolder);
                                Helpers.Shortcuts.RemoveStartMenuShortcut(userFolder);
                            }
                            catch (Exception exc)
                            {
                                Program.HandleNonCriticalError(exc);
                            }
                        }
                        // The registry and association entries are removed once for all users,
                        // after the per-profile loop.
                        Helpers.RegistryListing.RemoveUninstallFromRegistryForUsers();
                        Helpers.FileAssociations.RemoveFileAssociationForUsers();
                    }
                    catch (Exception ex)
                    {
                        Program.HandleNonCriticalError(ex);
                    }
                }
            };
        }

        /// <summary>
        /// Deletes app data as well as program files, for a full removal.
        /// </summary>
        private static InstallStep DeleteAppDataFolders(InstallationInfo installation)
        {
            return new InstallStep()
            {
                Message = TextToTranslate.Create("Deleting files..."),
                EstimatedTime = 1,
                RequiresAdmin = installation.IsForMachine,
                MustModifySelf = typeof(InstallSteps).Assembly.Location.Contains(@"AppData\Local\Evlavel"),
                Task = async (setProgress, cancellationToken) =>
                {
                    // A machine-wide uninstall deletes the Evlavel local app data folder in every
                    // profile, shared ones included, and carries on past failures. A per-user
                    // uninstall deletes only the current user's folder, and any failure there
                    // fails the step.
                    if (installation.IsForMachine)
                    {
                        foreach (var userFolder in GetUserProfileDirectories(true))
                        {
                            try
                            {
                                IOHelpers.DeleteFolder(Path.Combine(userFolder, "AppData", "Local", "Evlavel"));
                            }
                            catch (Exception exc)
                            {
                                Program.HandleNonCriticalError(exc);
                            }
                        }
                    }
                    else
                    {
                        IOHelpers.DeleteFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evlavel"));
                    }
                }
            };
        }

        /// <summary>
        /// Lists the folders next to the current user's profile, taken to be the other profiles.
        /// "Public" and "All Users" are returned only when includeShared is true.
        /// </summary>
        private static IEnumerable<string> GetUserProfileDirectories(bool includeShared)
        {
            // The parent of the profile path is the users folder; for example, C:\Users\name gives
            // C:\Users.
            string usersFolder = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            foreach (var dir in Directory.EnumerateDirectories(usersFolder))
            {
                var name = Path.GetFileName(dir);
                // Name matching is exact and case-sensitive.
                if (name == "Public" || name == "All Users")
                {
                    if (includeShared)
                    {
                        yield return dir;
                    }
                }
                else
                {
                    yield return dir;
                }
            }
        }
        
        /// <summary>
        /// A fixed one-second pause with a "Verifying..." message; it checks nothing.
        /// </summary>
        private static InstallStep Verify(InstallationInfo installation)
        {
            return new InstallStep()
            {
                Message = TextToTranslate.Create("Verifying..."),
                EstimatedTime = 1,
                RequiresAdmin = false,
                Task = async (setProgress, cancellationToken) =>
                {
                    await Task.Delay(1000);
                }
            };
        }

        /// <summary>
        /// Checks the channel of the chosen installation and reports the result twice: a line
        /// written to standard output for callers, and the task's done message. When a newer
        /// version exists, it also sets OfferToInstallUpdate.
        /// </summary>
        private static InstallStep CheckAvailableVersion(Args actions, TaskInfo task)
        {
            return new InstallStep()
            {
                Message = TextToTranslate.Create("Checking available version..."),
                EstimatedTime = 1,
                RequiresAdmin = false,
                Task = async (setProgress, cancellationToken) =>
                {
                    await TryMultipleTimes(3, async () =>
                    {
                        // The installation is looked up inside the retried block, so a missing
                        // installation is tried three times before the error comes through.
                        var installation = GetInstallationForArgs(actions);
                        if (installation == null)
                        {
                            throw new InvalidOperationException("Existing installation not found");
                        }
                        var versionInfo = await LatestVersions.Get();
                        var channel = versionInfo.GetChannel(installation.Properties.Channel);

                        // A missing channel, or a version equal to the installed one, means no
                        // update.
                        if (channel == null || channel.Version == installation.AppFilesIndex?.Version)
                        {
                            Program.OutputLineImmediate("Available Version: none");
                            // On the stable channel, a beta version that differs from the
                            // installed one, whether newer or not, adds a hint to switch to the
                            // beta channel.
                            if (channel?.Name?.ToLower() == "stable" && versionInfo.GetChannel("beta") is ChannelInfo beta && beta.Version != installation.AppFilesIndex?.Version)
                            {
                                task.PendingDoneMessage = TextToTranslate.Create("No app update was found, although a new preview version is available on the beta channel. To change to the beta channel, click '{0}'.", TextToTranslate.Create("Manage Installation"));
                            }
                            else
                            {
                                task.PendingDoneMessage = TextToTranslate.Create("No app update was found.");
                            }
                        }
                        else
                        {
                            // The raw version string goes to output, and the done message includes
                            // it too.
                            Program.OutputLineImmediate("Available Version: " + channel.Version);
                            task.PendingDoneMessage = TextToTranslate.Create("A newer version {0} is available.", channel.Version);
                            task.OfferToInstallUpdate = true;
                        }
                    });
                }
            };
        }

        /// <summary>
        /// Runs the action up to attempts times and waits one second after each failure. The last
        /// failure is rethrown after that wait. For attempts = 3: fail, wait, fail, wait, fail,
        /// wait, then throw. With attempts of zero or less, the action never runs.
        /// </summary>
        private static async Task TryMultipleTimes(int attempts, Func<Task> task)
        {
            int attemptsRemaining = attempts;
            while (attemptsRemaining > 0)
            {
                try
                {
                    await task();
                    break;
                }
                catch
                {
                    // wait a second and retry
                    await Task.Delay(1000);
                    // The counter only goes down on failure; a success leaves the loop through
                    // break.
                    attemptsRemaining--;
                    if (attemptsRemaining == 0)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Maps a callback's 0 to 100 onto the range from..to of the outer callback. Example: from
        /// 0, to 90, progress 50 gives 0 + 0.5 × 90 = 45.
        /// </summary>
        private static Action<double> ProgressBetween(Action<double> setProgress, double from, double to)
        {
            return (progress) => setProgress(from + (progress / 100 * (to - from)));
        }
    }
}
