using System.Windows;
using ZenleNix.Models;
using ZenleNix.Pages;

namespace ZenleNix
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml: shows the view of the model's current page.
    /// </summary>
    public partial class MainWindow : Window, IViewModelOwner
    {
        /// <summary>
        /// The page model whose view is shown, so that a view is made only when Page changes.
        /// </summary>
        private object shownPage;

        public MainWindow(MainWindowModel model)
        {
            Model = model;
            Model.Owner = this;

            InitializeComponent();
            Translations.TranslateUI(this);
            WpfHelpers.UpdateTheme(this, ZenleNix.Resources.Theme.ThemeInfo.IsDark());

            ViewModelHelpers.StateChanged(this); // Apply current state immediately.
        }

        public MainWindowModel Model { get; }

        void IViewModelOwner.ApplyState()
        {
            if (Model.Page == shownPage)
            {
                return;
            }
            shownPage = Model.Page;
            PageHost.Content = CreateView(shownPage);
        }

        private static object CreateView(object page)
        {
            switch (page)
            {
                case InstallPageModel install:
                    return new InstallPage(install);
                case ManagePageModel manage:
                    return new ManagePage(manage);
                case ProgressPageModel progress:
                    return new ProgressPage(progress);
                case DonePageModel done:
                    return new DonePage(done);
                case UninstallPageModel uninstall:
                    return new UninstallPage(uninstall);
                default:
                    return null;
            }
        }
    }
}
