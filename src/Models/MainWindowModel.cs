using System;
using System.Linq;

namespace ZenleNix.Models
{
    public class MainWindowModel
    {
        /// <summary>
        /// Guards the check-and-set of Page in StartTask against two tasks being started at once.
        /// </summary>
        private readonly object _lockObj = new object();

        public static MainWindowModel CreateNew(Args actions)
        {
            var m = new MainWindowModel();
            m.Init(actions);
            return m;
        }

        /// <summary>
        /// This is the main state of the UI.
        /// It is either a InstallPageModel, a ManagePageModel, a ProgressPageModel, a DonePageModel or a UninstallPageModel
        /// </summary>
        public object Page { get; set; }

        /// <summary>
        /// This is internal and set by the View class itself
        /// </summary>
        public MainWindow Owner { get; set; }

        public void StartTask(TaskInfo task)
        {
            lock (_lockObj)
            {
                if (Page is ProgressPageModel)
                {
                    // This would only happen if there is a programming bug that calls StartTask() more than once
                    throw new InvalidOperationException("Operation already in progress");
                }
                Page = new ProgressPageModel(task) { Parent = this };
            }
            // Reset and OnStart run outside the lock; the ProgressPageModel is already in place,
            // so status changes raised during start reach a page that exists.
            task.Reset();
            task.OnStart();
            ViewModelHelpers.StateChanged(Owner);
        }

        public void RunActions(Args actions)
        {
            var task = new TaskInfo();
            task.ExitOnDone = true;
            task.LaunchOnDone = actions.LaunchWhenDone;
            // Tasks started from arguments exit the program when done instead of leaving a final
            // page open.
            task.OnStart = () => InstallSteps.StartActionSteps(task, actions);
            StartTask(task);
        }

        public void Init(Args actions)
        {
            // if the app is already installed, go to the manage page
            var existingInstall = InstallationInfo.GetCurrent();
            // A language given on the command line takes priority over the one saved with the
            // installation; an empty string is skipped by the Any check below.
            var langKey = actions.Language?.ToLower() ?? existingInstall?.Properties.Language;
            if (langKey != null && langKey.Any())
            {
                Translations.ChangeLanguage(langKey);
            }

            if (actions.Uninstall)
            {
                if (existingInstall == null)
                {
                    var task = new TaskInfo()
                    {
                        Message = TextToTranslate.Create("No Evlavel installation was found on this computer."),
                        IsDone = true,
                        CloseButtonText = "Close",
                    };
                    Page = new DonePageModel(task) { Parent = this };
                } else
                {
                    Page = new UninstallPageModel() { Parent = this, Installation = existingInstall };
                }
            }
            else if (existingInstall == null)
            {
                Page = new InstallPageModel() { Parent = this };
            }
            else
            {
                Page = new ManagePageModel() { Parent = this, ExistingInstallation = existingInstall };
            }
        }
    }
}
