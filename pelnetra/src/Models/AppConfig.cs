/*
 * Bindable settings models. Each setter stores the value and raises PropertyChanged, even when the
 * value is unchanged, so WPF bindings refresh. Null strings are replaced by defaults, and the two
 * alarm counts are clamped to 1 through 10, including values that JSON deserialization assigns
 * through the setters. AppConfig carries a top-level port, baud rate and paper width, a list of
 * per-printer PrinterConfig entries, alarm and notice state, volume, update settings and API base
 * URLs.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace pelnetra.Models
{
    /// <summary>
    /// One printer's serial settings plus flags for customer, store and kitchen use. Defaults are
    /// COM1, 9600 baud and width 80, with no flag set.
    /// </summary>
    public class PrinterConfig : INotifyPropertyChanged
    {
        private string _portName = "COM1";
        private int _baudRate = 9600;
        private int _paperWidth = 80;
        private bool _useForCustomer = false;
        private bool _useForStore = false;
        private bool _useForKitchen = false;

        /// <summary>
        /// Pins the JSON name to PortName regardless of serializer naming settings.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("PortName")]
        public string PortName
        {
            get => _portName;
            // Null becomes COM1, so the port name is never null.
            set { _portName = value ?? "COM1"; OnPropertyChanged(); }
        }

        public int BaudRate
        {
            get => _baudRate;
            // Not range-checked; any int is accepted.
            set { _baudRate = value; OnPropertyChanged(); }
        }

        public int PaperWidth
        {
            get => _paperWidth;
            set { _paperWidth = value; OnPropertyChanged(); }
        }

        public bool UseForCustomer
        {
            get => _useForCustomer;
            set { _useForCustomer = value; OnPropertyChanged(); }
        }

        public bool UseForStore
        {
            get => _useForStore;
            set { _useForStore = value; OnPropertyChanged(); }
        }

        public bool UseForKitchen
        {
            get => _useForKitchen;
            set { _useForKitchen = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
    public class AppConfig : INotifyPropertyChanged
    {
        private string _portName = "COM1";
        public string PortName
        {
            get => _portName;
            set { _portName = value ?? "COM1"; OnPropertyChanged(); }
        }

        private int _baudRate = 9600;
        public int BaudRate
        {
            get => _baudRate;
            set { _baudRate = value; OnPropertyChanged(); }
        }

        private int _paperWidth = 80;
        public int PaperWidth
        {
            get => _paperWidth;
            set { _paperWidth = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Starts empty rather than null. The setter replaces the whole collection, so handlers
        /// attached to the old collection's CollectionChanged do not see the new one.
        /// </summary>
        private ObservableCollection<PrinterConfig> _printers = new ObservableCollection<PrinterConfig>();
        public ObservableCollection<PrinterConfig> Printers
        {
            get => _printers;
            set { _printers = value; OnPropertyChanged(); }
        }

        private int _alarmRepeatCount = 3;
        public int AlarmRepeatCount
        {
            get => _alarmRepeatCount;
            // Clamped: 0 becomes 1, 15 becomes 10, and 4 stays 4.
            set { _alarmRepeatCount = value < 1 ? 1 : (value > 10 ? 10 : value); OnPropertyChanged(); }
        }

        // 웹 자동 수락 시 알람 횟수 (기본 2)
        private int _autoAcceptAlarmCount = 2;

        // 자동 수락 기능 사용 여부
        private bool _autoOrderAcceptEnabled = false;
        public bool AutoOrderAcceptEnabled
        {
            get => _autoOrderAcceptEnabled;
            set { _autoOrderAcceptEnabled = value; OnPropertyChanged(); }
        }
        public int AutoAcceptAlarmCount
        {
            get => _autoAcceptAlarmCount;
            // Same 1 to 10 clamp as AlarmRepeatCount, with a default of 2.
            set { _autoAcceptAlarmCount = value < 1 ? 1 : (value > 10 ? 10 : value); OnPropertyChanged(); }
        }

        public bool NoticeInitialized
        {
            get => _noticeInitialized;
            set { _noticeInitialized = value; OnPropertyChanged(); }
        }
        private bool _noticeInitialized = false;
        public long LastReadNoticeId
        {
            get => _lastReadNoticeId;
            set { _lastReadNoticeId = value; OnPropertyChanged(); }
        }
        private long _lastReadNoticeId = 0;

        // 알람음 볼륨
        private double _volume = 0.5;
        /// <summary>
        /// Not clamped; defaults to 0.5.
        /// </summary>
        public double Volume
        {
            get => _volume;
            set { _volume = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Starts as a fresh UpdateConfig; the setter also accepts null.
        /// </summary>
        private UpdateConfig _update = new UpdateConfig();
        public UpdateConfig Update
        {
            get => _update;
            set { _update = value; OnPropertyChanged(); }
        }

        private string _apiBaseUrl = "";
        public string ApiBaseUrl
        {
            get => _apiBaseUrl;
            // Null becomes an empty string, as it does for AlimtalkApiBaseUrl.
            set { _apiBaseUrl = value ?? ""; OnPropertyChanged(); }
        }

        private string _alimtalkApiBaseUrl = "";
        public string AlimtalkApiBaseUrl
        {
            get => _alimtalkApiBaseUrl;
            set { _alimtalkApiBaseUrl = value ?? ""; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this without
        /// arguments.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
