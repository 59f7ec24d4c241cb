/*
 * Shows a small topmost pop-up in the bottom-right corner of the work area with an order's address
 * and requested pickup time. Accepting prints the order as a receipt, and then the window closes.
 */
using System;
using System.Windows;
using pelnetra.Models;
using pelnetra.Services;

namespace pelnetra.Views
{
    public partial class ToastWindow : Window
    {
        private readonly OrderDto _order;
        private readonly ReceiptPrintService _printService;

        public ToastWindow(OrderDto order, ReceiptPrintService printService)
        {
            InitializeComponent();
            _order = order;
            _printService = printService;

            AddrText.Text = _order.Address;
            TimeText.Text = _order.PickupTimeRangeText + "까지 수거 희망";

            // WorkArea leaves out the taskbar. With the XAML Width of 320, a work area ending at x
            // 1920 puts Left at 1600.
            var workArea = SystemParameters.WorkArea;
            Left = workArea.Right - Width;
            Top = workArea.Bottom - Height;
        }

        private async void OnAcceptClick(object sender, RoutedEventArgs e)
        {
            // Falls back to a fixed app name when the order has no shop name.
            var shopName = string.IsNullOrEmpty(_order.ShopName) ? "세탁주문앱" : _order.ShopName;
            // The printer settings are fixed, including port COM1. The window closes whether
            // printing succeeds or not, after showing any error message.
            var (ok, msg) = await _printService.PrintOrderAsync(_order, shopName, "COM1", 9600, 80, "");
            if (!ok)
            {
                MessageBox.Show($"출력 실패: {msg}\n(프린터가 COM1에 연결되어 있는지 확인하세요)");
            }
            Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e) => Close();
    }
}
