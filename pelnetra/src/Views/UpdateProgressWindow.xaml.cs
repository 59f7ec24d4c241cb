/*
 * Displays one centered message in a fixed-size window, by default a notice that the update is
 * installing and the app will restart.
 */
using System.Windows;

namespace pelnetra.Views
{
    public partial class UpdateProgressWindow : Window
    {
        public UpdateProgressWindow(string message = "업데이트 확인 및 설치 중입니다. 완료후 자동으로 재실행됩니다.\n다소 시간이 걸릴 수 있습니다. 잠시 기다려 주세요.")
        {
            InitializeComponent();
            MessageText.Text = message;
        }
    }
}
