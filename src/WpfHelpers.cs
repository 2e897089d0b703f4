using System;
using System.Windows;
using System.Windows.Controls;
using ZenleNix.Models;

namespace ZenleNix
{
    static class WpfHelpers
    {
        /// <summary>
        /// Runs the action on the application's UI thread: at once when already there, or when
        /// there is no application.
        /// </summary>
        public static void WithUIThread(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.Invoke(action);
            }
        }

        /// <summary>
        /// Calls onUpdate with the selected item when the user changes the selection, not while
        /// ApplyState sets it.
        /// </summary>
        public static void OnUpdateValue(ComboBox comboBox, Action<object> onUpdate)
        {
            comboBox.SelectionChanged += (sender, e) =>
            {
                if (!ViewModelHelpers.IsApplyingState)
                {
                    onUpdate(comboBox.SelectedItem);
                }
            };
        }

        /// <summary>
        /// Calls onUpdate with the new state when the user checks or unchecks the box, not while
        /// ApplyState sets it.
        /// </summary>
        public static void OnUpdateValue(CheckBox checkBox, Action<bool> onUpdate)
        {
            RoutedEventHandler handler = (sender, e) =>
            {
                if (!ViewModelHelpers.IsApplyingState)
                {
                    onUpdate(checkBox.IsChecked == true);
                }
            };
            checkBox.Checked += handler;
            checkBox.Unchecked += handler;
        }

        /// <summary>
        /// Gives the window the background and text colours of the current look. ThemeInfo.SetTheme
        /// copies the palette that isDark names into the main theme dictionary, and the window
        /// follows it there.
        /// </summary>
        public static void UpdateTheme(Window window, bool isDark)
        {
            window.SetResourceReference(Control.BackgroundProperty, "WindowBackgroundBrush");
            window.SetResourceReference(Control.ForegroundProperty, "WindowForegroundBrush");
        }
    }
}
