using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZenleNix
{
    /// <summary>
    /// One step of a task: its work, given a progress callback (percent) and a cancellation token,
    /// and what it needs to run.
    /// </summary>
    public class InstallStep
    {
        /// <summary>
        /// The step's share of the task's progress, relative to the other steps.
        /// </summary>
        public double EstimatedTime { get; set; }

        public TextToTranslate Message { get; set; }

        public Func<Action<double>, CancellationToken, Task> Task { get; set; }

        public bool RequiresAdmin { get; set; }

        /// <summary>
        /// The step changes the folder the installer runs from, so the installer must run from a
        /// temp copy.
        /// </summary>
        public bool MustModifySelf { get; set; }
    }
}
