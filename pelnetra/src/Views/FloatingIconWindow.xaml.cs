/*
 * Small always-on-top icon bound to FloatingIconViewModel: shows the waiting-order count and the
 * connection warning; a double click opens the main window, and a drag moves the icon.
 */
using System.Windows;
using System.Windows.Input;
using pelnetra.ViewModels;

namespace pelnetra.Views
{
    public partial class FloatingIconWindow : Window
    {
        public FloatingIconWindow()
        {
            InitializeComponent();
            var workArea = SystemParameters.WorkArea;
            Left = workArea.Right - Width - 16;
            Top = workArea.Top + 120;
        }

        private void OnDrag(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2 && DataContext is FloatingIconViewModel vm)
                vm.OpenMainWindowCommand.Execute(null);
            else if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
