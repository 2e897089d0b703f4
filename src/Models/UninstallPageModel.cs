/*
 * Backs the uninstall confirmation page: Manage returns to the manage page for the same
 * installation, and Uninstall starts a task that removes it.
 */
namespace ZenleNix.Models
{
    public class UninstallPageModel
    {
        public InstallationInfo Installation { get; set; }

        public MainWindowModel Parent { get; set; }
        public Pages.UninstallPage Owner { get; set; }

        public void Manage()
        {
            Parent.Page = new ManagePageModel() { ExistingInstallation = Installation, Parent = Parent };
            ViewModelHelpers.StateChanged(Parent.Owner);
        }

        public bool RemoveAll { get; set; } = true;

        public void Uninstall()
        {
            var task = new TaskInfo();
            // RemoveAll is read when the task starts, not when this lambda is created.
            task.OnStart = () => InstallSteps.StartUninstall(task, Installation, RemoveAll);
            Parent.StartTask(task);
        }
    }
}
