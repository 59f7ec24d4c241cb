/*
 * Holds the waiting-order count and the connection-warning flag for the floating icon, and raises
 * change notifications through BaseViewModel so bindings refresh. HasOrders is computed from the
 * count and is announced again only when the count actually changes.
 */
using System.Windows;
using System.Windows.Input;
using pelnetra.Infrastructure;

namespace pelnetra.ViewModels
{
    /// <summary>
    /// 플로팅 아이콘 뷰모델
    /// </summary>
    public class FloatingIconViewModel : BaseViewModel
    {
        private int _orderCount = 0;
        private bool _isConnectionWarning;

        public int OrderCount
        {
            get => _orderCount;
            set
            {
                // SetProperty returns false when the value is unchanged, so HasOrders is notified
                // only on a real change.
                if (SetProperty(ref _orderCount, value))
                {
                    OnPropertyChanged(nameof(HasOrders));
                }
            }
        }
        public bool HasOrders => OrderCount > 0;

        /// <summary>
        /// 연결 경고 상태
        /// </summary>
        public bool IsConnectionWarning
        {
            get => _isConnectionWarning;
            set => SetProperty(ref _isConnectionWarning, value);
        }

        /// <summary>
        /// 메인 창 열기 명령
        /// </summary>
        public ICommand OpenMainWindowCommand { get; set; }

        public FloatingIconViewModel()
        {
            // 메인 창 열기
            OpenMainWindowCommand = new RelayCommand(() =>
            {
                var main = Application.Current?.MainWindow;
                if (main == null) return;
                main.Show();
                if (main.WindowState == WindowState.Minimized) main.WindowState = WindowState.Normal;
                main.Activate();
            });
        }

        /// <summary>
        /// 주문 카운트 증가
        /// </summary>
        public void IncrementOrderCount()
        {
            // Goes through the setter, so both the OrderCount and HasOrders notifications fire.
            OrderCount++;
        }

        /// <summary>
        /// 주문 카운트 초기화
        /// </summary>
        public void ResetOrderCount()
        {
            OrderCount = 0;
        }

        /// <summary>
        /// 특정 개수로 설정
        /// </summary>
        public void SetOrderCount(int count)
        {
            // Negative counts are clamped to zero: SetOrderCount(-3) stores 0.
            OrderCount = count < 0 ? 0 : count;
        }
    }
}
