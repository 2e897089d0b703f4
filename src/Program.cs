using System;
using System.Windows;

namespace ZenleNix
{
    /// <summary>
    /// Starts the installer: parses the command line, runs the WPF application with it, and once
    /// the application has exited runs OnExit (a restart of the installer, for example).
    /// </summary>
    public static class Program
    {
        private static bool hadError;

        public static int Restarts { get; private set; }

        public static Action OnExit { get; set; }

        [STAThread]
        public static int Main(string[] commandLine)
        {
            int exitCode = 0;
            try
            {
                var args = Args.Parse(commandLine);
                Restarts = args.Restarts;
                if (args.LogPath != null)
                {
                    Logging.LogPath = args.LogPath;
                }
                Logging.Log("Starting installer with args: " + Args.EscapeArguments(commandLine));
                App.PendingActions = args;
                var app = new App();
                app.InitializeComponent();
                exitCode = app.Run();
                OnExit?.Invoke();
            }
            catch (Exception e)
            {
                HandleError(e);
            }
            return exitCode != 0 || !hadError ? exitCode : 1;
        }

        /// <summary>
        /// Logs the error and shows it to the user: in a message box when a window is open, else
        /// on the console.
        /// </summary>
        public static void HandleError(Exception e)
        {
            hadError = true;
            Logging.Log("Error: " + e);
            var message = Translations.Translated(e.Message);
            WpfHelpers.WithUIThread(() =>
            {
                var window = Application.Current?.MainWindow;
                if (window != null)
                {
                    MessageBox.Show(window, message, "Evlavel", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    Console.Error.WriteLine(message);
                }
            });
        }

        public static void HandleNonCriticalError(Exception e)
        {
            Logging.Log("Non-critical error: " + e);
        }

        public static void OutputAndLog(string message)
        {
            Console.WriteLine(message);
            Logging.Log(message);
        }

        public static void OutputLineImmediate(string line)
        {
            Console.Out.WriteLine(line);
            Console.Out.Flush();
        }
    }
}
