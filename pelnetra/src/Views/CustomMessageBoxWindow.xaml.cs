/*
 * Modal message box: an OK button, or Yes and No when showYesNo is set. Show returns true for OK
 * or Yes, and false for No or a closed window. yesIsDefault makes Enter press Yes; otherwise
 * Enter presses No. The box is owned by the main window when that window is visible.
 */
using System.Windows;

namespace pelnetra.Views
{
    public partial class CustomMessageBoxWindow : Window
    {
        private bool _result;

        public CustomMessageBoxWindow(string message, string title, bool showYesNo, bool yesIsDefault)
        {
            InitializeComponent();
            Title = title;
            MessageText.Text = message;
            YesButton.Visibility = NoButton.Visibility = showYesNo ? Visibility.Visible : Visibility.Collapsed;
            OkButton.Visibility = showYesNo ? Visibility.Collapsed : Visibility.Visible;
            OkButton.IsDefault = !showYesNo;
            YesButton.IsDefault = showYesNo && yesIsDefault;
            NoButton.IsDefault = showYesNo && !yesIsDefault;
            NoButton.IsCancel = showYesNo;
        }

        public static bool Show(string message, string title, bool showYesNo = false, bool yesIsDefault = false)
        {
            var box = new CustomMessageBoxWindow(message, title, showYesNo, yesIsDefault);
            var main = Application.Current?.MainWindow;
            if (main != null && main != box && main.IsVisible)
            {
                box.Owner = main;
                box.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            box.ShowDialog();
            return box._result;
        }

        private void OnYesClick(object sender, RoutedEventArgs e)
        {
            _result = true;
            Close();
        }

        private void OnNoClick(object sender, RoutedEventArgs e) => Close();
    }
}
