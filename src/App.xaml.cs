/*
 * Starts the WPF app by picking the dark theme from the user's Windows setting, taking the pending
 * arguments and building the main model. It then either runs the actions with no window or shows
 * the main window. In silent mode the model is kept in HiddenWindowModel, so ShowHiddenWindow can
 * later build a window for it on the UI thread. PendingActions must be set before startup and is
 * cleared once read. Dispatcher errors are reported and swallowed, and exit logs and starts temp
 * cleanup.
 */
using System;
using System.Windows;
using ZenleNix.Helpers;
using ZenleNix.Models;
using Microsoft.Win32;

namespace ZenleNix
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                // Apply dark theme based on system preference before window loads
                if (ShouldUseDarkMode())
                {
                    ZenleNix.Resources.Theme.ThemeInfo.SetTheme(ZenleNix.Resources.Theme.ThemeInfo.DarkThemeUri);
                }

                var args = PendingActions;
                PendingActions = null;

                var model = MainWindowModel.CreateNew(args);

                if (args.Silent)
                {
                    HiddenWindowModel = model;
                    model.RunActions(args);
                    return;
                }

                // Actions run before the window opens only when some action is requested, and an
                // uninstall runs only if Continue is also set. For example, Uninstall without
                // Continue shows the window and runs nothing.
                if (args.HasAnyAction && (!args.Uninstall || args.Continue))
                {
                    model.RunActions(args);
                }

                var window = new MainWindow(model);
                window.Show();
                // Toggling Topmost brings the new window to the front without leaving it pinned
                // above other windows.
                window.Topmost = true;
                window.Topmost = false;
            }
            catch (Exception exception)
            {
                Program.HandleError(exception);
                Shutdown();
            }
        }

        public static Args PendingActions { get; set; }

        public static bool IsHidden => HiddenWindowModel != null;

        public static MainWindowModel HiddenWindowModel { get; set; }

        public static void ShowHiddenWindow()
        {
            WpfHelpers.WithUIThread(() =>
            {
                // If a window already exists, it is restored and focused rather than a second
                // window being created.
                var mainWindow = Current.MainWindow;
                if (mainWindow != null)
                {
                    if (mainWindow.WindowState == WindowState.Minimized)
                        mainWindow.WindowState = WindowState.Normal;
                    mainWindow.Topmost = true;
                    mainWindow.Topmost = false;
                    mainWindow.Activate();
                    return;
                }

                // Otherwise the hidden model is taken and cleared, so IsHidden becomes false once
                // its window is built.
                var model = HiddenWindowModel;
                HiddenWindowModel = null;
                var window = new MainWindow(model);
                window.Show();
                window.Activate();
            });
        }

        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Program.HandleError(e.Exception);
            // Marking the exception handled keeps the app running after the error is reported.
            e.Handled = true;
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            Logging.Log("Exited cleanly");
            RunningFromTemp.StartCleanup();
        }

        private static bool ShouldUseDarkMode()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                {
                    // An AppsUseLightTheme value of 0 selects dark mode, while a missing key or a
                    // non-integer value falls through to light.
                    if (key?.GetValue("AppsUseLightTheme") is int value)
                        return value == 0;
                }
            }
            catch
            {
                // Default to light mode if registry read fails
            }

            return false;
        }
    }
}
