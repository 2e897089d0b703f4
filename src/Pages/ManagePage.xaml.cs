/*
 * Connects the manage page's WPF controls to a ManagePageModel in both directions. The constructor
 * registers the page as the model's Owner so the model's StateChanged calls redraw it, wires each
 * control's value changes to a model property, then draws once. ApplyState copies the model back
 * into every control, rebuilding the language list each time so its names follow the current
 * language. Continue runs its work off the UI thread, while Uninstall only changes the page.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using ZenleNix.Models;

namespace ZenleNix.Pages
{
    /// <summary>
    /// Interaction logic for ManagePage.xaml
    /// </summary>
    public partial class ManagePage : UserControl, IViewModelOwner
    {
        public ManagePage(ManagePageModel model)
        {
            Model = model;
            // The model's constructor already began its lookup with no owner, so those redraws
            // were skipped; from here on they reach this page, and the StateChanged at the end of
            // the constructor covers any that were missed.
            Model.Owner = this;
            this.InitializeComponent();
            Translations.TranslateUI(this);

            WpfHelpers.OnUpdateValue(LanguageComboBox, value =>
            {
                var key = (LanguageComboBox.SelectedItem as ComboBoxItem)?.Tag as string;
                if (key != null)
                {
                    // Redraw after the change so every translated text and the language list
                    // itself are rebuilt in the new language.
                    Translations.ChangeLanguage(key);
                    ViewModelHelpers.StateChanged(this);
                }
            });
            WpfHelpers.OnUpdateValue(ChannelComboBox, value =>
            {
                var key = (ChannelComboBox.SelectedItem as ComboBoxItem)?.Tag as string;
                if (key != null)
                {
                    // Goes through the Channel setter, which redraws to show that channel's
                    // available version.
                    Model.Channel = key;
                }
            });
            WpfHelpers.OnUpdateValue(AllUsersCheckBox, value => { Model.ForAllUsers = value; });
            WpfHelpers.OnUpdateValue(StartMenuCheckBox, value => { Model.AddStartMenuShortcut = value; });
            WpfHelpers.OnUpdateValue(DesktopCheckbox, value => { Model.AddDesktopShortcut = value; });

            ViewModelHelpers.StateChanged(this);
        }

        public ManagePageModel Model { get; }

        private void ContinueClick(object sender, RoutedEventArgs e)
        {
            Model.Continue();
        }

        private void Hyperlink_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is Hyperlink link)
            {
                // Opens the link's address with the shell's default handler.
                Process.Start(link.NavigateUri.ToString());
            }
        }

        void IViewModelOwner.ApplyState()
        {
            // The wait cursor stays while the version lookup runs.
            this.Cursor = Model.IsUpdatingAvailableVersions ? Cursors.Wait : null;
            InstalledVersion.Text = Model.ExistingInstallation?.AppFilesIndex?.Version ?? "Not detected";
            if (Model.IsUpdatingAvailableVersions)
            {
                AvailableVersionTextBox.Text = Translations.Translated("Loading...");
            }
            else if (Model.ErrorGettingAvailableVersions)
            {
                AvailableVersionTextBox.Text = Translations.Translated("Error");
            }
            else
            {
                AvailableVersionTextBox.Text = Model.AvailableVersion;
            }

            AllUsersCheckBox.IsChecked = Model.ForAllUsers;
            StartMenuCheckBox.IsChecked = Model.AddStartMenuShortcut;
            DesktopCheckbox.IsChecked = Model.AddDesktopShortcut;

            // Tags are compared ignoring case; when no Tag matches the model's channel, nothing is
            // selected.
            ChannelComboBox.SelectedItem = ChannelComboBox.Items
                .OfType<ComboBoxItem>()
                .FirstOrDefault(item => string.Equals(item.Tag as string, Model.Channel, StringComparison.InvariantCultureIgnoreCase));

            {
                // Rebuilt on every redraw: each entry shows the translated English name, and every
                // language other than the current one also shows its own name in parentheses.
                LanguageComboBox.Items.Clear();
                foreach (var language in Translations.AvailableLanguages.OrderBy(l => l.Key))
                {
                    var stackPanel = new StackPanel { Orientation = Orientation.Horizontal, Children = { new TextBlock { Text = Translations.Translated(language.EnglishName) } } };
                    if (language.Key != Translations.CurrentLanguage.Key)
                        stackPanel.Children.Add(new TextBlock { Text = "(" + language.OwnName + ")", Margin = new Thickness(6, 0, 0, 0) });

                    var item = new ComboBoxItem
                    {
                        Tag = language.Key,
                        Content = stackPanel,
                    };
                    LanguageComboBox.Items.Add(item);
                }
                // Re-selects the current language among the freshly built items.
                LanguageComboBox.SelectedItem = LanguageComboBox.Items
                    .OfType<ComboBoxItem>()
                    .FirstOrDefault(item => (item.Tag as string) == Translations.CurrentLanguage.Key);
            }

            // The button and hint say "Update" when the installed and available versions differ
            // and "Reinstall" otherwise; both lead to the same Continue.
            if (Model.IsUpdateAvailable == true)
            {
                ReinstallButton.Content = Translations.Translated("Update");
                HelperMessageTextBlock.Text = Translations.Translated("Click '{0}' below to install the latest version and launch Evlavel.", Translations.Translated("Update"));
            }
            else
            {
                ReinstallButton.Content = Translations.Translated("Reinstall");
                HelperMessageTextBlock.Text = Translations.Translated("Click '{0}' below to install and launch Evlavel.", Translations.Translated("Reinstall"));
            }
        }

        private void UninstallClick(object sender, RoutedEventArgs e) => Model.Uninstall();
    }
}
