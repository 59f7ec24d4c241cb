/*
 * Entry point. Restores a saved session (straight to the main window) or shows the login window,
 * joins the main view model's events to the floating icon, the new-order toast and logout, sends
 * the heartbeat start, a "beat" every minute while logged in and the stop on exit, and checks the
 * update manifest once after start.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using pelnetra.Services;
using pelnetra.ViewModels;
using pelnetra.Views;

namespace pelnetra
{
    public partial class App : Application
    {
        private readonly ClientHeartbeatService _heartbeat = new ClientHeartbeatService();
        private readonly DispatcherTimer _beatTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        private MainViewModel? _mainVm;
        private MainWindow? _mainWindow;
        private FloatingIconWindow? _iconWindow;
        private bool _loggingOut;

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            _beatTimer.Tick += (s, a) => ClientHeartbeatService.ReportEvent("beat", "");

            // Neither call throws: a missing token gives false, an unreachable server null.
            bool live = ApiService.RestoreSavedToken() && await new ApiService().CheckSessionAsync() == true;
            if (live) ShowMain(); else ShowLogin();

            var updateService = new UpdateService();
            var info = await updateService.TryGetUpdateAsync();
            if (info != null)
                new UpdateAvailableWindow(info, updateService).Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _beatTimer.Stop();
            _heartbeat.Stop();
            base.OnExit(e);
        }

        private void ShowLogin()
        {
            var vm = new LoginViewModel();
            var window = new LoginWindow { DataContext = vm };
            bool loggedIn = false;
            vm.OnLoginResult = ok =>
            {
                if (!ok) return;
                loggedIn = true;
                ShowMain();
                window.Close();
            };
            window.Closed += (s, a) => { if (!loggedIn) Shutdown(); };
            MainWindow = window;
            window.Show();
        }

        private void ShowMain()
        {
            _loggingOut = false;
            _mainVm = new MainViewModel();
            _mainWindow = new MainWindow { DataContext = _mainVm };
            var iconVm = new FloatingIconViewModel();
            _iconWindow = new FloatingIconWindow { DataContext = iconVm };

            _mainVm.OnPendingOrderCountChanged += iconVm.SetOrderCount;
            _mainVm.OnConnectionWarningChanged += warning => iconVm.IsConnectionWarning = warning;
            _mainVm.OnNewOrderReceived += () =>
            {
                var newest = _mainVm.PendingOrders.OrderByDescending(o => o.OrderId).FirstOrDefault();
                if (newest != null) new ToastWindow(newest, new ReceiptPrintService()).Show();
            };
            _mainVm.OnLogoutRequest = Logout;
            _mainWindow.Loaded += (s, a) => _mainVm.StartUpdateCheckWhenMainWindowShown();

            MainWindow = _mainWindow;
            _mainWindow.Show();
            _iconWindow.Show();

            _ = _heartbeat.SendStartAsync();
            _beatTimer.Start();
        }

        private async void Logout()
        {
            if (_loggingOut || _mainVm == null) return;
            _loggingOut = true;
            _beatTimer.Stop();
            _mainVm.StopPolling();
            await new ApiService().LogoutAsync();   // logs its own failures and always forgets the token
            _iconWindow?.Close();
            _mainWindow?.CloseForLogout();
            _mainVm = null;
            ShowLogin();
        }
    }
}
