/*
 * Gives view models a shared INotifyPropertyChanged implementation. SetProperty stores a new value
 * and raises PropertyChanged only when it differs from the old one.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace pelnetra.ViewModels
{
    /// <summary>
    /// 모든 ViewModel의 기본 클래스
    /// INotifyPropertyChanged 구현
    /// </summary>
    public class BaseViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// 속성 변경 알림 이벤트
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// 속성 변경을 알리는 메서드
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // CallerMemberName supplies the calling property's name. When there are no
            // subscribers, the null check skips the event.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// 속성을 설정하고 변경 알림
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
        {
            // object.Equals compares by value for types that override Equals and treats two nulls
            // as equal, so no event fires in those cases.
            if (Equals(storage, value))
                return false;

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
