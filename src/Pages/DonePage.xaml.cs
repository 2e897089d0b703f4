/*
 * Shows the final result of a task held in a DonePageModel and passes button clicks back to that
 * model. The page registers itself as the model's Owner, and the model's state is shown through
 * IViewModelOwner.ApplyState. That method derives every control's visibility and text from
 * Model.Task. CloseWindow lets a caller close whatever window hosts the page.
 */
using ZenleNix.Models;
using System.Windows;
using System.Windows.Media;

namespace ZenleNix.Pages
{
    /// <summary>
    /// Interaction logic for DonePage.xaml
    /// </summary>
    public partial class DonePage : IViewModelOwner
    {
        public DonePage(DonePageModel model)
        {
            // Model must be assigned before state is applied below, since ApplyState reads it.
            Model = model;
            Model.Owner = this;

            InitializeComponent();
            Translations.TranslateUI(this);

            ViewModelHelpers.StateChanged(this); // Apply current state immediately.
        }

        public DonePageModel Model { get; }

        void IViewModelOwner.ApplyState()
        {
            // A null Cursor hands cursor choice back to the parent, so the wait cursor shows only
            // while the model is working.
            this.Cursor = Model.IsWorking ? System.Windows.Input.Cursors.Wait : null;

            // The ?? "" keeps the text block non-null if Translated yields null.
            MessageTextBlock.Text = Translations.Translated(Model.Task.Message) ?? "";

            // The success and error panels depend on the same flag, so exactly one of them is
            // visible.
            SuccessStackPanel.Visibility = Model.Task.HasError ? Visibility.Collapsed : Visibility.Visible;
            ErrorStackPanel.Visibility = Model.Task.HasError ? Visibility.Visible : Visibility.Collapsed;

            LaunchButton.Visibility = Model.Task.MayLaunchApp ? Visibility.Visible : Visibility.Collapsed;
            InstallUpdateButton.Visibility = Model.Task.OfferToInstallUpdate ? Visibility.Visible : Visibility.Collapsed;

            CloseButton.Content = Model.Task.CloseButtonText;
            TryAgainButton.Visibility = Model.Task.MayTryAgain ? Visibility.Visible : Visibility.Collapsed;
        }

        private void LaunchClick(object sender, RoutedEventArgs e)
        {
            // Launch, TryAgain and Manage clicks are dropped while Model.IsWorking is true; Close
            // and InstallUpdate have no such check.
            if (Model.IsWorking) return;
            Model.Launch();
        }

        private void CloseClick(object sender, RoutedEventArgs e)
        {
            Model.Close();
        }

        private void TryAgainClick(object sender, RoutedEventArgs e)
        {
            if (Model.IsWorking) return;
            Model.TryAgain();
        }

        public void CloseWindow()
        {
            // Walks up the visual tree from this page to the first Window ancestor and closes it;
            // if none is found before GetParent returns null, nothing happens.
            DependencyObject parent = this;
            while(parent != null)
            {
                if (parent is Window window)
                {
                    window.Close();
                    break;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }
        }


        private void ManageClick(object sender, RoutedEventArgs e)
        {
            if (Model.IsWorking) return;
            Model.Manage();
        }

        private void InstallUpdateClick(object sender, RoutedEventArgs e)
        {
            Model.InstallUpdate();
        }
    }
}
