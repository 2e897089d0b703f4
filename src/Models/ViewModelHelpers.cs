namespace ZenleNix.Models
{
    internal static class ViewModelHelpers
    {
        /// <summary>
        /// Static, so the flag covers nested ApplyState calls for any owner, and it is only touched
        /// on the UI thread.
        /// </summary>
        private static bool _applyingState;
        public static bool IsApplyingState => _applyingState;

        public static void StateChanged(IViewModelOwner owner)
        {
            // A model can change before its view has attached, so a null owner is simply skipped.
            if (owner == null) return;
            WpfHelpers.WithUIThread(() =>
            {
                // This can be called recursively when both:
                //   - ApplyState is changing the value of a WPF control
                //   - Those control has its OnChange event wired to call back into ApplyState
                // IsApplyingState marks that ApplyState is running so such callbacks can be recognised
                var original = _applyingState;
                try
                {
                    _applyingState = true;
                    owner.ApplyState();
                }
                finally
                {
                    // The earlier value is restored rather than cleared, so a nested call does not
                    // end the outer call's flag too soon.
                    _applyingState = original;
                }
            });
        }
    }
}
