/*
 * Drives whole install, update and uninstall jobs from command-line arguments, each test starting
 * from a fresh temp folder and a versions list with 1.0.0 on Stable and 1.1.0-beta on Beta. RunJob
 * builds a TaskInfo, starts it and blocks until the task reports that it is done. Tests then check
 * the installed files, InstallationInfo and registry keys, and Dispose removes the keys and the
 * folder. The packages hold the Evlavel.exe from the test output, which serves the named pipe, so
 * the update test can close a running app through AppClient.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;
using ZenleNix.Helpers;

namespace ZenleNix.Tests
{
    /// <summary>
    /// Runs the command-line jobs as the program does (Args, then InstallSteps.StartActionSteps with
    /// a TaskInfo), against a versions list and app packages made in a temp folder, which is also
    /// %LOCALAPPDATA% (XDG_DATA_HOME under Mono).
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// The per-user uninstall listing that the installer writes and that Dispose removes.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Evlavel";
        /// <summary>
        /// Excel's add-in options, where the uninstall test plants entries.
        /// </summary>
        private const string ExcelOptionsKey = @"Software\Microsoft\Office\16.0\Excel\Options";

        /// <summary>
        /// A new folder for each test instance, so leftovers from one test never reach the next.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "zenlenix-tests-" + Guid.NewGuid().ToString("N"));

        public JobTests()
        {
            Directory.CreateDirectory(root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
            // LatestVersions.Address is static, so every instance points it at its own file.
            LatestVersions.Address = Path.Combine(root, "versions.json");
            // A plain install therefore gets 1.0.0, and --channel Beta gets 1.1.0-beta.
            PublishVersions("1.0.0", "1.1.0-beta");
        }

        public void Dispose()
        {
            // TrustCertificate sets a process-wide callback, which is cleared here so it does not
            // reach later tests.
            ServicePointManager.ServerCertificateValidationCallback = null;
            // The false argument makes a missing key not an error, as the uninstall test may
            // already have removed it.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\.bpad", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\Evlavel.File", false);
            // The whole 16.0 tree goes, because the uninstall test creates it with CreateSubKey.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Office\16.0", false);
            Directory.Delete(root, true);
        }

        /// <summary>
        /// The install folder that the assertions expect inside root.
        /// </summary>
        private string AppFolder => Path.Combine(root, "Evlavel", "appfiles");

        /// <summary>
        /// Writes the versions list with a package for each channel's version.
        /// </summary>
        private void PublishVersions(string stable, string beta, string stablePath = null)
        {
            // The JSON is built by concatenation, so backslashes in Windows paths are doubled.
            // stablePath lets a test point Stable at an https address instead of a local zip.
            File.WriteAllText(LatestVersions.Address, "{\"channels\": ["
                + "{\"name\": \"Stable\", \"version\": \"" + stable + "\", \"path\": \"" + (stablePath ?? MakePackage(stable)).Replace("\\", "\\\\") + "\"},"
                + "{\"name\": \"Beta\", \"version\": \"" + beta + "\", \"path\": \"" + MakePackage(beta).Replace("\\", "\\\\") + "\"}]}");
        }

        private string MakePackage(string version)
        {
            var zipPath = Path.Combine(root, "evlavel-" + version + ".zip");
            // The same version is published several times, and both File.Copy and
            // CreateFromDirectory throw when their target already exists, so an existing zip is
            // reused.
            if (!File.Exists(zipPath))
            {
                var folder = Path.Combine(root, "package-" + version);
                Directory.CreateDirectory(folder);
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Evlavel.exe"), Path.Combine(folder, "Evlavel.exe"));
                // The installation reads this version back, and the tests check it through
                // AppFilesIndex.Version.
                File.WriteAllText(Path.Combine(folder, "index.json"), "{\"version\": \"" + version + "\"}");
                ZipFile.CreateFromDirectory(folder, zipPath);
            }
            return zipPath;
        }

        /// <summary>
        /// What MainWindowModel.RunActions does, without ExitOnDone; waits for the task to end.
        /// </summary>
        private static TaskInfo RunJob(params string[] commandLine)
        {
            // Parse throws on bad arguments, and StartActionSteps can throw synchronously. Both
            // exceptions come straight out of RunJob, which some tests rely on.
            var actions = Args.Parse(commandLine);
            var task = new TaskInfo() { LaunchOnDone = actions.LaunchWhenDone };
            task.OnStart = () => InstallSteps.StartActionSteps(task, actions);
            StartAndWait(task, () =>
            {
                task.Reset();
                task.OnStart();
            });
            return task;
        }

        private static void StartAndWait(TaskInfo task, Action start)
        {
            var done = new ManualResetEventSlim();
            // The handler is attached before start(), so a task that finishes inside start() still
            // sets done.
            task.OnStatusChanged = () =>
            {
                if (task.IsDone)
                {
                    done.Set();
                }
            };
            start();
            // A stuck task fails the test after 60 seconds instead of hanging the run.
            Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "The task did not end");
        }

        private static void AssertSucceeded(TaskInfo task)
        {
            Assert.Null(task.Exception);
            Assert.True(task.IsDone);
        }

        private static string CheckUpdate(out TaskInfo task)
        {
            var output = new StringWriter();
            var console = Console.Out;
            // Console.Out is process-wide, so it is swapped only around the job and restored in
            // finally even when RunJob throws.
            Console.SetOut(output);
            try
            {
                task = RunJob("--check-update");
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString().Trim();
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms and fails the test after 30 seconds.
            var deadline = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "Timed out");
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void InstallsForThisUserFromTheGivenChannel()
        {
            // A per-user install from Beta, in French, without shortcuts.
            var task = RunJob("--install", "--single-user", "--no-start-menu", "--no-desktop", "--language", "fr", "--channel", "Beta");

            AssertSucceeded(task);
            // The message is compared with its English text, although --language fr was given.
            Assert.Equal("Completed installation", task.Message.Text);
            Assert.True(File.Exists(Path.Combine(AppFolder, "Evlavel.exe")));
            var installation = InstallationInfo.GetCurrent();
            Assert.NotNull(installation);
            Assert.True(installation.IsForUser);
            Assert.Equal(AppFolder, installation.AppFilesFolder);
            Assert.Equal("1.1.0-beta", installation.AppFilesIndex.Version);
            Assert.Equal("Beta", installation.Properties.Channel);
            Assert.Equal("fr", installation.Properties.Language);
            Assert.False(installation.HasStartMenuShortcut);
            Assert.True(task.MayLaunchApp);
            using (var listing = Registry.CurrentUser.OpenSubKey(UninstallKey))
            {
                Assert.Equal("1.1.0-beta", listing.GetValue("DisplayVersion"));
                Assert.Equal(AppFolder, listing.GetValue("InstallLocation"));
                Assert.EndsWith("ZenleNix.exe --uninstall", (string)listing.GetValue("UninstallString"));
            }
            using (var association = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.bpad"))
            {
                // GetValue("") reads the key's default value, which maps the .bpad extension to
                // Evlavel.File.
                Assert.Equal("Evlavel.File", association.GetValue(""));
            }

            // From an https address: a package sent with no stated length installs; one cut short
            // fails and leaves the installation as it was.
            HttpsServer.TrustCertificate();
            // The 1.0.1 package is made locally and its bytes are served over https.
            var package = File.ReadAllBytes(MakePackage("1.0.1"));
            // With no stated length, the body ends only when the server closes the connection.
            using (var server = new HttpsServer(package, null))
            {
                PublishVersions("1.0.1", "1.1.0-beta", server.Address);
                AssertSucceeded(RunJob("--install", "--single-user", "--no-start-menu", "--no-desktop", "--channel", "Stable"));
            }
            Assert.Equal("1.0.1", InstallationInfo.GetCurrent().AppFilesIndex.Version);
            // Announces the full length but sends half of it: a 10,000-byte zip arrives as 5,000
            // bytes, so the download ends short.
            using (var server = new HttpsServer(package.Take(package.Length / 2).ToArray(), package.Length))
            {
                PublishVersions("1.0.2", "1.1.0-beta", server.Address);
                task = RunJob("--install", "--single-user", "--no-start-menu", "--no-desktop", "--channel", "Stable");
            }
            // The failed 1.0.2 install leaves 1.0.1 in place.
            Assert.True(task.HasError);
            Assert.Equal("1.0.1", InstallationInfo.GetCurrent().AppFilesIndex.Version);
        }

        [Fact]
        public void CheckUpdatePrintsTheAvailableVersion()
        {
            // No channel is given, and this installs 1.0.0.
            AssertSucceeded(RunJob("--install", "--no-start-menu", "--no-desktop"));
            PublishVersions("1.0.1", "1.1.0-beta");

            // Stable moves to 1.0.1, above the installed 1.0.0, so check-update prints it and
            // offers the update.
            Assert.Equal("Available Version: 1.0.1", CheckUpdate(out var task));
            AssertSucceeded(task);
            Assert.True(task.OfferToInstallUpdate);
            Assert.Equal("A newer version {0} is available.", task.Message.Text);

            // Both channels now match the installed 1.0.0, so nothing is offered.
            PublishVersions("1.0.0", "1.0.0");
            Assert.Equal("Available Version: none", CheckUpdate(out task));
            Assert.False(task.OfferToInstallUpdate);
            Assert.Equal("No app update was found.", task.Message.Text);
        }

        [Fact]
        public async Task ApplyUpdateClosesTheRunningAppAndLaunchesTheNewVersion()
        {
            AssertSucceeded(RunJob("--install", "--no-start-menu", "--no-desktop"));
            // The app serves the Evlavel-IPC pipe, so the test waits until AppClient finds the
            // server before updating.
            var app = Process.Start(Path.Combine(AppFolder, "Evlavel.exe"));
            WaitFor(AppClient.IsPipeServerOpen);
            PublishVersions("1.0.1", "1.1.0-beta");

            var task = RunJob("--apply-update", "--launch");

            AssertSucceeded(task);
            // The app exits only after answering exit-with-state, so its exit shows that
            // apply-update asked it to close.
            Assert.True(app.WaitForExit(10000), "The running app was not asked to exit");
            Assert.Equal("1.0.1", InstallationInfo.GetCurrent().AppFilesIndex.Version);
            // --launch started the new version, which is closed here the same way so that no app
            // process outlives the test.
            WaitFor(AppClient.IsPipeServerOpen);
            await AppClient.ShutdownWithWorkspaceState();
        }

        [Fact]
        public void UninstallRemovesEverythingOfEvlavel()
        {
            AssertSucceeded(RunJob("--install", "--no-start-menu", "--no-desktop"));
            using (var options = Registry.CurrentUser.CreateSubKey(ExcelOptionsKey))
            {
                // OPEN loads Evlavel.xll from the app folder and OPEN1 loads another add-in.
                // Uninstall should remove only the first.
                options.SetValue("OPEN", "/R \"" + Path.Combine(AppFolder, "Evlavel.xll") + "\"");
                options.SetValue("OPEN1", "/R \"Other.xll\"");
            }

            var task = RunJob("--uninstall", "--continue", "--remove-all");

            AssertSucceeded(task);
            Assert.Equal("Finished uninstalling", task.Message.Text);
            // The whole Evlavel folder under root is gone, not only appfiles.
            Assert.False(Directory.Exists(Path.Combine(root, "Evlavel")));
            Assert.Null(InstallationInfo.GetCurrent());
            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\.bpad"));
            using (var options = Registry.CurrentUser.OpenSubKey(ExcelOptionsKey))
            {
                // Of the OPEN entries, only the other add-in's remains.
                Assert.Equal(new[] { "OPEN1" }, options.GetValueNames().Where(name => name.StartsWith("OPEN")));
            }
        }

        [Fact]
        public void JobsRefuseWhatTheyCannotDo()
        {
            // Nightly is not in the versions list, so the task ends with an error and nothing is
            // installed.
            var missingChannel = RunJob("--install", "--no-start-menu", "--no-desktop", "--channel", "Nightly");
            Assert.True(missingChannel.HasError);
            Assert.Equal("App channel not found", missingChannel.Message.Text);
            Assert.Null(InstallationInfo.GetCurrent());

            // With nothing installed, uninstall throws out of RunJob, while check-update below
            // ends as a failed task instead.
            var nothingInstalled = Assert.Throws<InvalidOperationException>(() => RunJob("--uninstall"));
            Assert.Equal("No existing installation found", nothingInstalled.Message);

            // Arguments without an action throw rather than starting a task.
            var noAction = Assert.Throws<InvalidOperationException>(() => RunJob("--silent", "--single-user"));
            Assert.Equal("Invalid process args", noAction.Message);

            AssertSucceeded(RunJob("--install", "--no-start-menu", "--no-desktop"));
            // Stable is still at the installed 1.0.0, so apply-update fails, allows a retry and
            // leaves the version alone.
            var upToDate = RunJob("--apply-update");
            Assert.True(upToDate.HasError);
            Assert.True(upToDate.MayTryAgain);
            Assert.Equal("1.0.0", InstallationInfo.GetCurrent().AppFilesIndex.Version);
        }

        [Fact]
        public void AFailedTaskEndsWithItsErrorAndCanBeTriedAgain()
        {
            // With nothing installed, the task fails but still reports itself done.
            var task = RunJob("--check-update");

            Assert.True(task.IsDone);
            Assert.True(task.HasError);
            Assert.True(task.MayTryAgain);
            Assert.False(task.MayLaunchApp);
            Assert.Equal("Existing installation not found", task.Message.Text);

            AssertSucceeded(RunJob("--install", "--no-start-menu", "--no-desktop"));
            // After an install, the same task object is run again through OnTryAgain. StartAndWait
            // attaches a fresh status handler first.
            StartAndWait(task, task.OnTryAgain);

            AssertSucceeded(task);
            Assert.False(task.MayTryAgain);
            Assert.StartsWith("No app update was found", task.Message.Text);
        }
    }
}
