/*
 * Shows the running task's message and progress, and offers a cancel button only when the task
 * supplies a cancel action. The model's Task object drives all three controls through ApplyState.
 */
using ZenleNix.Models;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ZenleNix.Pages
{
    /// <summary>
    /// Interaction logic for ProgressPage.xaml
    /// </summary>
    public partial class ProgressPage : IViewModelOwner
    {
        public ProgressPage(ProgressPageModel model)
        {
            Model = model;
            Model.Owner = this;

            InitializeComponent();
            Translations.TranslateUI(this);

            ViewModelHelpers.StateChanged(this); // Apply current state immediately.
        }

        public ProgressPageModel Model { get; }

        void IViewModelOwner.ApplyState()
        {
            MessageTextBlock.Text = Translations.Translated(Model.Task.Message) ?? "";
            ProgressBar.Value = Model.Task.Progress;
            // The button is collapsed whenever OnCancel is null, so it appears only for tasks that
            // can be cancelled.
            CancelButton.Visibility = Model.Task.OnCancel == null ? Visibility.Collapsed : Visibility.Visible;
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            // The null-conditional call covers OnCancel being cleared after the button was last
            // shown.
            Model.Task.OnCancel?.Invoke();
        }
    }
}
