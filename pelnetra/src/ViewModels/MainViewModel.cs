/*
 * Drives the whole main window of the shop app: it polls the server for pending orders, and for
 * completed orders while that tab is open, merging each result into the bound lists in place. A
 * new order sounds an alarm. When automatic acceptance is on, the end of that alarm starts a loop
 * that accepts the orders it rang for, one at a time in order-number order. Manual accept and
 * reject go through dialogs and then move the order to the completed list at once. The same class
 * also handles notices and the text-message balance banner, which come with each poll's server
 * info. It also manages the serial printer settings, reprints, and update checks that launch an
 * external updater and wait for it to finish.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Input;
using Newtonsoft.Json;
using pelnetra.Models;
using pelnetra.Services;
using pelnetra.Infrastructure;
using pelnetra.Views;

namespace pelnetra.ViewModels
{
    /// <summary>
    /// One view model serves every tab, settings and dialog. Constructing it loads the saved
    /// settings and starts polling straight away, so the caller gets a live instance rather than
    /// one that waits for an explicit start.
    /// </summary>
    public class MainViewModel : BaseViewModel
    {
        // Data Collections
        private ObservableCollection<OrderDto> _pendingOrders = new ObservableCollection<OrderDto>();
        /// <summary>
        /// Both lists are normally edited in place, by UpdateObservableCollection and by the accept
        /// and reject handlers that move an order from pending to completed. Bound list views
        /// therefore keep their item objects and selection between polls.
        /// </summary>
        private ObservableCollection<OrderDto> _completedOrders = new ObservableCollection<OrderDto>();

        // Settings
        private AppConfig _config = new AppConfig();
        /// <summary>
        /// Holds the logged-in shop's identity. It is read for the window title, for the admin page
        /// address and for the shop id sent with update error reports.
        /// </summary>
        private LoginConfig _loginConfig = new LoginConfig();

        public ObservableCollection<OrderDto> PendingOrders
        {
            get => _pendingOrders;
            set => SetProperty(ref _pendingOrders, value);
        }

        public ObservableCollection<OrderDto> CompletedOrders
        {
            get => _completedOrders;
            set => SetProperty(ref _completedOrders, value);
        }

        public AppConfig Config
        {
            get => _config;
            set => SetProperty(ref _config, value);
        }

        public LoginConfig LoginConfig
        {
            get => _loginConfig;
            set
            {
                // DisplayShopName is computed from LoginConfig, so a change notification for it
                // must follow every successful replacement of the login data.
                if (SetProperty(ref _loginConfig, value))
                {
                    OnPropertyChanged(nameof(DisplayShopName));
                }
            }
        }

        /// <summary>
        /// Falls back to the fixed app title when no shop name is stored, for example before the
        /// login data has a name.
        /// </summary>
        public string DisplayShopName => !string.IsNullOrEmpty(LoginConfig?.ShopName) ? LoginConfig.ShopName : "세탁주문앱";

        /// <summary>
        /// Recomputed through reflection on every read; nothing is cached.
        /// </summary>
        public string AppVersion => GetAppVersion();

        /// <summary>표시용 버전 — AssemblyInformationalVersion 우선</summary>
        internal static string GetAppVersion()
        {
            // Prefers the informational version and cuts it at the first '+' or '-', whichever
            // comes earlier. For example "2.1.0-rc1+abc" cuts at index 5 and gives "2.1.0".
            // Without that attribute it uses the four-part assembly version, and any exception
            // gives "0.0.0".
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                var informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                if (informational != null && !string.IsNullOrWhiteSpace(informational.InformationalVersion))
                {
                    var v = informational.InformationalVersion;
                    // int.MaxValue marks "character not present": when neither '+' nor '-' occurs,
                    // end stays at int.MaxValue and the whole string is returned unchanged.
                    var end = Math.Min(v.IndexOf('+') >= 0 ? v.IndexOf('+') : int.MaxValue,
                                       v.IndexOf('-') >= 0 ? v.IndexOf('-') : int.MaxValue);
                    return end < int.MaxValue ? v.Substring(0, end) : v;
                }
                return asm.GetName().Version?.ToString() ?? "0.0.0";
            }
            catch
            {
                return "0.0.0";
            }
        }

        // First printer port for basic compatibility
        private string _firstPrinterPortName = "COM1";
        public string FirstPrinterPortName
        {
            get => _firstPrinterPortName;
            // A null assignment from binding becomes "COM1", so the property never holds null.
            set => SetProperty(ref _firstPrinterPortName, value ?? "COM1");
        }

        // Available Ports (Keep for UI binding)
        public ObservableCollection<string> AvailablePorts { get; } = new ObservableCollection<string>();

        // Available Baud Rates
        public ObservableCollection<int> AvailableBaudRates { get; } = new ObservableCollection<int> { 9600, 19200, 38400, 57600, 115200 };

        // Available Paper Widths
        public ObservableCollection<int> AvailablePaperWidths { get; } = new ObservableCollection<int> { 58, 80 };

        /// <summary>
        /// RefreshOrders repoints this at the list's object with the same OrderId after each merge,
        /// and accept or reject sets it to null.
        /// </summary>
        private OrderDto? _selectedOrder;
        public OrderDto? SelectedOrder
        {
            get => _selectedOrder;
            set => SetProperty(ref _selectedOrder, value);
        }

        /// <summary>
        /// Chooses which day the completed-orders fetch asks for: Today sends DateTime.Today,
        /// Yesterday sends one day earlier.
        /// </summary>
        public enum DateFilterType { Today, Yesterday }
        private DateFilterType _currentDateFilter = DateFilterType.Today;
        public DateFilterType CurrentDateFilter
        {
            get => _currentDateFilter;
            set
            {
                // IsTodayFilter and IsYesterdayFilter are derived from this value, so both are
                // re-announced only when SetProperty reports an actual change.
                if (SetProperty(ref _currentDateFilter, value))
                {
                    OnPropertyChanged(nameof(IsTodayFilter));
                    OnPropertyChanged(nameof(IsYesterdayFilter));
                }
            }
        }

        // ------------------------- 통신 상태(연결 끊김 경고) -------------------------
        private const int ConnectionWarningThreshold = 3;     // 연속 폴링 실패 N회 이상이면 경고

        /// <summary>
        /// Counts consecutive failed refreshes. Any fully successful RefreshOrders resets it to 0,
        /// and the third failure in a row turns on the warning. For example fail, fail, success
        /// leaves it at 0 with no warning, while fail, fail, fail raises it.
        /// </summary>
        private int _pollingFailCount;                        // 연속 폴링(주문 갱신) 실패 횟수
        private bool _isConnectionWarning;
        public bool IsConnectionWarning
        {
            get => _isConnectionWarning;
            set
            {
                // The event fires only when the flag really flips, so the fourth and later
                // failures in a row do not fire it again.
                if (SetProperty(ref _isConnectionWarning, value))
                    OnConnectionWarningChanged?.Invoke(value);
            }
        }
        public event Action<bool>? OnConnectionWarningChanged;

        // ------------------------- 알림톡 잔액(서버 응답으로 유지) -------------------------
        private string _smsState = "ok";
        /// <summary>
        /// State and balance are only written by ApplyServerInfo from the server's poll response;
        /// the initial "ok" keeps the banner hidden until then.
        /// </summary>
        private int? _smsBalance;

        /// <summary>
        /// Only the exact strings "warn" and "block" show the banner; any other state string,
        /// including an unknown one, hides it.
        /// </summary>
        public bool IsSmsBannerVisible => _smsState == "warn" || _smsState == "block";
        public bool IsSmsBlock => _smsState == "block";
        public string SmsBannerText
        {
            get
            {
                // A known balance is formatted with N0, so no decimals and the current culture's
                // group separator (12345 becomes "12,345" in a comma culture). A null balance
                // shows a fixed word in place of the amount.
                string bal = _smsBalance.HasValue ? $"{_smsBalance.Value:N0}원" : "부족";
                return _smsState == "block"
                    ? $"알림톡 잔액이 {bal}이라 고객 알림톡 발송이 제한되었습니다. 충전하시면 바로 다시 발송됩니다."
                    : $"알림톡 잔액이 {bal} 남았습니다. 충전을 권장합니다.";
            }
        }

        // ------------------------- 공지(폴링 info에 실려옴) -------------------------
        private ObservableCollection<NoticeDto> _notices = new ObservableCollection<NoticeDto>();
        public ObservableCollection<NoticeDto> Notices
        {
            get => _notices;
            set => SetProperty(ref _notices, value);
        }

        // 폴링에 실려온 최신 공지 ID (새 공지 점 표시용). Config.LastReadNoticeId 보다 크면 안읽음
        private long _noticeLatest;
        /// <summary>
        /// Stays false until the first server info has set NoticeInitialized, then is true while
        /// the latest notice id exceeds the last one read. For example last read 40 and latest 42
        /// give true; opening the notices tab raises last read to 42 and makes it false.
        /// </summary>
        public bool HasNewNotice => Config.NoticeInitialized && _noticeLatest > Config.LastReadNoticeId;
        private string _latestNoticeSubject = "";
        /// <summary>
        /// The subject comes from the most recent successful LoadNoticesAsync; before any load, or
        /// when the newest notice has no subject, a generic line is shown.
        /// </summary>
        public string NewNoticeText
            => string.IsNullOrEmpty(_latestNoticeSubject) ? "새 공지가 있습니다" : $"새 공지 · {_latestNoticeSubject}";
        public bool IsNoticesEmpty => Notices.Count == 0;
        /// <summary>
        /// Gate that makes an overlapping LoadNoticesAsync call return at once instead of starting
        /// a second request.
        /// </summary>
        private bool _noticesLoading;

        // ------------------------- 자동 접수 상태 표시 -------------------------
        private string _autoAcceptStatusText = "아직 자동 접수한 주문이 없습니다.";
        /// <summary>설정 화면의 자동 접수 상태 한 줄.</summary>
        public string AutoAcceptStatusText
        {
            get => _autoAcceptStatusText;
            // Only AutoAcceptOneAsync writes this, after a successful automatic accept or after an
            // order's final failed attempt.
            private set => SetProperty(ref _autoAcceptStatusText, value);
        }

        // UI State
        public bool IsTodayFilter => CurrentDateFilter == DateFilterType.Today;
        public bool IsYesterdayFilter => CurrentDateFilter == DateFilterType.Yesterday;

        // Pagination for Completed Orders
        private const int CompletedPageSize = 20;
        /// <summary>
        /// This is the total row count requested, not an offset. Each "load more" adds 20 and
        /// refetches from the first row, so the limit goes 20, 40, 60. Switching to the completed
        /// tab or changing the date filter resets it to 20.
        /// </summary>
        private int _completedFetchLimit = CompletedPageSize;
        private bool _canLoadMoreCompleted;
        /// <summary>
        /// Set after each completed fetch to whether the server returned at least the requested
        /// number of rows. For example a limit of 40 that returns 35 rows turns "load more" off.
        /// </summary>
        public bool CanLoadMoreCompleted
        {
            get => _canLoadMoreCompleted;
            set => SetProperty(ref _canLoadMoreCompleted, value);
        }


        // Commands
        public ICommand SwitchTabCommand { get; private set; }
        public ICommand SwitchDateFilterCommand { get; private set; }
        public ICommand LoadMoreCompletedCommand { get; private set; }
        public ICommand SelectOrderCommand { get; private set; }
        public ICommand AcceptAndPrintCommand { get; private set; }
        public ICommand AcceptOrderCommand { get; private set; }
        public ICommand CancelOrderCommand { get; private set; }
        public ICommand RejectOrderCommand { get; private set; }
        public ICommand ReprintOrderCommand { get; private set; }
        public ICommand SaveConfigCommand { get; private set; }
        public ICommand TestPrintCommand { get; private set; }
        public ICommand TestSoundCommand { get; private set; }
        public ICommand OpenAdminLinkCommand { get; private set; }
        public ICommand OpenRemoteSupportCommand { get; private set; }
        public ICommand LogoutCommand { get; private set; }
        public ICommand OpenSmsChargeCommand { get; private set; }
        public ICommand OpenNoticesCommand { get; private set; }
        public ICommand ExitCommand { get; private set; }
        public ICommand CopyTextCommand { get; private set; }
        public ICommand AddPrinterCommand { get; private set; }
        public ICommand RemovePrinterCommand { get; private set; }
        public ICommand RefreshPortsCommand { get; private set; }
        public ICommand CheckForUpdatesCommand { get; private set; }

        // Services
        private readonly ReceiptPrintService _printService;
        private readonly SoundService _soundService;
        /// <summary>
        /// All services are created by the constructor and owned by this instance; no other code in
        /// this class replaces them.
        /// </summary>
        private readonly ApiService _apiService;
        private readonly ErrorReportService _errorReportService;
        /// <summary>
        /// These are DispatcherTimers, so their Tick handlers run on the UI thread. This is why the
        /// polling and prefetch handlers can touch bound state after their awaits.
        /// </summary>
        private readonly DispatcherTimer _pollingTimer;
        private readonly DispatcherTimer _prefetchTimer;
        private readonly DispatcherTimer _simulationTimer;

        // State
        private TabType _currentTab = TabType.Pending;
        public TabType CurrentTab
        {
            get => _currentTab;
            set
            {
                // The four tab flags are derived from CurrentTab and are re-announced together
                // whenever the tab actually changes.
                if (SetProperty(ref _currentTab, value))
                {
                    OnPropertyChanged(nameof(IsPendingTab));
                    OnPropertyChanged(nameof(IsCompletedTab));
                    OnPropertyChanged(nameof(IsNoticesTab));
                    OnPropertyChanged(nameof(IsSettingsTab));
                }
            }
        }

        public bool IsPendingTab => CurrentTab == TabType.Pending;
        public bool IsCompletedTab => CurrentTab == TabType.Completed;
        public bool IsNoticesTab => CurrentTab == TabType.Notices;
        public bool IsSettingsTab => CurrentTab == TabType.Settings;

        // 신규(접수대기) 주문 건수 변경 알림 — TrayIcon 배지 갱신용
        public event Action<int>? OnPendingOrderCountChanged;
        // 로그아웃 요청
        public Action? OnLogoutRequest;
        /// <summary>
        /// Raised only from RefreshOrders, together with the alarm, when a poll brings a pending
        /// order whose id is above every id already listed. The pending-count event above it fires
        /// after every pending merge and after every local accept or reject.
        /// </summary>
        public event Action? OnNewOrderReceived; // 알림 창 표시 요청

        /// <summary>true면 시작 시 업데이트 확인을 건너뜀.</summary>
        private readonly bool _skipUpdateCheck;

        /// <summary>시작 시 업데이트 확인을 1번만 실행하기 위한 플래그.</summary>
        private bool _updateCheckScheduledOrDone;
        /// <summary>자동 업데이트 팝업이 한 번만 뜨도록 하는 플래그.</summary>
        private bool _updateNotificationShown;

        /// <summary>수동 "주문 접수" 흐름이 진행 중이면 true. 재진입 방지.</summary>
        private bool _manualAcceptBusy;

        /// <summary>
        /// The parameterless form keeps the startup update check enabled.
        /// </summary>
        public MainViewModel() : this(skipUpdateCheck: false) { }

        /// <param name="skipUpdateCheck">true면 시작 시 업데이트 확인을 건너뜀.</param>
        public MainViewModel(bool skipUpdateCheck)
        {
            // Setup order matters. Services and timers are created first and settings are loaded.
            // A fallback printer is added, commands are bound and the static ApiService events are
            // hooked. Ports are listed, and only then does polling start, with one refresh
            // launched at once so the list fills without waiting the first 5 seconds.
            _skipUpdateCheck = skipUpdateCheck;
            _printService = new ReceiptPrintService();
            _soundService = new SoundService();
            _apiService = new ApiService();
            _errorReportService = new ErrorReportService();

            _pollingTimer = new DispatcherTimer();
            _prefetchTimer = new DispatcherTimer();
            _simulationTimer = new DispatcherTimer();

            // Load Config from Local Services
            Config = LocalSettingsService.LoadAppConfig();
            LoginConfig = LocalSettingsService.LoadLoginConfig();

            // Initialize Printer List if empty (Migration fallback is already in LoadAppConfig but just in case)
            if (Config.Printers.Count == 0)
            {
                // A config without printers gets one built from the legacy single-port fields and
                // enabled for all three receipt copies. Reprint and test print then have a target
                // right after startup.
                Config.Printers.Add(new PrinterConfig
                {
                    PortName = Config.PortName ?? "COM1",
                    BaudRate = Config.BaudRate,
                    PaperWidth = Config.PaperWidth,
                    UseForCustomer = true,
                    UseForStore = true,
                    UseForKitchen = true
                });
            }

            // Update helper property for binding convenience
            FirstPrinterPortName = Config.Printers.Count > 0 ? (Config.Printers[0].PortName ?? "COM1") : (Config.PortName ?? "COM1");

            // Handlers taking object check the parameter type themselves and ignore anything that
            // is not an OrderDto. AcceptAndPrint and AcceptOrder both call AcceptOrder, and Cancel
            // and Reject both call RejectOrder.
            SwitchTabCommand = new RelayCommand<string>(SwitchTab);
            SwitchDateFilterCommand = new RelayCommand<string>(SwitchDateFilter);
            LoadMoreCompletedCommand = new RelayCommand(LoadMoreCompleted);
            SelectOrderCommand = new RelayCommand<OrderDto>(SelectOrder);
            AcceptAndPrintCommand = new RelayCommand<object>(AcceptOrder);
            AcceptOrderCommand = new RelayCommand<object>(AcceptOrder);
            CancelOrderCommand = new RelayCommand<object>(RejectOrder);
            RejectOrderCommand = new RelayCommand<object>(RejectOrder);
            ReprintOrderCommand = new RelayCommand<object>(ReprintOrder);
            SaveConfigCommand = new RelayCommand(SaveConfig);
            TestPrintCommand = new RelayCommand(TestPrint);
            TestSoundCommand = new RelayCommand(TestSound);
            OpenAdminLinkCommand = new RelayCommand(OpenAdminLink);
            OpenRemoteSupportCommand = new RelayCommand(RemoteSupportLauncher.Open);
            LogoutCommand = new RelayCommand(Logout);
            OpenSmsChargeCommand = new RelayCommand(OpenSmsCharge);
            OpenNoticesCommand = new RelayCommand(() => SwitchTab("Notices"));
            // These events are static on ApiService, so any ApiService call can raise them. Both
            // handlers hop onto the UI dispatcher before showing dialogs.
            ApiService.SessionExpired += OnSessionExpired;
            ApiService.ShopBlocked += OnShopBlocked;
            ExitCommand = new RelayCommand(Exit);
            CopyTextCommand = new RelayCommand<string>(CopyText);
            AddPrinterCommand = new RelayCommand(AddPrinter);
            RemovePrinterCommand = new RelayCommand<PrinterConfig>(RemovePrinter);
            RefreshPortsCommand = new RelayCommand(RefreshPorts);
            CheckForUpdatesCommand = new RelayCommand(CheckForUpdates);

            // Listing ports here ensures every saved printer port is already in AvailablePorts,
            // and blank printer ports are filled, before the settings tab is ever shown.
            LoadPorts();
            StartPolling();
            StartPrefetchTimer();
            // Started without awaiting; its own catch turns any failure into a polling-failure
            // count.
            RefreshOrders();
        }

        /// <summary>창 로드 직후 1회만 호출됨(MainWindow.Loaded). skipUpdateCheck면 실행 안 함.</summary>
        public void StartUpdateCheckOnAppStartup()
        {
            // The flag is set before the check starts, so a second call made while the first check
            // is still waiting returns immediately.
            if (_skipUpdateCheck || _updateCheckScheduledOrDone)
                return;

            _updateCheckScheduledOrDone = true;
            // Fire-and-forget: CheckUpdateDirectlyAsync catches and logs every exception itself,
            // so nothing escapes to the caller.
            CheckUpdateDirectlyAsync();
        }

        /// <summary>MainWindow.Loaded 이벤트 전용. 창 로드 직후 1회만 호출되도록 MainWindow에서 처리.</summary>
        public void StartUpdateCheckWhenMainWindowShown()
        {
            StartUpdateCheckOnAppStartup();
        }

        /// <summary>update.json을 직접 fetch하여 최신 버전 확인. 업데이트 있으면 팝업 표시.</summary>
        private async Task CheckUpdateDirectlyAsync()
        {
            UpdateFeedJson? feed;
            try
            {
                // Waits 1.5 seconds before contacting the feed.
                await Task.Delay(1500);

                // A fresh HttpClient per check with a 10-second timeout; the feed request carries
                // a fixed User-Agent header.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                client.DefaultRequestHeaders.Add("User-Agent", "PelneTra/1.0");
                var json = await client.GetStringAsync(AutoUpdaterLauncher.GetUpdateFeedUrl());
                feed = JsonConvert.DeserializeObject<UpdateFeedJson>(json);

                var setupUrl = feed?.GetSetupUrl();
                // The feed must name a latest version and a setup address (url, or full_url as
                // fallback). Otherwise the startup check only writes a skip line to the log and
                // shows nothing.
                if (feed == null || string.IsNullOrEmpty(feed.latest) || string.IsNullOrEmpty(setupUrl))
                {
                    WriteUpdateCheckLog($"skip: feed={feed != null}, latest={feed?.latest ?? "null"}, setupUrl={setupUrl ?? "null"}");
                    return;
                }

                string currentVersion = GetCurrentVersion();
                // Only the first three numeric parts of each version are compared, so a
                // build-number difference alone never counts as newer.
                bool isNewer = IsNewerVersion(feed.latest, currentVersion);
                WriteUpdateCheckLog($"check: current={currentVersion}, latest={feed.latest}, isNewer={isNewer}");

                if (isNewer)
                {
                    // The prompt runs through the dispatcher. The _updateNotificationShown flag
                    // allows at most one automatic prompt per instance even if this path were
                    // reached twice.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (_updateNotificationShown) return;
                        _updateNotificationShown = true;
                        var ok = CustomMessageBoxWindow.Show(
                            $"새 버전 v{feed.latest}이 있습니다.\n지금 설치하시겠습니까?",
                            "업데이트",
                            showYesNo: true,
                            yesIsDefault: true);
                        // No process is passed here, so RunUpdaterWithProgressWindow launches the
                        // updater itself.
                        if (ok)
                            RunUpdaterWithProgressWindow("업데이트 설치 중입니다. 완료후 자동으로 재실행됩니다.\n다소 시간이 걸릴 수 있습니다. 잠시 기다려 주세요.");
                    });
                }
            }
            catch (Exception ex)
            {
                // At startup every failure, whether network, JSON or dispatcher, is only logged;
                // the user sees nothing.
                WriteUpdateCheckLog("error: " + ex.Message);
            }
        }

        /// <summary>
        /// Tries the executing assembly first and the entry assembly second. Each is read the same
        /// way as GetAppVersion, and a failure on one is swallowed before moving to the next.
        /// "0.0.0" is returned only when neither yields a version.
        /// </summary>
        private string GetCurrentVersion()
        {
            foreach (var assembly in new[] { Assembly.GetExecutingAssembly(), Assembly.GetEntryAssembly() })
            {
                if (assembly == null) continue;
                try
                {
                    var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                    if (informational != null && !string.IsNullOrWhiteSpace(informational.InformationalVersion))
                    {
                        var version = informational.InformationalVersion;
                        int end = Math.Min(version.IndexOf('+') >= 0 ? version.IndexOf('+') : int.MaxValue,
                            version.IndexOf('-') >= 0 ? version.IndexOf('-') : int.MaxValue);
                        return end < int.MaxValue ? version.Substring(0, end) : version;
                    }
                    var name = assembly.GetName();
                    if (name.Version is Version v)
                        return v.ToString();
                }
                catch { }
            }
            return "0.0.0";
        }

        /// <summary>
        /// Returns false whenever either side cannot be parsed, so a malformed feed never triggers
        /// an install prompt. The tuples compare part by part: (1,10,0) against (1,9,5) is newer
        /// because 10 &gt; 9 decides before the third part is looked at.
        /// </summary>
        private bool IsNewerVersion(string remoteVersion, string localVersion)
        {
            try
            {
                var remote = ParseVersion(remoteVersion);
                var local = ParseVersion(localVersion);
                if (remote == null || local == null) return false;
                return remote.Value.CompareTo(local.Value) > 0;
            }
            catch { return false; }
        }

        private (int, int, int)? ParseVersion(string version)
        {
            if (string.IsNullOrWhiteSpace(version)) return null;
            int plus = version.IndexOf('+');
            int dash = version.IndexOf('-');
            if (plus >= 0 || dash >= 0)
                version = version.Substring(0, Math.Min(plus >= 0 ? plus : int.MaxValue, dash >= 0 ? dash : int.MaxValue));
            var parts = version.Split('.');
            if (parts.Length < 3) return null;
            if (int.TryParse(parts[0], out int a) && int.TryParse(parts[1], out int b) && int.TryParse(parts[2], out int c))
                return (a, b, c);
            return null;
        }

        /// <summary>
        /// Appends one timestamped line to update_check.log under the user's local application data
        /// folder. Every error is swallowed, so logging can never break an update check.
        /// </summary>
        private static void WriteUpdateCheckLog(string message)
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "pelnetra");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "update_check.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
            catch { }
        }

        /// <summary>
        /// Reads the updater's last-error file and trims it. A missing, blank or unreadable file
        /// all give null, so callers show the default message only.
        /// </summary>
        private static string? ReadUpdaterLastError()
        {
            try
            {
                var lastErrorPath = AutoUpdaterLauncher.GetUpdaterLastErrorFilePath();
                if (!File.Exists(lastErrorPath)) return null;
                var text = File.ReadAllText(lastErrorPath)?.Trim();
                return string.IsNullOrWhiteSpace(text) ? null : text;
            }
            catch { return null; }
        }

        /// <summary>
        /// Adds a reason line under the default text only when the updater left a non-blank error.
        /// </summary>
        private static string BuildUpdateFailureMessage(string defaultMessage)
        {
            var reason = ReadUpdaterLastError();
            return string.IsNullOrWhiteSpace(reason)
                ? defaultMessage
                : $"{defaultMessage}\n\n원인: {reason}";
        }

        /// <summary>
        /// Mirrors the update feed JSON; each JsonProperty name matches a key in the feed.
        /// </summary>
        private sealed class UpdateFeedJson
        {
            [JsonProperty("latest")] public string? latest { get; set; }
            [JsonProperty("url")] public string? url { get; set; }
            [JsonProperty("full_url")] public string? full_url { get; set; }
            [JsonProperty("light_url")] public string? light_url { get; set; }
            [JsonProperty("sha256")] public string? sha256 { get; set; }
            [JsonProperty("min_supported")] public string? min_supported { get; set; }
            [JsonProperty("notes")] public string? notes { get; set; }

            /// <summary>설치 파일 URL. 우선 url, 없으면 full_url</summary>
            public string? GetSetupUrl()
            {
                // url wins when it is present and not whitespace; a whitespace-only value counts
                // as missing, the same as null.
                if (!string.IsNullOrWhiteSpace(url)) return url;
                return string.IsNullOrWhiteSpace(full_url) ? null : full_url;
            }
        }

        /// <summary>
        /// The task returned by ReportAsync is not awaited, so this catch only sees exceptions
        /// thrown synchronously by the call itself.
        /// </summary>
        private void ReportUpdateError(string errorMessage, string detail)
        {
            try
            {
                // An empty shop id is sent when no login data is present.
                var shopId = LoginConfig?.ShopId ?? "";
                _errorReportService.ReportAsync("update", errorMessage, detail, shopId);
            }
            catch (Exception ex)
            {
                LogHelper.Log("[UpdateErrorReport] report invoke failed: " + ex.Message);
            }
        }

        private void StartPolling()
        {
            // Each tick awaits a full RefreshOrders, covering the pending fetch, the completed
            // fetch on that tab, server info and auto-accept checks.
            _pollingTimer.Interval = TimeSpan.FromSeconds(5); // 5초마다 확인
            _pollingTimer.Tick += async (s, e) => await RefreshOrders();
            _pollingTimer.Start();
        }

        /// <summary>로그아웃 시 호스트가 호출: 폴링·알림을 멈추고 ApiService 정적 이벤트 구독 해제.</summary>
        public void StopPolling()
        {
            _pollingTimer.Stop();
            _prefetchTimer.Stop();
            StopNotification();
            ApiService.SessionExpired -= OnSessionExpired;
            ApiService.ShopBlocked -= OnShopBlocked;
        }

        private void StartPrefetchTimer()
        {
            // Every 30 seconds the prefetch refreshes the cached recent completed orders.
            _prefetchTimer.Interval = TimeSpan.FromSeconds(30);
            _prefetchTimer.Tick += (s, e) => PrefetchCompletedAsync();
            _prefetchTimer.Start();
        }

        private void StartSimulationTimer()
        {
            _simulationTimer.Interval = TimeSpan.FromSeconds(30);
        }

        /// <summary>완료처리 탭이 아닐 때 최근 주문을 미리 가져와 캐시에 넣음. 다음에 완료처리 탭으로 들어가면 캐시로 먼저 보여줌.</summary>
        private async Task PrefetchCompletedAsync()
        {
            // Skipped on the settings tab, and on the completed tab, where RefreshOrders already
            // fetches that list on every poll.
            if (IsSettingsTab || IsCompletedTab) return;
            try
            {
                // Asks for status 10 with no date and 20 rows, the same status the completed tab
                // requests. Failures here are ignored and do not count toward the connection
                // warning.
                var list = await _apiService.GetOrdersByStatusAsync(10, null, CompletedPageSize);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _cachedCompletedOrders = list;
                });
            }
            catch { /* 조용히 무시 */ }
        }

        private List<OrderDto> _cachedCompletedOrders = new List<OrderDto>();

        /// <summary>
        /// The pending list (status 1, up to 20) is fetched on every call, and the completed list
        /// only while its tab is open. The connection-failure state is reset only when every fetch
        /// in this call succeeds; an exception from either fetch counts as one failed poll.
        /// </summary>
        private async Task RefreshOrders()
        {
            try
            {
                // 1. Fetch Pending with same pagination logic usage (though usually only 1-5 pending orders)
                // To be safe and consistent, fetch latest 20 Pending orders
                var newPendingOrders = await _apiService.GetOrdersByStatusAsync(1, null, CompletedPageSize);
                
                // Collection and selection changes happen inside Dispatcher.Invoke because the
                // lists are bound to WPF controls. ApplyServerInfo reads the latest server info
                // that ApiService holds after the fetch.
                Application.Current.Dispatcher.Invoke(() => {
                    ApplyServerInfo(ApiService.LatestServerInfo);
                    // Sound Notification Check: 진짜 "신규" 주문만 — 폴링마다 새로 받아오는 가짜 신규 중복 울림 방지
                    long maxOrderId = PendingOrders.Count > 0 ? PendingOrders.Max(o => o.OrderId) : 0;
                    // "New" is judged against the highest id already listed, before merging. For
                    // example, shown 101 and 103 with fetched 101, 103 and 104 gives max 103, so
                    // 104 is new and the alarm sounds. On the first poll the list is empty, max is
                    // 0, and any pending order counts as new. A late order whose id is below the
                    // max does not ring here.
                    bool hasNew = newPendingOrders.Any(o => o.OrderId > maxOrderId);

                    // 상세를 보고 있는 주문의 Id는 갱신 전에 미리 확보 (원본 객체가 그대로 유지되도록 보호)
                    long? preserveId = (IsPendingTab && SelectedOrder != null) ? SelectedOrder.OrderId : null;

                    // The selected id is captured before the merge because the merge may remove
                    // that order.
                    UpdateObservableCollection(PendingOrders, newPendingOrders);
                    OnPendingOrderCountChanged?.Invoke(PendingOrders.Count);

                    // 재fetch로 같은 내역의 새 DTO가 오면 상세 패널은 이전(옛 행) DTO를 그대로 참조하게 됨.
                    // ListBox는 새 아이템으로 잡히다 옛 아이템으로 되돌아가는 현상 → 같은 주문의 갱신된 원본 객체로 바인딩 연결만 유지
                    if (preserveId != null)
                    {
                        // Points the selection at the listed object with the same id. The merge
                        // keeps existing objects, so this is usually the same reference. If the
                        // order left the list, FirstOrDefault gives null and the selection is
                        // cleared.
                        var refreshed = PendingOrders.FirstOrDefault(o => o.OrderId == preserveId);
                        if (!ReferenceEquals(SelectedOrder, refreshed))
                            SelectedOrder = refreshed;
                    }

                    // A new id sounds the alarm, starting an auto-accept cycle when that option is
                    // on, and requests the popup. Otherwise catch-up may ring for waiting orders
                    // that have not been rung yet.
                    if (hasNew && newPendingOrders.Count > 0)
                    {
                        PlayNotification();
                        OnNewOrderReceived?.Invoke();
                    }
                    else
                    {
                        // 울림 없이 넘어간 대기 주문이 있으면 따라잡기
                        AutoAcceptCatchUp();
                    }

                    // SelectedOrder is now preserved/updated via Collection logic if IDs match
                });

                // 2. Fetch Completed — 완료처리 탭일 때만 가져옴
                if (IsCompletedTab)
                {
                    DateTime date;
                    // Only Today and Yesterday exist, so anything other than Today means one day
                    // earlier.
                    if (CurrentDateFilter == DateFilterType.Today) date = DateTime.Today;
                    else {
                        date = DateTime.Today.AddDays(-1); // Yesterday
                    }
                    
                    // Requests status 10 for the chosen day with the cumulative limit.
                    var newCompletedOrders = await _apiService.GetOrdersByStatusAsync(10, date, _completedFetchLimit);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // The tab is checked again inside the dispatcher because the user may have
                        // switched tabs during the await.
                        long? preserveId = (IsCompletedTab && SelectedOrder != null) ? SelectedOrder.OrderId : null;

                        UpdateObservableCollection(CompletedOrders, newCompletedOrders);
                        CanLoadMoreCompleted = newCompletedOrders.Count >= _completedFetchLimit;

                        if (preserveId != null)
                        {
                            var refreshed = CompletedOrders.FirstOrDefault(o => o.OrderId == preserveId);
                            if (!ReferenceEquals(SelectedOrder, refreshed))
                                SelectedOrder = refreshed;
                        }
                    });
                }
                // Reached only when every fetch in this call succeeded.
                _pollingFailCount = 0;
                IsConnectionWarning = false;
            }
            catch (Exception ex)
            {
                // Each failed refresh adds one. At three in a row IsConnectionWarning turns on,
                // and it stays on until a later refresh succeeds completely.
                _pollingFailCount++;
                LogHelper.Log($"[Polling] Error ({ApiService.BaseHost}) fail={_pollingFailCount}: {ex.Message}");
                // 실패 성격(SSL/DNS/타임아웃/거절/401/5xx)을 로그하고 서버로도 보고(쿨다운)
                NetDiagnostics.ReportFailure("polling", ex);
                if (_pollingFailCount >= ConnectionWarningThreshold)
                    IsConnectionWarning = true;
            }
        }

        /// <summary>
        /// Merges newList into current in place, without replacing objects that are already there.
        /// Missing ids are inserted by descending OrderId, ids absent from newList are removed, and
        /// kept objects get Status and IsPaid copied over. Every other field of an existing object
        /// keeps its first-fetched value. Keeping the objects is what lets bound lists hold their
        /// selection and scroll position.
        /// </summary>
        private void UpdateObservableCollection(ObservableCollection<OrderDto> current, List<OrderDto> newList)
        {
            // Simple diff: Remove missing, Add new at top correctly
            // But to keep UI state (selection), we do smart update.
            
            // 신규 주문(ID > 감시 목록) 자동 넣기
            foreach (var newItem in newList)
            {
                if (!current.Any(x => x.OrderId == newItem.OrderId))
                {
                    // Walks past every entry with a larger id. For example current [9,7,4] with
                    // new item 8 stops at index 1, because 7 > 8 is false, giving [9,8,7,4].
                    int insertIdx = 0;
                    while (insertIdx < current.Count && current[insertIdx].OrderId > newItem.OrderId)
                        insertIdx++;
                    current.Insert(insertIdx, newItem);
                }
            }
            
            // 사라진 주문(API에서 안 오는 것)은 제거, 남은 주문은 상태 갱신
            for (int i = current.Count - 1; i >= 0; i--)
            {
                // Runs backwards so RemoveAt does not shift entries still to be visited. Items
                // inserted above always match themselves in newList and are never removed.
                var item = current[i];
                var stillInApi = newList.FirstOrDefault(x => x.OrderId == item.OrderId);
                if (stillInApi == null)
                {
                    current.RemoveAt(i);
                    continue;
                }
                // 상태·결제값 갱신 (API에서 가져온 값으로)
                if (item.Status != stillInApi.Status)
                    item.Status = stillInApi.Status;
                if (item.IsPaid != stillInApi.IsPaid)
                    item.IsPaid = stillInApi.IsPaid;
            }
        }



        /// <summary>
        /// An unrecognised filter string leaves the filter unchanged but still resets pagination.
        /// The list is refetched only while the completed tab is open.
        /// </summary>
        private void SwitchDateFilter(string? filter)
        {
            if (filter == "Today") CurrentDateFilter = DateFilterType.Today;
            else if (filter == "Yesterday") CurrentDateFilter = DateFilterType.Yesterday;

            ResetCompletedPagination();

            if (IsCompletedTab) RefreshOrders();
        }

        private void LoadInitialData()
        {
        }

        /// <summary>
        /// New printers start at COM1, 9600 baud, 80 mm paper, with all three receipt copies
        /// enabled.
        /// </summary>
        private void AddPrinter()
        {
            Config.Printers.Add(new PrinterConfig 
            { 
                PortName = "COM1", 
                BaudRate = 9600, 
                PaperWidth = 80,
                UseForCustomer = true,
                UseForStore = true,
                UseForKitchen = true
            });
        }

        /// <summary>
        /// Null or unknown entries are ignored. The last printer can be removed, after which
        /// TestPrint reports that none are set and ReprintOrder prints nothing.
        /// </summary>
        private void RemovePrinter(PrinterConfig printer)
        {
            if (printer != null && Config.Printers.Contains(printer))
            {
                Config.Printers.Remove(printer);
            }
        }

        /// <summary>
        /// With auto-accept on, the alarm plays a limited number of times and its completion
        /// triggers acceptance. With it off, the repeat count is played and any pending auto-accept
        /// cycle is invalidated.
        /// </summary>
        public void PlayNotification()
        {
            if (Config.AutoOrderAcceptEnabled)
            {
                // 자동 접수 ON: 알림은 설정된 횟수만큼만 울리고,
                // 알림이 끝난 뒤 대기 주문을 하나씩 자동 접수한다.
                long token = ++_autoAcceptCycleToken;
                // Each new cycle gets a fresh token, so callbacks from earlier cycles no longer
                // match. For example, two orders a second apart start two cycles, and only the
                // second cycle's completion can trigger acceptance.
                _autoAcceptCycleActive = true;
                // The alarm count is clamped to 1..10, so a saved 0 plays once and 15 plays ten
                // times.
                var played = _soundService.PlayAsync(
                    Config.Volume,
                    Math.Clamp(Config.AutoAcceptAlarmCount, 1, 10),
                    "sound.wav");
                // The task is discarded on purpose; AutoAcceptAfterAlarmAsync handles cancellation
                // and errors of the alarm itself.
                _ = AutoAcceptAfterAlarmAsync(played, token);
            }
            else
            {
                // 자동 접수 OFF: 설정된 반복 횟수만큼 울림
                _autoAcceptCycleActive = false;
                _autoAcceptCycleToken++; // 지연 중인 콜백이 있으면 무력화
                // A saved repeat count of 0 or less still plays once.
                _ = PlayNotificationAsync(Math.Max(1, Config.AlarmRepeatCount));
            }
        }

        /// <summary>
        /// Cancels the repeating sound. If an auto-accept cycle is running, it also excludes every
        /// order pending right now, so none of them is accepted automatically until they leave the
        /// pending list. Without an active cycle, exclusions are unchanged. The session-expiry and
        /// shop-blocked handlers call this too.
        /// </summary>
        public void StopNotification()
        {
            _soundService.CancelRepeat();
            // 수동으로 알림을 끄면 떠 있는 주문에 대한 자동 접수도 멈춘다(모든 대기 주문 제외 처리).
            if (_autoAcceptCycleActive)
            {
                _autoAcceptCycleActive = false;
                _autoAcceptCycleToken++;
                foreach (var pending in PendingOrders)
                    _autoAcceptExcluded.Add(pending.OrderId);
            }
        }

        /// <summary>
        /// Unlike StopNotification, the order is excluded even when no cycle is active. An order
        /// the owner touched with the accept or reject button is never auto-accepted afterwards,
        /// even if the dialog that follows is cancelled.
        /// </summary>
        private void StopNotificationForOrder(OrderDto order)
        {
            _soundService.CancelRepeat();
            // 진행 중인 알림 사이클은 멈추되, 다른 대기 주문까지 제외하지는 않고 그 주문만 자동 접수에서 제외한다.
            if (_autoAcceptCycleActive)
            {
                _autoAcceptCycleActive = false;
                _autoAcceptCycleToken++;
            }
            _autoAcceptExcluded.Add(order.OrderId);
        }

        // OFF 경로 전용 — 자동 접수는 꺼져 있으므로 대기 후 자동 접수 체크를 탈 일이 없다.
        private async Task PlayNotificationAsync(int repeatCount)
        {
            try
            {
                // Cancellation from the sound service is treated as a normal stop and not logged.
                await _soundService.PlayAsync(Config.Volume, repeatCount, "sound.wav");
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                LogHelper.Log("[Sound] notification play failed: " + ex.Message);
            }
        }

        // ------------------------- Tab Switching -------------------------
        private void SwitchTab(string? tabName)
        {
            // The Pending and Completed tabs refetch without awaiting, and Completed first resets
            // pagination to 20 rows. Notices reloads the notice list and Settings re-lists serial
            // ports. Unknown names do nothing.
            if (tabName == "Pending")
            {
                CurrentTab = TabType.Pending;
                RefreshOrders(); // Fetch pending
            }
            else if (tabName == "Completed")
            {
                CurrentTab = TabType.Completed;
                if (_cachedCompletedOrders.Count > 0) UpdateObservableCollection(CompletedOrders, _cachedCompletedOrders);
                ResetCompletedPagination();
                RefreshOrders(); // Fetch completed
            }
            else if (tabName == "Notices")
            {
                CurrentTab = TabType.Notices;
                LoadNoticesAsync();
            }
            else if (tabName == "Settings")
            {
                CurrentTab = TabType.Settings;
                LoadPorts();
            }
        }

        /// <summary>
        /// Works only on the completed tab: it grows the limit by one page and refetches the whole
        /// list from the top.
        /// </summary>
        private void LoadMoreCompleted()
        {
            if (!IsCompletedTab) return;
            _completedFetchLimit += CompletedPageSize;
            RefreshOrders();
        }

        /// <summary>
        /// Also hides "load more" until the next fetch shows a full page again.
        /// </summary>
        private void ResetCompletedPagination()
        {
            _completedFetchLimit = CompletedPageSize;
            CanLoadMoreCompleted = false;
        }

        private void SelectOrder(OrderDto? order)
        {
            SelectedOrder = order;
        }

        public enum TabType { Pending, Completed, Notices, Settings }

        // ------------------------- 자동 접수 상태 -------------------------
        // 자동 접수에서 제외된 주문 ID (알림 끔·주문 버튼·신규 목록에서 사라짐)
        private readonly HashSet<long> _autoAcceptExcluded = new HashSet<long>();
        // 오래된 주문 로그는 주문당 1회만 남긴다(폴링마다 반복 로그 방지)
        private readonly HashSet<long> _autoAcceptStaleLogged = new HashSet<long>();
        // 이번 라운드에 "울려서 사장님이 알림을 본" 대기 주문 ID
        private readonly HashSet<long> _autoAcceptRung = new HashSet<long>();
        // 주문별 자동 접수 시도 횟수 — 2회째도 실패하면 그 주문은 더 이상 시도 안 함(안전장치)
        private readonly Dictionary<long, int> _autoAcceptAttempts = new Dictionary<long, int>();
        /// <summary>
        /// Failed automatic attempts are counted per order. An order is a candidate only while
        /// auto-accept is on, it is not excluded, it has fewer than 2 failed attempts, and it is at
        /// most 60 minutes old. _autoAcceptInProgress and _autoAcceptRerun are ints so Interlocked
        /// can swap them, and _autoAcceptCycleActive is set while an alarm cycle plays.
        /// </summary>
        private const int AutoAcceptMaxAttempts = 2;
        /// <summary>자동 접수 대상에서 제외할 최대 주문 나이(분). 과거·테스트 주문이 무한히 접수되는 것 방지.</summary>
        private const int AutoAcceptMaxAgeMinutes = 60;
        // 자동접수 처리 중(순차 처리) 재진입 방지
        private int _autoAcceptInProgress;
        // 처리 도중 새 신규가 라운드에 추가되면 처리 끝나자마자 한 번 더 훑기
        private int _autoAcceptRerun;

        // 지금 소리 재생 사이클이 진행 중이면 true — 그동안 대기 주문은 _autoAcceptRung에 넣지 않고
        // 알림이 끝난 뒤 한 번에 넣어 자동 접수 대상으로 본다(PlayNotification 자동 접수 ON 경로 참고)
        private bool _autoAcceptCycleActive;
        // 알림 사이클 콜백 무력화 토큰 (연타/알림 끔 대비 — 늦게 도착한 콜백이 새 사이클을 꺼버리지 않게)
        private long _autoAcceptCycleToken;

        /// <summary>자동 접수 대상 조건: 옵션 ON + 제외되지 않은 주문 + 2회 시도 후 실패한 건 아님 + 60분 이내.</summary>
        private bool IsAutoAcceptCandidate(OrderDto o)
            => Config.AutoOrderAcceptEnabled
               && !_autoAcceptExcluded.Contains(o.OrderId)
               && !(_autoAcceptAttempts.TryGetValue(o.OrderId, out int attempts) && attempts >= AutoAcceptMaxAttempts)
               && !IsTooOldForAutoAccept(o);

        /// <summary>
        /// Age is measured from CreatedAt to the local clock. For example, created 10:00 and
        /// checked at 11:00:30 gives 60.5 minutes, which is too old, while exactly 60 still
        /// qualifies. HashSet.Add returns false on repeats, so each stale order is logged only
        /// once.
        /// </summary>
        private bool IsTooOldForAutoAccept(OrderDto o)
        {
            if ((DateTime.Now - o.CreatedAt).TotalMinutes <= AutoAcceptMaxAgeMinutes) return false;
            if (_autoAcceptStaleLogged.Add(o.OrderId))
                LogHelper.Log($"[AutoAccept] {AutoAcceptMaxAgeMinutes}분 넘은 대기 주문은 자동 접수 안 함: orderId={o.OrderId} createdAt={o.CreatedAt:yyyy-MM-dd HH:mm:ss}");
            return true;
        }

        /// <summary>PendingOrders에서 사라진(접수/거절된) 주문의 상태 추적 기록을 정리 — 무한 증가 방지. 접수대기 탭 폴링마다 호출.</summary>
        private void PruneAutoAcceptState()
        {
            // Returns at once when nothing is tracked. Otherwise it drops every tracked id that is
            // no longer pending, which keeps all four collections bounded by the pending list. It
            // is reached only through AutoAcceptCatchUp, that is, on polls without a new order
            // while auto-accept is on.
            if (_autoAcceptExcluded.Count == 0 && _autoAcceptRung.Count == 0 && _autoAcceptAttempts.Count == 0 && _autoAcceptStaleLogged.Count == 0)
                return;
            var alive = new HashSet<long>(PendingOrders.Select(o => o.OrderId));
            _autoAcceptStaleLogged.RemoveWhere(id => !alive.Contains(id));
            _autoAcceptExcluded.RemoveWhere(id => !alive.Contains(id));
            _autoAcceptRung.RemoveWhere(id => !alive.Contains(id));
            foreach (var id in _autoAcceptAttempts.Keys.Where(id => !alive.Contains(id)).ToList())
                _autoAcceptAttempts.Remove(id);
        }

        /// <summary>신규 주문 없이 따라잡기 — 울림 없이 지나간 미접수 대기 주문이 있으면 울려서 자동 접수 체크를 탄다</summary>
        private void AutoAcceptCatchUp()
        {
            // Each guard defers to work already underway. A running alarm cycle ends in acceptance
            // anyway, a running loop rescans after finishing, and a sound already playing would
            // overlap.
            if (!Config.AutoOrderAcceptEnabled) return;
            PruneAutoAcceptState();
            if (_autoAcceptCycleActive) return; // 알림 사이클 진행 중 — 사이클 종료 후 자동 접수가 따라잡아 줌
            if (Volatile.Read(ref _autoAcceptInProgress) == 1) return; // 이전 주문 접수 처리 중
            if (_soundService.IsPlaying) return; // 이미 울리는 중
            // Rings for any candidate not yet rung. For example, an order waiting when auto-accept
            // was switched on brings no new id, so this starts a cycle for it and acceptance
            // follows once the alarm ends.
            bool hasWaiting = PendingOrders.Where(o => IsAutoAcceptCandidate(o) && !_autoAcceptRung.Contains(o.OrderId))
                                           .OrderBy(o => o.OrderId).FirstOrDefault() != null;
            if (hasWaiting) PlayNotification();
        }

        /// <summary>알림 재생이 끝난 뒤(횟수 완료) 대기 주문들을 자동 접수한다. 취소됐거나 token이 바뀌었으면(알림 끔) 무력화</summary>
        private async Task AutoAcceptAfterAlarmAsync(Task played, long token)
        {
            // completed is true only when the alarm played its full count. Cancellation or a
            // playback error leaves it false, and no order is accepted for that cycle.
            bool completed;
            try
            {
                await played;
                completed = true;
            }
            catch (OperationCanceledException)
            {
                // 알림을 끈 경우(팝업 닫기/버튼 클릭/서비스 정지) — 자동 접수하지 않는다
                completed = false;
            }
            catch (Exception ex)
            {
                LogHelper.Log("[AutoAccept] 알림 재생 오류: " + ex.Message);
                completed = false;
            }

            // Clears the active flag only if the token is unchanged, so a late cancellation of an
            // old cycle cannot end a newer one.
            if (!completed)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (token == _autoAcceptCycleToken)
                        _autoAcceptCycleActive = false;
                });
                return;
            }

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Abandons the cycle if the token changed because a new alarm started, or if the
                // flag was already cleared by StopNotification or StopNotificationForOrder.
                if (token != _autoAcceptCycleToken || !_autoAcceptCycleActive) return; // 알림이 다시 시작/꺼짐 — 이 사이클은 포기
                _autoAcceptCycleActive = false;
                if (!Config.AutoOrderAcceptEnabled) return;

                // Every candidate pending at this moment is marked rung, including orders that
                // arrived while the alarm was playing.
                foreach (var o in PendingOrders)
                    if (IsAutoAcceptCandidate(o))
                        _autoAcceptRung.Add(o.OrderId);

                TryAutoAcceptPending();
            });
        }

        /// <summary>울린 대기 주문들을 주문번호 순으로 차례대로 자동 접수한다.</summary>
        private void TryAutoAcceptPending()
        {
            // CompareExchange lets only the caller that moves the flag from 0 to 1 start the loop.
            // A caller that finds it at 1 sets the rerun flag instead, and the running loop scans
            // again when it finishes.
            if (!Config.AutoOrderAcceptEnabled) return;
            if (Interlocked.CompareExchange(ref _autoAcceptInProgress, 1, 0) != 0)
            {
                // 이미 처리 중이면 끝난 뒤 한 번 더 훑게만 표시 (처리 원자성 유지)
                Interlocked.Exchange(ref _autoAcceptRerun, 1);
                return;
            }
            _ = RunAutoAcceptLoopAsync();
        }

        /// <summary>
        /// Each pass re-queries the list and takes the lowest id that is rung and still a
        /// candidate, so accepted, excluded and twice-failed orders drop out and the loop ends. An
        /// accepted order leaves PendingOrders, a skipped one is excluded, and a second failure
        /// makes it a non-candidate.
        /// </summary>
        private async Task RunAutoAcceptLoopAsync()
        {
            try
            {
                while (Config.AutoOrderAcceptEnabled)
                {
                    var order = PendingOrders
                        .Where(o => _autoAcceptRung.Contains(o.OrderId) && IsAutoAcceptCandidate(o))
                        .OrderBy(o => o.OrderId)                 // 주문번호 순
                        .FirstOrDefault();

                    if (order == null) break;

                    // AutoAcceptOneAsync returns true only after a first failure, so the loop
                    // pauses 3 seconds before retrying the same order. For example, order 55 fails
                    // once, attempts becomes 1, the loop waits 3 seconds and retries; a second
                    // failure makes attempts 2 and the loop moves on. Success and skip continue at
                    // once.
                    if (await AutoAcceptOneAsync(order))
                    {
                        await Task.Delay(3000); // 동시발송 경쟁 방지          
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Log("[AutoAccept] 처리 루프 오류: " + ex.Message);
            }
            finally
            {
                // Clears the busy flag before checking rerun. Exchange reads and resets rerun in
                // one step, so a request made during the loop starts exactly one more scan.
                Interlocked.Exchange(ref _autoAcceptInProgress, 0);
                if (Interlocked.Exchange(ref _autoAcceptRerun, 0) == 1)
                    TryAutoAcceptPending(); // 처리 중 추가된 주문이 있으면 한 번 더 훑기
            }
        }

        /// <summary>주문 1건을 사장님 개입 없이 자동 접수. 1회째 실패면 true(다음 시도 전 간격 필요). 2번째 실패하면 재시도하지 않는다.</summary>
        private async Task<bool> AutoAcceptOneAsync(OrderDto order)
        {
            // Before accepting, the order is checked against a fresh server pending list, and the
            // accept request is sent with driver id 0. Returns true only when a retry is still
            // allowed after a pause.
            long orderId = order.OrderId;
            string label = $"{order.CustomerName} ({order.OrderNum})";
            string? resultInfo;
            try
            {
                // 표시 대기 중(신규 목록에 있음)일 때만 접수 — 휘발/삭제된 주문은 건너뜀
                var fresh = await _apiService.GetOrdersByStatusAsync(1, null, CompletedPageSize);
                if (!fresh.Any(o => o.OrderId == orderId))
                {
                    LogHelper.Log($"[AutoAccept] 건너뜀(이미 신규 목록에 없음): orderId={orderId}");
                    // An order that is no longer pending on the server is excluded for good and a
                    // refresh is started, so it disappears from the list without counting as a
                    // failure.
                    _autoAcceptExcluded.Add(orderId);
                    RefreshOrders();
                    return false;
                }

                // On success the order moves to the completed list straight away, the status line
                // is updated and a 3-second toast is shown.
                var (ok, err, serverStatus) = await _apiService.UpdateOrderAcceptAsync(orderId, 0);
                if (ok)
                {
                    ApplyAcceptedLocally(order, serverStatus);
                    LogHelper.Log($"[AutoAccept] 접수 완료 orderId={orderId}");
                    AutoAcceptStatusText = $"마지막 자동접수 {DateTime.Now:HH:mm} · {label}";
                    MessageToast.Show("자동 접수 완료", label, true, 3);
                    return false;
                }
                resultInfo = err;
            }
            catch (Exception ex)
            {
                resultInfo = ex.Message;
            }

            // Server errors and exceptions, including a failure of the recheck fetch, both count
            // as one attempt. For example a second failure gives attempts 2, which reaches the
            // limit of 2.
            int prevAttempts = _autoAcceptAttempts.TryGetValue(orderId, out int pa) ? pa : 0;
            int attempts = prevAttempts + 1;
            _autoAcceptAttempts[orderId] = attempts;
            LogHelper.Log($"[AutoAccept] 접수 실패({attempts}/{AutoAcceptMaxAttempts}) orderId={orderId}: {resultInfo}");
            // After the final failure a 10-second toast asks for manual acceptance and a refresh
            // is started. IsAutoAcceptCandidate now rejects this order.
            if (attempts >= AutoAcceptMaxAttempts)
            {
                AutoAcceptStatusText = $"자동접수 실패 {DateTime.Now:HH:mm} · {label} — 직접 접수해 주세요";
                MessageToast.Show("자동 접수 실패", $"{label}\n직접 접수해 주세요.", false, 10);
                RefreshOrders();
                return false; // 재시도 안 함 (안전장치)
            }
            // 1회째 실패 — 다음 시도 전 약간의 간격
            return true;
        }

        /// <summary>
        /// Manual accept runs in three steps: stop the alarm for this order, choose a driver, then
        /// send the accept. The driver id stays 0 when no driver is picked.
        /// </summary>
        private async void AcceptOrder(object? parameter)
        {
            if (parameter is OrderDto order)
            {
                // The busy flag covers the whole dialog flow, so a second click while the driver
                // window is open does nothing.
                if (_manualAcceptBusy)
                {
                    // 이미 수동 접수 흐름(기사 선택/SMS 창) 진행 중 — 이중 클릭 시 중복 접수 방지
                    return;
                }
                _manualAcceptBusy = true;

                try
                {
                    // Runs before any dialog, so this order is excluded from auto-accept even if
                    // the owner cancels afterwards.
                    StopNotificationForOrder(order);

                    // 기사 목록 조회
                    long driverId = 0;
                    List<DriverDto>? drivers = null;
                    try
                    {
                        // When the driver list cannot be loaded, the owner may accept with no
                        // driver assigned (id 0) or back out. Backing out returns, and the finally
                        // block still clears the busy flag.
                        drivers = await _apiService.GetDriversAsync();
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Log($"[Accept] 기사 목록을 못 불러옴: {ex.GetType().Name} {ex.Message}");
                        if (!CustomMessageBoxWindow.Show("기사 목록을 불러오지 못했어요.\n기사 없이(미배정) 접수할까요?\n(기사는 웹 관리자에서 나중에 배정할 수 있습니다)", "접수", showYesNo: true, yesIsDefault: false))
                            return;
                    }

                    // An empty driver list skips the picker and accepts with id 0. The picker
                    // receives ApiService's LastAutoDispatch value.
                    if (drivers != null && drivers.Count > 0)
                    {
                        var (ok, picked) = DriverPickWindow.Pick($"{order.CustomerName} · {order.OrderNum}", drivers,
                            _apiService.LastAutoDispatch);
                        if (!ok) return; // 기사 선택 창에서 접수 취소 누름
                        driverId = picked;
                    }

                    // Awaited inside the try, so the busy flag stays set until the server has
                    // answered.
                    await AcceptOrderInternalAsync(order, driverId);

                }
                finally
                {
                    _manualAcceptBusy = false;
                }
            }
        }

        private async Task AcceptOrderInternalAsync(OrderDto order, long driverId)
        {
            // On failure the server's message is shown and a refresh starts, so the list shows the
            // order's real state.
            var (ok, err, serverStatus) = await _apiService.UpdateOrderAcceptAsync(order.OrderId, driverId);
            if (ok)
            {
                ApplyAcceptedLocally(order, serverStatus);
            }
            else
            {
                LogHelper.Log($"[Accept] 실패 order={order.OrderId}: {err}");
                CustomMessageBoxWindow.Show("접수 처리 실패: " + err, "오류");
                RefreshOrders(); // Refresh to show actual status
            }
        }

        /// <summary>접수 성공한 주문을 로컬에서 즉시 완료 목록으로 옮겨 완료처리 탭에 바로 반영.</summary>
        private void ApplyAcceptedLocally(OrderDto order, int serverStatus)
        {
            // A server status of 0 or less falls back to code 2, so a reply of 0 still shows the
            // order as accepted. The same object moves from the pending list to the top of the
            // completed list, and the selection is cleared.
            int code = serverStatus > 0 ? serverStatus : 2;
            order.StatusCode = code;
            order.Status = ApiService.MapStatusToText(code);
            PendingOrders.Remove(order);
            CompletedOrders.Insert(0, order);
            SelectedOrder = null;
            OnPendingOrderCountChanged?.Invoke(PendingOrders.Count);
        }

        private async void RejectOrder(object? parameter)
        {
            if (parameter is OrderDto order)
            {
                // Runs before the confirmation. Answering No leaves the order pending, but it
                // stays excluded from auto-accept.
                StopNotificationForOrder(order);

                if (!CustomMessageBoxWindow.Show("이 주문을 거절(취소)하시겠습니까?\n\n고객에게 주문 취소 알림톡이 발송됩니다.", "주문 거절", showYesNo: true, yesIsDefault: false))
                    return;

                var (ok, err, _) = await _apiService.UpdateOrderCancelAsync(order.OrderId);
                if (ok)
                {
                    // The local status is set to 11 regardless of the server's reply, and the
                    // order moves to the top of the completed list.
                    order.StatusCode = 11;
                    order.Status = ApiService.MapStatusToText(11);
                    PendingOrders.Remove(order);
                    CompletedOrders.Insert(0, order);
                    SelectedOrder = null;
                    OnPendingOrderCountChanged?.Invoke(PendingOrders.Count);
                }
                else
                {
                    CustomMessageBoxWindow.Show("거절 처리 실패: " + err, "오류");
                    RefreshOrders();
                }
            }
        }

        private async void ReprintOrder(object? parameter)
        {
            if (parameter is OrderDto order)
            {
                // Reprints carry the shop name plus a fixed suffix.
                string shopName = DisplayShopName + " (재출력)";

                // Each enabled copy (customer, store, kitchen) is printed in that order for each
                // printer. Every job is awaited before the next starts, and the results are not
                // checked here.
                foreach (var printer in Config.Printers)
                {
                    // 고객용 출력
                    if (printer.UseForCustomer)
                    {
                        await _printService.PrintOrderAsync(order, shopName, printer.PortName, printer.BaudRate, printer.PaperWidth, "[고객용]");
                    }
                    // 업소용 출력
                    if (printer.UseForStore)
                    {
                        await _printService.PrintOrderAsync(order, shopName, printer.PortName, printer.BaudRate, printer.PaperWidth, "[업소용]");
                    }
                    // 주방용 출력
                    if (printer.UseForKitchen)
                    {
                        await _printService.PrintOrderAsync(order, shopName, printer.PortName, printer.BaudRate, printer.PaperWidth, "[주방용]");
                    }
                }
            }
        }

        /// <summary>
        /// The first printer's values are copied into the legacy single-port fields before saving,
        /// so those fields always match printer 1.
        /// </summary>
        private void SaveConfig()
        {
            // Sync first printer to legacy props for backward compat
            if (Config.Printers.Count > 0)
            {
                var p1 = Config.Printers[0];
                Config.PortName = p1.PortName ?? "COM1";
                Config.BaudRate = p1.BaudRate;
                Config.PaperWidth = p1.PaperWidth;
            }
            
            var (ok, err) = LocalSettingsService.SaveAppConfigWithResult(Config);
            if (ok)
                CustomMessageBoxWindow.Show("설정이 저장되었습니다.", "알림");
            else
                CustomMessageBoxWindow.Show("설정 저장 실패: " + err, "오류");
        }

        /// <summary>
        /// Every printer is tried even after one fails. Failures are collected one line per port
        /// and shown together in a single dialog.
        /// </summary>
        private async void TestPrint()
        {
            try
            {
                bool allSuccess = true;
                string errorMsg = "";

                // 등록된 모든 프린터에 대해 테스트 출력
                if (Config.Printers.Count == 0)
                {
                    CustomMessageBoxWindow.Show("설정된 프린터가 없습니다.", "알림");
                    return;
                }

                foreach (var printer in Config.Printers)
                {
                    var (success, error) = await _printService.PrintTestAsync(printer.PortName, printer.BaudRate);
                    if (!success)
                    {
                        allSuccess = false;
                        errorMsg += $"[{printer.PortName}] {error}\n";
                    }
                }

                if (!allSuccess)
                {
                    CustomMessageBoxWindow.Show("일부 프린터 테스트 실패:\n" + errorMsg, "오류");
                }
                else
                {
                    CustomMessageBoxWindow.Show("테스트 출력이 완료되었습니다.", "알림");
                }
            }
            catch (Exception ex)
            {
                CustomMessageBoxWindow.Show("테스트 출력 실패: " + ex.Message, "오류");
            }
        }

        private void TestSound()
        {
            // 설정 탭 "설정 저장" 누르기 전에 볼륨 슬라이더만 바뀌어 있을 수 있으니, 현재 볼륨값으로 바로 듣기만 합니다
            _soundService.TestPlay(Config.Volume);
        }

        private void OpenAdminLink()
        {
            // Opens the shop's admin start page through the same address builder as the charge
            // page.
            OpenAdminPage("index.php");
        }

        /// <summary>매장 admin 페이지를 브라우저로 연다 — 주소는 로그인 정보의 매장 서브도메인으로 만든다</summary>
        private void OpenAdminPage(string page)
        {
            // The subdomain must be non-empty and made only of ASCII letters, digits and hyphens;
            // otherwise the owner is asked to log in again and no browser opens.
            try
            {
                string shopSub = LoginConfig?.ShopSub ?? "";
                if (string.IsNullOrWhiteSpace(shopSub) || !Regex.IsMatch(shopSub, @"^[A-Za-z0-9-]+$"))
                {
                    CustomMessageBoxWindow.Show("매장 주소 정보가 없습니다.\n로그아웃 후 다시 로그인해 주세요.", "알림");
                    return;
                }
                string url = $"https://{shopSub}-admin.galmeren.example/admin/{page}";
                // UseShellExecute lets Windows open the address in the default browser.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                CustomMessageBoxWindow.Show("링크 열기 실패: " + ex.Message, "오류");
            }
        }

        private void CheckForUpdates()
        {
            // Fire-and-forget: CheckForUpdatesManualAsync shows its own messages for every
            // outcome.
            _ = CheckForUpdatesManualAsync();
        }

        /// <summary>
        /// Unlike the startup check, every outcome is reported to the user: a failure, already up
        /// to date, or an install prompt.
        /// </summary>
        private async Task CheckForUpdatesManualAsync()
        {
            string latest = "";
            bool isNewer = false;
            string currentVersion = GetCurrentVersion();

            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                client.DefaultRequestHeaders.Add("User-Agent", "PelneTra/1.0");
                var json = await client.GetStringAsync(AutoUpdaterLauncher.GetUpdateFeedUrl());
                var feed = JsonConvert.DeserializeObject<UpdateFeedJson>(json);

                // A feed missing the version or the setup address is thrown as an error so it gets
                // the same "could not check" message as a network failure.
                if (feed == null || string.IsNullOrEmpty(feed.latest) || string.IsNullOrEmpty(feed.GetSetupUrl()))
                    throw new InvalidOperationException("업데이트 정보가 올바르지 않습니다.");

                latest = feed.latest!;
                isNewer = IsNewerVersion(feed.latest!, currentVersion);
                WriteUpdateCheckLog($"manual: current={currentVersion}, latest={feed.latest}, isNewer={isNewer}");
            }
            catch (Exception ex)
            {
                WriteUpdateCheckLog("manual error: " + ex.Message);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CustomMessageBoxWindow.Show(
                        "업데이트 정보를 확인하지 못했습니다.\n인터넷 연결을 확인한 뒤 다시 시도해 주세요.",
                        "업데이트 확인");
                });
                return;
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                if (!isNewer)
                {
                    CustomMessageBoxWindow.Show(
                        $"지금 최신 버전(v{currentVersion})을 사용 중입니다.",
                        "업데이트 확인");
                    return;
                }

                var ok = CustomMessageBoxWindow.Show(
                    $"새 버전 v{latest}이 있습니다.\n지금 설치하시겠습니까?",
                    "업데이트",
                    showYesNo: true,
                    yesIsDefault: true);

                if (!ok) return;
                // Yes launches the updater here and hands its process to the progress window.
                StartUpdaterInstall();
            });
        }

        private void StartUpdaterInstall()
        {
            // The process is passed on so RunUpdaterWithProgressWindow waits for this updater
            // instead of launching a second one.
            if (!AutoUpdaterLauncher.TryLaunchUpdaterForInstall(out var process))
            {
                CustomMessageBoxWindow.Show("업데이트 확인을 시작할 수 없습니다. (Updater.exe 확인)", "알림");
                ReportUpdateError("업데이트 시작 실패", "Updater.exe 실행 실패 또는 파일 없음");
                return;
            }

            RunUpdaterWithProgressWindow(
                "업데이트 설치 중입니다. 완료후 자동으로 재실행됩니다.\n다소 시간이 걸릴 수 있습니다. 잠시 기다려 주세요.",
                process
            );
        }

        /// <summary>
        /// Shows a progress window and waits for the updater process to exit on a worker thread,
        /// then acts on its exit code on the UI thread. It launches the updater itself when no
        /// process is given.
        /// </summary>
        private void RunUpdaterWithProgressWindow(string message, Process? process = null)
        {
            if (process == null)
            {
                if (!AutoUpdaterLauncher.TryLaunchUpdaterForInstall(out process))
                {
                    CustomMessageBoxWindow.Show("업데이트 확인을 시작할 수 없습니다. (Updater.exe 확인)", "업데이트 실패");
                    ReportUpdateError("업데이트 시작 실패", "Updater.exe 실행 실패 또는 파일 없음");
                    return;
                }
            }

            // 진행 창
            var progressWindow = new UpdateProgressWindow(message);
            // Centers the progress window on the main window when one exists.
            if (Application.Current.MainWindow != null)
            {
                progressWindow.Owner = Application.Current.MainWindow;
                progressWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            progressWindow.Show();

            // 비동기로 Updater가 끝날 때까지 대기
            Task.Run(() =>
            {
                // The wait lasts at most 300000 ms, that is 5 minutes. If waiting throws, exited
                // stays false and the result is handled like a timeout.
                bool exited = false;
                int exitCode = -1;
                try
                {
                    // With no process, exit code -1 leads to the general non-zero branch.
                    if (process == null)
                    {
                        exited = true;
                        exitCode = -1;
                    }
                    else
                    {
                        exited = process.WaitForExit(300000); // ms 단위 타임아웃
                        if (exited)
                        {
                            exitCode = process.ExitCode;
                        }
                    }
                }
                catch (Exception ex)
                {
                    ReportUpdateError("업데이트 프로세스 대기 실패", ex.Message);
                }

                // UI 스레드에서 진행 창 닫고, 이후 동작(설치/예외) 처리
                Application.Current.Dispatcher.Invoke(() =>
                {
                    try { progressWindow.Close(); } catch { }

                    // A timeout and exit code 10 both show the download-failure message. The error
                    // report names which of the two happened.
                    if (!exited || exitCode == 10)
                    {
                        var extraReason = ReadUpdaterLastError();
                        var detail = $"exitCode={exitCode}, reason={extraReason ?? "Updater 타임아웃 또는 다운로드 실패"}";
                        var errorMessage = !exited ? "업데이트 타임아웃" : "업데이트 다운로드 실패";
                        ReportUpdateError(errorMessage, detail);
                        CustomMessageBoxWindow.Show(
                            BuildUpdateFailureMessage("업데이트 파일 다운로드에 실패했습니다. [다시 시도]해 주세요."),
                            "업데이트 실패");
                        return;
                    }

                    // Code 20 means the updater found nothing newer; the current version is shown
                    // and the app keeps running.
                    if (exitCode == 20)
                    {
                        CustomMessageBoxWindow.Show($"지금 최신 버전(v{GetCurrentVersion()})을 사용 중입니다.", "업데이트 확인");
                        return;
                    }

                    // Any other non-zero code is reported with its mapped text and shown with the
                    // raw code.
                    if (exitCode != 0)
                    {
                        var extraReason = ReadUpdaterLastError();
                        var detail = $"exitCode={exitCode}, reason={extraReason ?? "Updater 비정상 종료"}";
                        ReportUpdateError(MapUpdaterExitCodeToMessage(exitCode), detail);
                        CustomMessageBoxWindow.Show(
                            BuildUpdateFailureMessage($"업데이트에 실패했습니다. (코드: {exitCode})"),
                            "업데이트 실패");
                        return;
                    }

                    // 0 이면 정상 종료. 성공하면 업데이트 설치 후 exe 재실행하므로 이 프로세스는 닫기(유저 수동 실행 없이 계속 이용 가능)
                    Application.Current.Shutdown();
                });
            });
        }

        /// <summary>
        /// Codes 11 to 14 have their own report text; anything else, including -1, gets the general
        /// text.
        /// </summary>
        private static string MapUpdaterExitCodeToMessage(int exitCode) =>
            exitCode switch
            {
                11 => "업데이트 SHA256 검증 실패",
                12 => "업데이트 설치 실행 실패",
                13 => "업데이트 피드 오류",
                14 => "업데이트 권한/프로세스 정리 실패",
                _ => "업데이트 기타 비정상 종료"
            };

        /// <summary>
        /// Runs on the UI thread after every successful pending fetch and updates the text-message
        /// banner and notice state from the server's info.
        /// </summary>
        private void ApplyServerInfo(ApiService.ServerInfo info)
        {
            // The banner properties are re-announced only when the state or balance actually
            // changed.
            if (_smsState != info.SmsState || _smsBalance != info.SmsBalance)
            {
                _smsState = info.SmsState;
                _smsBalance = info.SmsBalance;
                OnPropertyChanged(nameof(IsSmsBannerVisible));
                OnPropertyChanged(nameof(IsSmsBlock));
                OnPropertyChanged(nameof(SmsBannerText));
            }

            // 첫 수신: 초기화만 하고 배지는 숨긴 채 유지 — 앱 처음 켜자마자 점이 뜨는 혼란 방지
            if (!Config.NoticeInitialized)
            {
                // The read state is saved at once, so this first-time setup happens once per saved
                // config, not once per launch.
                Config.NoticeInitialized = true;
                Config.LastReadNoticeId = info.NoticeLatest;
                SaveReadStateQuietly();
            }

            if (info.NoticeLatest != _noticeLatest)
            {
                _noticeLatest = info.NoticeLatest;
                OnPropertyChanged(nameof(HasNewNotice));
                // Loads the list when the newest notice is unread, or when the notices tab is
                // open, so the open tab stays current.
                if (_noticeLatest > Config.LastReadNoticeId || IsNoticesTab)
                    _ = LoadNoticesAsync(); // 새 공지가 생기면(또는 보고 있는 중이면) 목록 갱신
            }
        }

        /// <summary>
        /// Fetches up to 30 notices and marks each as new when its id is above the last one read.
        /// The whole collection is replaced, and a failure keeps the previous list.
        /// </summary>
        private async Task LoadNoticesAsync()
        {
            if (_noticesLoading) return;
            _noticesLoading = true;
            try
            {
                List<NoticeDto> list;
                try
                {
                    list = await _apiService.GetNoticesAsync(30);

                    long lastRead = Config.LastReadNoticeId;
                    foreach (var n in list)
                        n.IsNew = n.Id > lastRead;
                    Notices = new ObservableCollection<NoticeDto>(list);
                    OnPropertyChanged(nameof(IsNoticesEmpty));

                    long newest = list.Count > 0 ? list.Max(n => n.Id) : 0;
                    // Max keeps the latest notice id from going backwards if the list comes back
                    // shorter than the poll suggested.
                    _noticeLatest = Math.Max(_noticeLatest, newest); // 폴링 info와 동기화
                    _latestNoticeSubject = list.FirstOrDefault(n => n.Id == newest)?.Subject ?? "";
                    // 공지 탭을 보고 있으면 즉시 읽음 처리
                    if (IsNoticesTab && newest > Config.LastReadNoticeId)
                    {
                        // Viewing the tab counts as reading: the newest id becomes the last read
                        // and is saved quietly.
                        Config.LastReadNoticeId = newest;
                        SaveReadStateQuietly();
                    }
                    OnPropertyChanged(nameof(HasNewNotice));
                    OnPropertyChanged(nameof(NewNoticeText));
                }
                catch (Exception ex)
                {
                    LogHelper.Log("[Notices] 불러오기 실패: " + ex.GetType().Name);
                    return; // 기존 목록 유지 (불안정한 매장 네트워크 대비)
                }
            }
            finally
            {
                _noticesLoading = false;
            }
        }

        private void SaveReadStateQuietly()
        {
            // Any save failure is swallowed, so the worst case is a notice dot reappearing after
            // restart.
            try { LocalSettingsService.SaveAppConfigWithResult(Config); }
            catch { /* 읽음 상태 저장 실패는 치명적이지 않음 */ }
        }

        private void OpenSmsCharge()
        {
            // Opens the shop's text-message charge page through the same address builder as the
            // admin link.
            OpenAdminPage("smscharge.php");
        }

        /// <summary>
        /// Set to 1 by the first blocked response. Nothing in this class resets it, so the blocked
        /// dialog and logout run at most once per instance.
        /// </summary>
        private int _shopBlockedHandled; // 동기화 중 응답 여러 건이 동시에 와도 1회만 처리

        /// <summary>이용 중지(매장 찾지 못함·앱 다운로드 제한) — 폴링/출력 같은 백그라운드 스레드에서 불림</summary>
        private void OnShopBlocked(string message)
        {
            // Exchange returns the previous value, so only the first caller sees 0 and continues;
            // later callers return at once.
            if (Interlocked.Exchange(ref _shopBlockedHandled, 1) != 0) return;
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                StopNotification();
                CustomMessageBoxWindow.Show(
                    string.IsNullOrWhiteSpace(message) ? "이용이 중지된 매장입니다.\n세탁주문앱 고객센터로 문의해주세요." : message,
                    "이용 안내");
                OnLogoutRequest?.Invoke();
            }));
        }

        private void OnSessionExpired()
        {
            // Marshals onto the UI thread, stops the alarm, shows the re-login message and asks
            // the host to log out. Application.Current? skips everything when no application
            // exists.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                StopNotification();
                CustomMessageBoxWindow.Show("로그인이 만료되었거나 비밀번호가 바뀌었습니다.\n다시 로그인해 주세요.", "알림");
                OnLogoutRequest?.Invoke();
            }));
        }

        private void Logout()
        {
            // Logout only asks the host through OnLogoutRequest; this class itself stops nothing
            // here.
            if (CustomMessageBoxWindow.Show("로그아웃 하시겠습니까?", "로그아웃", true, false))
            {
                OnLogoutRequest?.Invoke();
            }
        }

        private void Exit()
        {
            if (CustomMessageBoxWindow.Show("프로그램을 종료하시겠습니까?", "프로그램 종료", true, false))
            {
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Empty or null text is ignored. Up to three tries are made with a 100 ms pause after each
        /// failure, because the clipboard can be briefly held elsewhere; the UI thread is blocked
        /// during the pauses.
        /// </summary>
        private void CopyText(string? text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                try 
                {
                    bool success = false;
                    for (int i = 0; i < 3; i++)
                    {
                        try
                        {
                            Clipboard.SetDataObject(text);
                            success = true;
                            break;
                        }
                        catch { Thread.Sleep(100); }
                    }

                    if (success) CustomMessageBoxWindow.Show("클립보드에 복사되었습니다.", "알림");
                    else CustomMessageBoxWindow.Show("복사 실패: 클립보드를 열 수 없습니다.", "오류");
                } 
                catch (Exception ex) { CustomMessageBoxWindow.Show("복사 실패: " + ex.Message, "오류"); }
            }
        }

        private void RefreshPorts()
        {
            LoadPorts();
        }

        /// <summary>
        /// Rebuilds AvailablePorts from the detected ports plus every port named in the settings,
        /// so a saved printer port stays selectable even when its device is unplugged.
        /// </summary>
        private void LoadPorts()
        {
            List<string> found;
            try
            {
                // Sorts numerically by the number after "COM". For example COM10, COM3 and COM1
                // become COM1, COM3, COM10 instead of the text order COM1, COM10, COM3, and names
                // without a number sort after COM1 to COM998.
                found = SerialPort.GetPortNames()
                    .OrderBy(p => int.TryParse(p.Replace("COM", ""), out int n) ? n : 999)
                    .ToList();
            }
            catch
            {
                // If the numeric sort throws, the ports are listed again in plain text order.
                found = SerialPort.GetPortNames().OrderBy(p => p).ToList();
            }

            // 권위 출처: 실제 Windows 장치 관리자 등록 포트 + 설정에 저장된 포트(장치 없어도 보존)
            var valid = new HashSet<string>(found);
            string firstFound = found.FirstOrDefault() ?? "COM1";
            foreach (var p in Config.Printers)
            {
                // A printer with a blank port gets the first detected port, or "COM1" when none is
                // found.
                if (string.IsNullOrEmpty(p.PortName)) p.PortName = firstFound;
                if (!string.IsNullOrEmpty(p.PortName)) valid.Add(p.PortName);
            }
            if (!string.IsNullOrEmpty(Config.PortName)) valid.Add(Config.PortName);

            // 유효 목록에 없는 포트는 제거 (끊긴 USB의 과거 잔류 항목 정리)
            for (int i = AvailablePorts.Count - 1; i >= 0; i--)
            {
                // Removes entries neither detected nor saved in the settings.
                if (!valid.Contains(AvailablePorts[i]))
                    AvailablePorts.RemoveAt(i);
            }

            // Missing ports are appended in numeric order after the entries already present;
            // existing entries are not re-sorted.
            foreach (var p in valid.OrderBy(p => int.TryParse(p.Replace("COM", ""), out int n) ? n : 999).ToList())
            {
                if (!AvailablePorts.Contains(p))
                    AvailablePorts.Add(p);
            }
        }
    }
}
