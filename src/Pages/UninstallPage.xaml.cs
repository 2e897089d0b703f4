/*
 * Holds the uninstall page: it explains whether the uninstall affects the whole computer or only
 * the current user, and binds the remove-all checkbox to the model. Uninstall and manage clicks go
 * to UninstallPageModel, and the feedback click opens a contact page in the default browser.
 */
using ZenleNix.Models;
using System;
using System.Diagnostics;
using System.Windows;

namespace ZenleNix.Pages
{
    /// <summary>
    /// Interaction logic for UninstallPage.xaml
    /// </summary>
    public partial class UninstallPage : IViewModelOwner
    {
        public UninstallPage(UninstallPageModel model)
        {
            Model = model;
            Model.Owner = this;

            InitializeComponent();
            Translations.TranslateUI(this);
            // The callback writes the checkbox into Model.RemoveAll, and ApplyState writes
            // Model.RemoveAll back into the checkbox, so the two stay equal.
            WpfHelpers.OnUpdateValue(RemoveAllCheckBox, value => Model.RemoveAll = value);
            ViewModelHelpers.StateChanged(this); // Apply current state immediately.
        }

        public UninstallPageModel Model { get; }

        void IViewModelOwner.ApplyState()
        {
            if (Model.Installation.IsForMachine)
            {
                // The inner Translated call fills {0} with the translated button word, so the
                // quoted button name follows the current language.
                InstructionsTextBlock.Text = Translations.Translated("Click '{0}' to uninstall Evlavel for this computer.", Translations.Translated("Uninstall"));
            } else
            {
                InstructionsTextBlock.Text = Translations.Translated("Click '{0}' to uninstall Evlavel for this user.", Translations.Translated("Uninstall"));
            }
            RemoveAllCheckBox.IsChecked = Model.RemoveAll;
        }

        private void UninstallClick(object sender, EventArgs e)
        {
            Model.Uninstall();
        }

        private void ManageClick(object sender, EventArgs e)
        {
            Model.Manage();
        }

        private void FeedbackClick(object sender, EventArgs e)
        {
            Process.Start("https://vendor.example/contact");
        }
    }
}
