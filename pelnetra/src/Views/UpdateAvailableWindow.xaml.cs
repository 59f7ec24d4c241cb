/*
 * Tells the user that a new version exists, showing its version and an optional message. The user
 * can open the setup link or put the update off, and both choices call MarkUpdatePrompted on the
 * shared UpdateService before the window closes.
 */
using System;
using System.Diagnostics;
using System.Windows;
using pelnetra.Models;
using pelnetra.Services;

namespace pelnetra.Views
{
    public partial class UpdateAvailableWindow : Window
    {
        private readonly UpdateInfo _updateInfo;
        private readonly UpdateService _updateService;

        public UpdateAvailableWindow(UpdateInfo updateInfo, UpdateService updateService)
        {
            InitializeComponent();
            _updateInfo = updateInfo;
            _updateService = updateService;

            VersionText.Text = $"새 버전 v{updateInfo.Version}이 있습니다.";

            // A blank message collapses its text block, so only the version line is shown.
            if (!string.IsNullOrWhiteSpace(updateInfo.Message))
            {
                MessageText.Text = updateInfo.Message;
            }
            else
            {
                MessageText.Visibility = Visibility.Collapsed;
            }
        }

        private void OnDownloadClick(object sender, RoutedEventArgs e)
        {
            // UseShellExecute lets the shell open SetupUrl with its default handler, such as a
            // browser for a web address.
            try
            {
                // 다운로드 링크를 브라우저로 열기
                Process.Start(new ProcessStartInfo
                {
                    FileName = _updateInfo.SetupUrl,
                    UseShellExecute = true
                });

                // This runs only if Process.Start did not throw, so a failed launch leaves the
                // window open and the prompt unmarked.
                _updateService.MarkUpdatePrompted();
                Close();
            }
            catch (Exception ex)
            {
                CustomMessageBoxWindow.Show($"다운로드 링크 열기 실패: {ex.Message}", "오류", false, false);
            }
        }

        private void OnLaterClick(object sender, RoutedEventArgs e)
        {
            // Putting the update off counts as prompted, just like downloading.
            _updateService.MarkUpdatePrompted();
            Close();
        }
    }
}
