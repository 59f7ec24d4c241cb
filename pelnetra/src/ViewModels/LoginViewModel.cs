/*
 * Backs the sign-in form: the bound fields feed LoginCommand, which checks input, calls
 * ApiService.LoginAsync and, on success, saves the shop details through LocalSettingsService
 * before raising OnLoginResult(true). The constructor loads the saved config, so a user who chose
 * auto-login sees the user name prefilled but must still type the password. ErrorMessage also
 * serves as a status line, and HasError follows it.
 */
using pelnetra.Infrastructure;
using pelnetra.Models;
using pelnetra.Services;
using System;
using System.Windows.Input;

namespace pelnetra.ViewModels
{
    public class LoginViewModel : BaseViewModel
    {
        private string _username = "";
        private string _password = "";
        private bool _isAutoLogin = false;
        private string _errorMessage = "";
        private readonly ApiService _apiService;

        public string Username { get => _username; set => SetProperty(ref _username, value); }
        public string Password { get => _password; set => SetProperty(ref _password, value); }
        public bool IsAutoLogin { get => _isAutoLogin; set => SetProperty(ref _isAutoLogin, value); }
        /// <summary>
        /// HasError is computed, so it needs its own change notification, raised only when
        /// SetProperty reports that the message actually changed.
        /// </summary>
        public string ErrorMessage { get => _errorMessage; set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); } }
        public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

        public string AppVersion => MainViewModel.GetAppVersion();

        public ICommand LoginCommand { get; }

        /// <summary>로그인 성공 시 호출 (true), 실패 시 (false)</summary>
        public Action<bool> OnLoginResult;

        public LoginViewModel()
        {
            _apiService = new ApiService();
            LoginCommand = new RelayCommand(Login);

            LoadSavedCredentials();
        }

        private void LoadSavedCredentials()
        {
            var config = LocalSettingsService.LoadLoginConfig();
            if (config.IsAutoLogin)
            {
                Username = config.Username;
                IsAutoLogin = true;
                // 비밀번호는 저장하지 않으므로 수동 로그인 필요
            }
        }

        /// <summary>
        /// This runs as async void from the command, so the catch block must turn any exception
        /// into an error message and a false result.
        /// </summary>
        private async void Login()
        {
            if (string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password))
            {
                ErrorMessage = "아이디와 비밀번호를 입력해주세요.";
                return;
            }

            // This in-progress text also makes HasError true until the call finishes.
            ErrorMessage = "로그인 중...";

            try
            {
                var loginResult = await _apiService.LoginAsync(Username, Password, IsAutoLogin);

                // A success flag with an empty shop number counts as failure and shows the
                // returned error.
                if (loginResult.Success && !string.IsNullOrEmpty(loginResult.ShopNum))
                {
                    ErrorMessage = "";
                    Password = ""; // 보안을 위해 비밀번호 초기화

                    // The user name is kept only with auto-login; otherwise an empty name is
                    // saved. A missing shop name or domain id is stored as an empty string.
                    var config = new LoginConfig
                    {
                        Username = IsAutoLogin ? Username : "",
                        IsAutoLogin = IsAutoLogin,
                        ShopId = loginResult.ShopNum,
                        ShopName = loginResult.ShopName ?? "",
                        ShopSub = loginResult.ShopDomainId ?? ""
                    };
                    LocalSettingsService.SaveLoginConfig(config);

                    OnLoginResult?.Invoke(true);
                }
                else
                {
                    // A null error clears the message, so HasError stays false.
                    ErrorMessage = loginResult.Error ?? "";
                    OnLoginResult?.Invoke(false);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Log($"[Login] Error: {ex.Message}");
                NetDiagnostics.ReportFailure("login", ex);
                // The user sees a readable network description, while the raw exception message
                // goes to the log.
                ErrorMessage = $"로그인 오류: {ApiService.DescribeNetworkError(ex)}";
                OnLoginResult?.Invoke(false);
            }
        }
    }
}
