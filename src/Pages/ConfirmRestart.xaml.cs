/*
 * Asks the user to confirm a restart in a modal window, returning true for Restart and false for
 * Cancel through DialogResult.
 */
using System.Windows;

namespace ZenleNix.Pages
{
    /// <summary>
    /// Interaction logic for ConfirmRestart.xaml
    /// </summary>
    public partial class ConfirmRestart : Window
    {
        public ConfirmRestart()
        {
            InitializeComponent();
            // Translation and theme are applied after InitializeComponent, because the XAML
            // controls they act on exist only from then on.
            Translations.TranslateUI(this);
            WpfHelpers.UpdateTheme(this, ZenleNix.Resources.Theme.ThemeInfo.IsDark());
        }

        private void RestartClick(object sender, RoutedEventArgs e)
        {
            // Assigning DialogResult closes a window opened with ShowDialog and makes ShowDialog
            // return this value.
            DialogResult = true;
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
