namespace ZenleNix
{
    /// <summary>
    /// A view that shows its model's state; ViewModelHelpers.StateChanged calls ApplyState on the UI
    /// thread whenever the model changes.
    /// </summary>
    public interface IViewModelOwner
    {
        void ApplyState();
    }
}
