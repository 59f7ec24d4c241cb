/*
 * Small non-modal notice in the bottom-right corner of the work area, green for success and red
 * for failure. It closes itself after the given number of seconds, or when clicked.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace pelnetra.Views
{
    public partial class MessageToast : Window
    {
        public MessageToast(string title, string message, bool success, int seconds)
        {
            InitializeComponent();
            TitleText.Text = title;
            MessageText.Text = message;
            Frame.BorderBrush = success ? Brushes.SeaGreen : Brushes.IndianRed;
            Frame.Background = Brushes.White;

            var workArea = SystemParameters.WorkArea;
            Left = workArea.Right - Width - 8;
            Top = workArea.Bottom - Height - 8;

            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(1, seconds)) };
            timer.Tick += (s, e) => Close();
            Closed += (s, e) => timer.Stop();   // also when closed early by a click
            timer.Start();
        }

        public static void Show(string title, string message, bool success, int seconds)
        {
            new MessageToast(title, message, success, seconds).Show();
        }

        private void OnClick(object sender, MouseButtonEventArgs e) => Close();
    }
}
