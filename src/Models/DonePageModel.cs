/*
 * Backs the page shown after a task ends, offering launch, close, retry, return to the manage view
 * and install-update actions. Each action either works on the finished TaskInfo or replaces
 * Parent.Page and asks the main window to redraw.
 */
using System.Threading.Tasks;

namespace ZenleNix.Models
{
    public class DonePageModel
    {
        public DonePageModel(TaskInfo task) => Task = task;

        public TaskInfo Task { get; }
        public MainWindowModel Parent { get; set; }
        public Pages.DonePage Owner { get; set; }
        public bool IsWorking { get; set; }

        public void Launch()
        {
            Task.ResultingInstallation.Launch();
            IsWorking = true;
            ViewModelHelpers.StateChanged(Owner);
            // The continuation runs off the UI thread, so closing is sent back to it; Owner may be
            // gone by then, hence the null check.
            System.Threading.Tasks.Task.Delay(3000).ContinueWith(t =>
            {
                WpfHelpers.WithUIThread(() => Owner?.CloseWindow());
            });
        }

        public void Close()
        {
            Owner?.CloseWindow();
        }

        public void TryAgain()
        {
            Task.OnTryAgain();
            Parent.Page = new ProgressPageModel(Task) { Parent = Parent };
            ViewModelHelpers.StateChanged(Parent.Owner);
        }

        public void Manage()
        {
            Parent.Init(new Args());
            ViewModelHelpers.StateChanged(Parent.Owner);
        }

        public void InstallUpdate()
        {
            var existingInstall = InstallationInfo.GetCurrent();
            var task = new TaskInfo();
            task.LaunchOnDone = Task.LaunchOnDone;
            // The current installation is passed as both the old and the new target, with a null
            // channel.
            task.OnStart = () => InstallSteps.StartInstall(task, existingInstall, existingInstall, null);
            Parent.StartTask(task);
        }
    }
}
