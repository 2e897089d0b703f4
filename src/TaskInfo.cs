using System;
using System.Threading.Tasks;
using System.Windows;

namespace ZenleNix
{
    /// <summary>
    /// The state of one task (install, uninstall, update, ...) as the pages show it: its message,
    /// progress and outcome. A failure is kept in Exception and ends the task like a success does.
    /// </summary>
    public class TaskInfo
    {
        private string closeButtonText;

        public TaskInfo()
        {
            OnDone = Finish;
        }

        public Action OnStart { get; set; }
        public Action OnStatusChanged { get; set; }
        public Action OnCancel { get; set; }
        public Action OnDone { get; set; }

        public TextToTranslate Message { get; set; }
        public TextToTranslate PendingDoneMessage { get; set; }
        public double Progress { get; set; }
        public bool IsDone { get; set; }
        public Exception Exception { get; set; }
        public bool HasError => Exception != null;
        public bool OfferToInstallUpdate { get; set; }

        public bool LaunchOnDone { get; set; }
        /// <summary>
        /// Set for tasks started from the command line.
        /// </summary>
        public bool ExitOnDone { get; set; }
        public InstallationInfo ResultingInstallation { get; set; }

        public bool MayLaunchApp => IsDone && !HasError && ResultingInstallation != null;
        public bool MayTryAgain => IsDone && HasError;

        public string CloseButtonText
        {
            get => closeButtonText ?? "Close";
            set => closeButtonText = value;
        }

        public void StatusChanged()
        {
            OnStatusChanged?.Invoke();
        }

        /// <summary>
        /// Runs the work off the UI thread; a failure ends the task with the error's text as its
        /// message.
        /// </summary>
        public void Run(Func<Task> work)
        {
            Task.Run(async () =>
            {
                try
                {
                    await work();
                }
                catch (Exception e)
                {
                    Exception = e;
                    Message = TextToTranslate.Create(e.Message);
                    IsDone = true;
                    StatusChanged();
                }
            });
        }

        public void Reset()
        {
            Exception = null;
            IsDone = false;
            Progress = 0;
            Message = null;
            PendingDoneMessage = null;
            OfferToInstallUpdate = false;
        }

        public void OnTryAgain()
        {
            Reset();
            OnStart();
        }

        private void Finish()
        {
            var launched = !HasError && LaunchOnDone && ResultingInstallation != null;
            if (launched)
            {
                ResultingInstallation.Launch();
            }
            if (ExitOnDone)
            {
                ExitWhenWindowless(launched);
            }
        }

        /// <summary>
        /// Kept apart from Finish, since it is the only part that touches the WPF application.
        /// </summary>
        private void ExitWhenWindowless(bool launched)
        {
            if (!App.IsHidden && !launched)
            {
                return;
            }
            if (HasError)
            {
                Program.HandleError(Exception);
            }
            WpfHelpers.WithUIThread(() => Application.Current.Shutdown(HasError ? 1 : 0));
        }
    }
}
