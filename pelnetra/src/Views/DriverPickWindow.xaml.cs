/*
 * Modal driver picker for accepting an order. It lists the shop's drivers and, when auto-dispatch
 * is on, preselects its pickup driver. Pick returns (true, driver id) for an accept with the
 * selected driver, (true, 0) for an accept left unassigned, and (false, 0) when the user backs
 * out.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using pelnetra.Models;

namespace pelnetra.Views
{
    public partial class DriverPickWindow : Window
    {
        private bool _ok;
        private long _driverId;

        public DriverPickWindow(string title, List<DriverDto> drivers, AutoDispatchInfo autoDispatch)
        {
            InitializeComponent();
            TitleText.Text = title;
            DriverList.ItemsSource = drivers;
            if (autoDispatch != null && autoDispatch.On)
            {
                DriverList.SelectedItem = drivers.FirstOrDefault(d => d.Id == autoDispatch.PickupDriverId);
                AutoDispatchText.Text = $"자동배차 기사: {autoDispatch.Name}";
            }
            else
            {
                AutoDispatchText.Visibility = Visibility.Collapsed;
            }
        }

        public static (bool ok, long driverId) Pick(string title, List<DriverDto> drivers, AutoDispatchInfo autoDispatch)
        {
            var window = new DriverPickWindow(title, drivers, autoDispatch);
            var main = Application.Current?.MainWindow;
            if (main != null && main.IsVisible)
            {
                window.Owner = main;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            window.ShowDialog();
            return (window._ok, window._driverId);
        }

        private void OnAcceptClick(object sender, RoutedEventArgs e)
        {
            if (DriverList.SelectedItem is not DriverDto driver)
            {
                CustomMessageBoxWindow.Show("기사를 선택해 주세요.\n기사 없이 접수하려면 [미배정 접수]를 눌러 주세요.", "알림");
                return;
            }
            _ok = true;
            _driverId = driver.Id;
            Close();
        }

        private void OnUnassignedClick(object sender, RoutedEventArgs e)
        {
            _ok = true;
            _driverId = 0;
            Close();
        }
    }
}
