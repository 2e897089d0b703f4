/*
 * Backs the page shown while a task runs and moves the main window to the done page when the task
 * finishes.
 */
using ZenleNix.Pages;

namespace ZenleNix.Models
{
    public class ProgressPageModel
    {
        public ProgressPageModel(TaskInfo task)
        {
            Task = task;
            // Replaces any earlier OnStatusChanged handler of this task; updates before the end
            // redraw only the progress page.
            task.OnStatusChanged = () =>
            {
                if (task.IsDone)
                {
                    Parent.Page = new DonePageModel(task) { Parent = Parent };
                    ViewModelHelpers.StateChanged(Parent.Owner);
                }
                else
                {
                    ViewModelHelpers.StateChanged(Owner);
                }
            };
        }

        public TaskInfo Task { get; }
        public MainWindowModel Parent { get; set; }
        public ProgressPage Owner { get; set; }
    }
}
