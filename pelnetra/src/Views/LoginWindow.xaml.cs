/*
 * Sign-in window bound to LoginViewModel. A PasswordBox cannot be bound, so its text is handed to
 * the view model on every change.
 */
using System.Windows;
using pelnetra.ViewModels;

namespace pelnetra.Views
{
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
            Loaded += (s, e) => PasswordInput.Focus();
        }

        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is LoginViewModel vm) vm.Password = PasswordInput.Password;
        }
    }
}
