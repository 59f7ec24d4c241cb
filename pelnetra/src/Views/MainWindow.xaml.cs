/*
 * Main window bound to MainViewModel. Closing it only hides it, so the floating icon can bring it
 * back; logout closes it for good, and exit shuts the application down.
 */
using System.ComponentModel;
using System.Windows;

namespace pelnetra.Views
{
    public partial class MainWindow : Window
    {
        private bool _allowClose;

        public MainWindow()
        {
            InitializeComponent();
        }

        public void CloseForLogout()
        {
            _allowClose = true;
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_allowClose)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnClosing(e);
        }
    }
}
