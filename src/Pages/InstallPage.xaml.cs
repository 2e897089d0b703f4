/*
 * Holds the install options page and keeps its controls and an InstallPageModel in step in both
 * directions. In the constructor, callbacks copy checkbox and combo box changes into the model.
 * ApplyState copies model values back into the controls and rebuilds the language list. Choosing a
 * language switches the app's translations and then reapplies state, so that list shows its names
 * in the new language. The available version box shows a loading or error text until the model has
 * a version.
 */
using ZenleNix.Models;
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace ZenleNix.Pages
{
    /// <summary>
    /// Interaction logic for InstallPage.xaml
    /// </summary>
    public partial class InstallPage : IViewModelOwner
    {
        public InstallPage(InstallPageModel model)
        {
            // Model is set before the change callbacks are registered and before state is first
            // applied, because both read it.
            this.Model = model;
            model.Owner = this;

            InitializeComponent();
            Translations.TranslateUI(this);
            WpfHelpers.OnUpdateValue(LanguageComboBox, value => {
                // Reads the language key from the selected item's Tag, not from the callback
                // value; when no item is selected, for example after the list is cleared, lang is
                // null and nothing changes.
                var lang = (LanguageComboBox.SelectedItem as ComboBoxItem)?.Tag as string;
                if (lang != null)
                {
                    Translations.ChangeLanguage(lang);
                    ViewModelHelpers.StateChanged(this);
                }
            });
            WpfHelpers.OnUpdateValue(ChannelComboBox, value => {
                var channel = (ChannelComboBox.SelectedItem as ComboBoxItem)?.Tag as string;
                if (channel != null)
                {
                    Model.Channel = channel;
                }
            });
            WpfHelpers.OnUpdateValue(AllUsersCheckBox, value => Model.ForAllUsers = value);
            WpfHelpers.OnUpdateValue(StartMenuCheckBox, value => Model.AddStartMenuShortcut = value);
            WpfHelpers.OnUpdateValue(DesktopCheckbox, value => Model.AddDesktopShortcut = value);

            ViewModelHelpers.StateChanged(this); // Apply current state immediately.
        }

        public InstallPageModel Model { get; }

        private void ContinueClick(object sender, RoutedEventArgs e)
        {
            Model.Continue();
        }

        private void Hyperlink_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is Hyperlink hyperlink)
            {
                // Process.Start is given the link's address as a string, so the shell opens it
                // with the default handler for that kind of address.
                Process.Start(hyperlink.NavigateUri.ToString());
            }
        }

        void IViewModelOwner.ApplyState()
        {
            // Loading takes precedence over the error flag: while a fetch is running the box shows
            // "Loading..." even if the previous fetch failed.
            this.Cursor = Model.IsUpdatingAvailableVersions ? System.Windows.Input.Cursors.Wait : null;
            if (Model.IsUpdatingAvailableVersions)
            {
                this.AvailableVersionTextBox.Text = "Loading...";
            }
            else if (Model.ErrorGettingAvailableVersions)
            {
                this.AvailableVersionTextBox.Text = "Error";
            }
            else
            {
                this.AvailableVersionTextBox.Text = Model.AvailableVersion;
            }
            this.AllUsersCheckBox.IsChecked = Model.ForAllUsers;
            this.StartMenuCheckBox.IsChecked = Model.AddStartMenuShortcut;
            this.DesktopCheckbox.IsChecked = Model.AddDesktopShortcut;
            // Matches the model's channel against item tags ignoring case; if no tag matches,
            // FirstOrDefault gives null and the combo box is left with no selection.
            this.ChannelComboBox.SelectedItem = this.ChannelComboBox.Items.OfType<ComboBoxItem>().FirstOrDefault(item => string.Equals(item.Tag as string, Model.Channel, StringComparison.InvariantCultureIgnoreCase));

            // The list is rebuilt on every state change, so each language's displayed name follows
            // the current language.
            LanguageComboBox.Items.Clear();
            foreach (var translations in Translations.AvailableLanguages.OrderBy(l => l.Key))
            {
                var content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        new TextBlock { Text = Translations.Translated(translations.EnglishName) },
                    }
                };
                // Every language other than the current one also shows its own name in parentheses
                // after its translated English name; the current language shows only its
                // translated name.
                if (translations.Key != Translations.CurrentLanguage.Key)
                {
                    content.Children.Add(new TextBlock { Text = $"({translations.OwnName})", Margin = new Thickness(6, 0, 0, 0) });
                }
                var item = new ComboBoxItem
                {
                    Tag = translations.Key,
                    Content = content,
                };
                LanguageComboBox.Items.Add(item);
            }
            // The selection is matched by exact, case-sensitive key equality, unlike the channel
            // match above.
            LanguageComboBox.SelectedItem = LanguageComboBox.Items.OfType<ComboBoxItem>().FirstOrDefault(item => item.Tag as string == Translations.CurrentLanguage.Key);
        }
    }
}
