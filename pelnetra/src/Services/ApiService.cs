/*
 * Wraps every call to the order server behind one static HTTP client and one in-memory login
 * token. Every request goes through PostAsync to PostOnceAsync. PostOnceAsync reads the shared
 * token under TokenLock, posts JSON to BaseUrl plus the endpoint name plus ".php", and returns the
 * parsed object only when it carries a boolean "ok" of true. Any other answer becomes a
 * PosApiException. On session or shop-block codes it also clears the token and raises
 * SessionExpired or ShopBlocked, once per session. Authenticated calls need LoginAsync or
 * RestoreSavedToken to have set the token first. Accept and reject go through ProcessOrderAsync;
 * when the outcome is unclear, it re-reads the order lists through FindOrderStatusAsync to decide
 * success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using pelnetra.Infrastructure;
using pelnetra.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace pelnetra.Services
{
    /// <summary>
    /// POS ↔ 서버(pos_api) 통신.
    /// 모든 요청은 POST(JSON 본문) — 로그인 토큰은 헤더(Authorization · X-POS-Token)로 보낸다.
    /// </summary>
    public class ApiService
    {
        /// <summary>배포판 기본 주소.</summary>
        public const string DefaultBaseUrl = "https://galmeren.co.kr/pos_api/";

        /// <summary>
        /// 연결을 언제 새로 맺는지. 앱이 오래 켜져 있어도 서버가 끊은 오래된 연결을 계속 쓰지 않도록
        /// 이 시간이 지난 연결은 새로 만든다.
        /// </summary>
        public static readonly TimeSpan PooledConnectionLifetime = TimeSpan.FromMinutes(5);

        /// <summary>앱이 실제로 붙는 서버 주소 (시작할 때 정해진다 — 실행 중에 바꾸지 않음).</summary>
        private static readonly string BaseUrl = ResolveBaseUrl();

        /// <summary>
        /// 앱이 서버에 붙을 때 쓰는 주소를 정한다.
        /// 우선순위: ① 환경 변수 <c>PELNETRA_API_URL</c> → ② 설정 파일(ApiBaseUrl) → ③ 배포판 기본값.
        /// 잘못된 값(https 가 아닌 것)은 무시하고 기본값으로 되돌린다 — 실수로 https 가 아닌 주소를 쓰지 않도록.
        /// </summary>
        private static string ResolveBaseUrl()
        {
            // Whatever was read before an exception is kept, so a failure while loading the config
            // file leaves the environment value (null or blank), which is normalised below.
            var raw = "";
            try
            {
                // Only an unset or whitespace-only variable falls through to the config file; any
                // other value wins, even an invalid one, which is then replaced by the default
                // below.
                raw = Environment.GetEnvironmentVariable("PELNETRA_API_URL");
                if (string.IsNullOrWhiteSpace(raw))
                    raw = LocalSettingsService.LoadAppConfig().ApiBaseUrl;    // 없으면 "" → 기본값
            }
            catch { /* 환경 변수·설정 파일을 못 읽으면 기본값 */ }

            raw = (raw ?? "").Trim();
            if (raw.Length == 0) return DefaultBaseUrl;
            if (!raw.EndsWith("/")) raw += "/";

            if (Uri.TryCreate(raw, UriKind.Absolute, out var uri) &&
                (uri.Scheme == Uri.UriSchemeHttps
                 || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))   // http 는 컴퓨터 안쪽(localhost)만 허용
                return raw;

            LogHelper.Log("[Api] 서버 주소 설정이 올바르지 않아(https 가 아님) 기본 주소를 씁니다.");
            return DefaultBaseUrl;
        }
        /// <summary>
        /// Static fields initialise in textual order, so BaseUrl and PooledConnectionLifetime are
        /// already set when CreateHttpClient runs; moving this line above them would hand the
        /// handler a zero lifetime.
        /// </summary>
        private static readonly HttpClient Http = CreateHttpClient();          // 앱 전체에서 하나(재사용) — HttpClient 는 다시 만들지 않는다

        private static string _token = "";                 // 로그인 토큰 (메모리) — 저장된 토큰은 TokenStore 에서 따로 다룸
        private static readonly object TokenLock = new();  // _token 을 읽고 쓸 때 잠금

        private static string _lastBlockMessage = "";      // 매장 이용 정지 안내 (한 번 꺼내 가면 비운다)
        /// <summary>
        /// These two flags are set to 1 through Interlocked.Exchange in PostOnceAsync and set back
        /// to 0 only by SetToken and RestoreSavedToken, so each new session can raise its event
        /// again.
        /// </summary>
        private static int _sessionExpiredRaised;          // 세션 만료 알림을 한 번만 보내기 위한 표시 (0/1)
        private static int _shopBlockedRaised;             // 매장 정지 알림을 한 번만 보내기 위한 표시 (0/1)
        /// <summary>
        /// Accept and reject get 30 seconds instead of the usual 15, because a timeout on them
        /// leads to the slower confirmation path.
        /// </summary>
        private const int OrderActionTimeoutSeconds = 30;

        /// <summary>로그인이 풀렸을 때(토큰 만료 등) 한 번 알린다.</summary>
        public static event Action SessionExpired;

        /// <summary>매장 이용이 정지됐을 때(미납 등) 서버 안내문과 함께 한 번 알린다.</summary>
        public static event Action<string> ShopBlocked;

        /// <summary>
        /// 연결이 끊겼을 때 한 번 다시 보내도 되는 요청 (다시 보내도 결과가 바뀌지 않는 조회·알림).
        /// </summary>
        private static readonly HashSet<string> RetrySafeEndpoints = new() { "orders", "heartbeat", "notices", "drivers" };

        /// <summary>마지막으로 받은 주문 목록 응답에 함께 온 서버 정보 (문자 잔액·공지 등).</summary>
        public static ServerInfo LatestServerInfo { get; private set; } = new ServerInfo("ok", null, 0);

        /// <summary>
        /// Read-and-clear: the first call after a shop-block response returns its text, and later
        /// calls return "" until another block response arrives.
        /// </summary>
        public static string TakeBlockMessage()
        {
            var msg = _lastBlockMessage;
            _lastBlockMessage = "";
            return msg;
        }

        public static bool IsShopBlockCode(string code)
            => code == "shop_suspended" || code == "shop_unpaid";

        /// <summary>
        /// The host is used only in user-facing error text; if the Uri constructor throws, the
        /// whole address string is shown instead.
        /// </summary>
        public static string BaseHost
        {
            get
            {
                try { return new Uri(BaseUrl).Host; }
                catch { return BaseUrl; }
            }
        }

        public static string ApiUrl => BaseUrl;

        private static HttpClient CreateHttpClient()
        {
            // With idle connections dropped after two seconds, a request after any pause opens a
            // fresh connection instead of reusing one the server may have closed.
            var handler = new SocketsHttpHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                PooledConnectionLifetime = PooledConnectionLifetime,
                PooledConnectionIdleTimeout = TimeSpan.FromSeconds(2)
            };
            var http = new HttpClient(handler);
            // With the client-wide timeout disabled, the CancellationTokenSource in PostOnceAsync
            // is the only time limit; otherwise HttpClient's default of 100 seconds would also
            // apply.
            http.Timeout = Timeout.InfiniteTimeSpan;     // 요청마다 따로 시간 제한을 둔다
            http.DefaultRequestHeaders.UserAgent.ParseAdd("pelnetra/" + DeviceInfo.GetAppVersion());
            http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return http;
        }

        public static bool HasToken
        {
            get { lock (TokenLock) return _token.Length > 0; }
        }

        /// <summary>저장된 토큰을 다시 켠다. 토큰이 있으면 true.</summary>
        public static bool RestoreSavedToken()
        {
            // Loading a token also re-arms the one-time expiry and block notifications, so a
            // restored session can report its own expiry.
            var saved = TokenStore.Load();
            lock (TokenLock) _token = saved;
            _sessionExpiredRaised = 0;
            _shopBlockedRaised = 0;
            return saved.Length > 0;
        }

        private static void SetToken(string token, bool persist)
        {
            lock (TokenLock) _token = token;
            _sessionExpiredRaised = 0;
            _shopBlockedRaised = 0;
            // When not persisting, the stored copy is cleared, so a token saved by an earlier
            // login is not restored at the next start.
            if (persist) TokenStore.Save(token);
            else TokenStore.Clear();
        }

        public static void ForgetToken()
        {
            // The notification flags are left as they are here; the next SetToken or
            // RestoreSavedToken resets them.
            lock (TokenLock) _token = "";
            TokenStore.Clear();
        }

        /// <summary>연결이 중간에 끊긴 경우인지 (시간 초과·서버 응답·보안 연결 실패는 아님).</summary>
        private static bool IsConnectionDropped(Exception ex)
        {
            // Timeouts (cancellation) and server answers that were turned into PosApiException are
            // not treated as dropped connections, so they are never retried.
            if (ex is OperationCanceledException || ex is PosApiException) return false;
            // The inner-exception chain is walked. A TLS AuthenticationException anywhere before
            // an IOException means "not dropped", and the first IOException means "dropped". A
            // chain holding only a SocketException, as on a refused connection, returns false,
            // because SocketException is not an IOException.
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (e is AuthenticationException) return false;
                if (e is IOException) return true;
            }
            return false;
        }

        /// <summary>
        /// At most one resend, and only for endpoints in RetrySafeEndpoints. Login, logout, accept
        /// and reject are never resent, and an exception from the second attempt reaches the
        /// caller.
        /// </summary>
        private static async Task<JObject> PostAsync(string endpoint, object body, bool auth, int timeoutSeconds = 15)
        {
            try
            {
                return await PostOnceAsync(endpoint, body, auth, timeoutSeconds);
            }
            catch (Exception ex) when (RetrySafeEndpoints.Contains(endpoint) && IsConnectionDropped(ex))
            {
                LogHelper.Log($"[Api] {endpoint}: 연결이 끊겨 한 번 다시 보냅니다 ({ex.GetType().Name})");
                return await PostOnceAsync(endpoint, body, auth, timeoutSeconds);
            }
        }

        private static async Task<JObject> PostOnceAsync(string endpoint, object body, bool auth, int timeoutSeconds = 15)
        {
            string token;
            // The token is copied once under the lock so both headers carry the same value, even
            // if another thread clears or replaces _token during the request.
            lock (TokenLock) token = _token;
            // With no token, an authenticated call fails locally without touching the network. It
            // throws before the notification code below, so this case raises no SessionExpired.
            if (auth && token.Length == 0)
                throw new PosApiException("unauthorized", "로그인이 필요합니다.", 401, null);

            using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + endpoint + ".php");
            req.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            if (auth)
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                req.Headers.TryAddWithoutValidation("X-POS-Token", token);
            }

            // The same cancellation token covers both sending and reading the body, so
            // timeoutSeconds limits the whole exchange. When it expires, an
            // OperationCanceledException is thrown, which PostAsync does not retry.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
            using var resp = await Http.SendAsync(req, cts.Token);
            var text = await resp.Content.ReadAsStringAsync(cts.Token);
            // A non-2xx status does not throw on its own; the decision is made from the JSON body,
            // and the HTTP code is only carried along.
            var httpStatus = (int)resp.StatusCode;

            JObject j = null;
            // Parse failures are swallowed. Non-JSON bodies and JSON that is not an object (for
            // example an array) both leave j null.
            try { j = JObject.Parse(text); } catch { }
            if (j == null)
            {
                LogHelper.Log($"[Api] {endpoint}: JSON 이 아닌 응답 (HTTP {httpStatus}, {Math.Min(text.Length, 200)}자)");
                // A non-JSON 403 or 404 becomes "firewall_blocked", and every other non-JSON reply
                // becomes "bad_response"; ProcessOrderAsync treats "bad_response" with HTTP 500 or
                // above as an uncertain outcome.
                if (httpStatus == 403 || httpStatus == 404)
                    throw new PosApiException("firewall_blocked", $"서버 보안 장치(방화벽)가 요청을 막았습니다. (HTTP {httpStatus})\n키위미디어에 알려 주세요.", httpStatus, null);
                throw new PosApiException("bad_response", $"서버 응답을 이해할 수 없습니다. (HTTP {httpStatus})\n잠시 후 다시 시도하고, 계속되면 본사에 연락해 주세요.", httpStatus, null);
            }

            // Success needs a real boolean true; "ok": "true" or "ok": 1 falls through to the
            // error path even on HTTP 200.
            if (j["ok"]?.Type == JTokenType.Boolean && j["ok"].Value<bool>())
                return j;

            var code = j["code"]?.ToString() ?? "error";
            var message = j["message"]?.ToString();
            if (string.IsNullOrWhiteSpace(message))
                message = $"서버가 요청을 처리하지 못했습니다. (HTTP {httpStatus})";
            // The server's order status is read leniently: 6 and "6" both give 6, while a missing,
            // null or non-numeric value gives null. ProcessOrderAsync uses it for
            // already-processed replies.
            var st = j["status"];
            int? serverStatus = st == null || st.Type == JTokenType.Null
                || !int.TryParse(st.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var sv)
                ? null : sv;

            var error = new PosApiException(code, message, httpStatus, serverStatus);

            // 로그인이 풀림 — 토큰을 지우고 한 번만 알린다. A reply to a token that a new login
            // has since replaced leaves the new token alone.
            bool sameToken;
            lock (TokenLock) sameToken = _token == token;
            if (auth && error.IsAuthError && sameToken && Interlocked.Exchange(ref _sessionExpiredRaised, 1) == 0)
            {
                lock (TokenLock) _token = "";
                TokenStore.Clear();
                try { SessionExpired?.Invoke(); } catch { }
            }

            // 매장 이용 정지 — 안내문을 남기고 토큰을 지운 뒤 한 번만 알린다.
            if (auth && IsShopBlockCode(code))
            {
                // The notice text is refreshed on every block response for TakeBlockMessage, but
                // the token clearing and the ShopBlocked event happen only on the first one.
                _lastBlockMessage = message;
                if (Interlocked.Exchange(ref _shopBlockedRaised, 1) == 0)
                {
                    lock (TokenLock) _token = "";
                    TokenStore.Clear();
                    try { ShopBlocked?.Invoke(message); } catch { }
                }
            }

            // Every non-ok reply ends here, after the side effects above, so callers always see
            // the exception.
            throw error;
        }

        /// <summary>네트워크 오류를 사용자에게 보여 줄 문장으로 바꾼다.</summary>
        public static string DescribeNetworkError(Exception ex)
        {
            // Checks run in order: API errors keep the server's message, then cancellations read
            // as "no response", then up to eight nested exceptions are searched for TLS or socket
            // causes, and the raw message is the fallback.
            if (ex is PosApiException pex) return pex.Message;
            if (ex is TaskCanceledException || ex is TimeoutException || ex is OperationCanceledException)
                return "서버(" + BaseHost + ")가 응답하지 않습니다.\n인터넷 연결을 확인해 주세요. 계속되면 본사에 연락해 주세요.";

            var e = ex;
            for (int depth = 0; e != null && depth < 8; depth++, e = e.InnerException)
            {
                if (e is AuthenticationException)
                    return "보안 연결(HTTPS)에 실패했습니다.\nPC 의 날짜·시간이 맞는지, 윈도우 업데이트가 되어 있는지 확인해 주세요.";
                if (e is SocketException se)
                {
                    // Name-resolution failures (host not found, no data, try again) get a separate
                    // message; any other socket error reads as "cannot connect".
                    if (se.SocketErrorCode == SocketError.HostNotFound
                        || se.SocketErrorCode == SocketError.NoData
                        || se.SocketErrorCode == SocketError.TryAgain)
                        return "서버 주소(" + BaseHost + ")를 찾을 수 없습니다.\n인터넷 연결을 확인해 주세요. 인터넷이 되는데도 계속되면 본사에 연락해 주세요.";
                    return "서버(" + BaseHost + ")에 연결할 수 없습니다.\n서버 점검 중이거나 인터넷이 불안정할 수 있습니다. 계속되면 본사에 연락해 주세요.";
                }
            }
            return ex.Message;
        }

        public async Task<LoginResult> LoginAsync(string username, string password, bool persistToken)
        {
            username = (username ?? "").Trim();
            password = (password ?? "").Trim();
            // Both fields are trimmed, the password included, and an empty one fails locally
            // without a request.
            if (username == "" || password == "")
                return new LoginResult(false, null, null, null, "아이디와 비밀번호를 입력해주세요.");

            try
            {
                // Login is sent with auth set to false, so the token clearing and the session and
                // shop-block events in PostOnceAsync never fire for it.
                var j = await PostAsync("login", new
                {
                    username = username,
                    password = password,
                    device_name = DeviceInfo.MachineName,
                    device_id = DeviceInfo.GetOrCreateDeviceId(),
                    app_version = DeviceInfo.GetAppVersion()
                }, false, 15);
                var token = j["token"]?.ToString() ?? "";
                // A reply that is ok but carries a malformed token throws "bad_response". That
                // code is not in the filter below, so it reaches the caller as an exception rather
                // than a failed LoginResult.
                if (!TokenStore.IsWellFormed(token))
                    throw new PosApiException("bad_response", "서버가 올바른 로그인 정보를 주지 않았습니다.", 200, null);
                SetToken(token, persistToken);
                var shop = j["shop"] as JObject;
                // The shop fields are null when the reply has no "shop" object or lacks a key.
                return new LoginResult(true, shop?["num"]?.ToString(), shop?["name"]?.ToString(), shop?["shopid"]?.ToString(), "");
            }
            catch (PosApiException pex) when (pex.Code == "login_failed" || pex.Code == "too_many_attempts"
                                              || IsShopBlockCode(pex.Code) || pex.Code == "bad_request")
            {
                // Only these expected refusals become a failed LoginResult; network errors,
                // firewall blocks and bad responses propagate to the caller.
                return new LoginResult(false, null, null, null, pex.Message);
            }
        }

        public async Task LogoutAsync()
        {
            try
            {
                // With no token, no request is sent; the local token is cleared in every case by
                // the finally block.
                if (HasToken)
                    await PostAsync("logout", new { }, true, 5);
            }
            catch (Exception ex)
            {
                LogHelper.Log("[Logout] 서버에 알리지 못함(이 PC 의 토큰은 지움): " + ex.GetType().Name);
            }
            finally
            {
                ForgetToken();
            }
        }

        /// <summary>로그인이 살아 있는지 확인. 서버에 닿지 않으면 null.</summary>
        public async Task<bool?> CheckSessionAsync()
        {
            try
            {
                // The new-orders tab serves as a session probe. Calling PostAsync directly does
                // not update LatestServerInfo, but an auth error here still clears the token and
                // raises SessionExpired.
                await PostAsync("orders", new { tab = "new" }, true, 8);
                return true;
            }
            catch (PosApiException pex) when (pex.IsAuthError || IsShopBlockCode(pex.Code))
            {
                // Session and shop-block errors give false, unreachable servers give null, and any
                // successful reply gives true.
                return false;
            }
            catch (Exception ex)
            {
                LogHelper.Log("[CheckSession] 서버에 닿지 않아 확인 못 함: " + ex.GetType().Name);
                return null;
            }
        }

        public static async Task<bool> HeartbeatAsync(string eventName, string detail)
        {
            try
            {
                // Without a token, false is returned and nothing is sent. All failures are
                // swallowed, so heartbeats never throw.
                if (!HasToken) return false;
                await PostAsync("heartbeat", new
                {
                    device_id = DeviceInfo.GetOrCreateDeviceId(),
                    app_version = DeviceInfo.GetAppVersion(),
                    machine_name = DeviceInfo.MachineName,
                    @event = eventName,
                    detail = detail ?? ""
                }, true, 8);
                return true;
            }
            catch (Exception ex)
            {
                // Failures of the periodic "beat" event are not logged; only the other events are.
                if (eventName != "beat")
                    LogHelper.Log("[Heartbeat] event=" + eventName + " 실패: " + ex.GetType().Name);
                return false;
            }
        }

        /// <summary>앱을 닫을 때 “stop” 알림을 보내고 최대 maxWaitMs 까지만 기다린다.</summary>
        public static void SendStopBlocking(int maxWaitMs)
        {
            try
            {
                // Task.Run starts the heartbeat on the thread pool, so it needs no free calling
                // thread, and a blocking Wait on the UI thread cannot deadlock it. After maxWaitMs
                // the wait ends and the request is left running unobserved.
                Task.Run(() => HeartbeatAsync("stop", "")).Wait(maxWaitMs);
            }
            catch { }
        }

        public async Task<List<OrderDto>> GetOrdersByStatusAsync(int status, DateTime? date = null, int completedFetchLimit = 20)
        {
            var list = new List<OrderDto>();
            // The limit is clamped to 20..1000, so 5 becomes 20 and 5000 becomes 1000; it is sent
            // only for the completed tab.
            var limit = Math.Clamp(completedFetchLimit, 20, 1000);

            object body;
            // Any status other than 10 asks for the "new" tab, so status itself is only a switch
            // between the two lists.
            if (status != 10)
                body = new { tab = "new" };
            else if (!date.HasValue)
                body = new { tab = "done", limit = limit };
            else
                body = new { tab = "done", date = date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), limit = limit };

            var j = await PostAsync("orders", body, true, 15);
            // Server info is refreshed only from new-tab responses, including the lookups made by
            // FindOrderStatusAsync.
            if (status != 10)
                LatestServerInfo = ServerInfo.From(j);

            var arr = j["orders"] as JArray ?? new JArray();
            LogHelper.Log($"[Api.GetOrders] status={status}, date='{date?.ToString("yyyy-MM-dd") ?? "null"}', results={arr.Count}");

            foreach (var o in arr.OfType<JObject>())
            {
                // Each row is parsed in its own try, so one malformed row is logged and skipped
                // instead of losing the whole list.
                try
                {
                    // A missing or unparseable status counts as 1, so such a row shows as newly
                    // received and is not marked paid.
                    int st = ToInt(o["status"], 1);
                    string settle = S(o["settle_case"]);
                    var dto = new OrderDto
                    {
                        OrderId = ToLong(o["id"]),
                        OrderNum = S(o["ordernum"]),
                        CustomerName = S(o["name"]),
                        PhoneNumber = S(o["hp"]),
                        Address = S(o["addr"]).Trim(),
                        TotalAmount = ToInt(o["amount"], 0),
                        RequestNote = S(o["message"]),
                        PickupDateText = FormatCollectDay(S(o["collectday"])),
                        PickupTimeRangeText = S(o["collecthour"]),
                        CreatedAt = ToDateTime(S(o["created_at"])),
                        IsPaid = st >= 6 && st <= 10,
                        PaymentMethod = MapSettleCase(settle),
                        StatusCode = st,
                        Status = MapStatusToText(st),
                        MenuSummary = S(o["wash_message"])
                    };
                    dto.Items = new List<OrderItemDto>();
                    list.Add(dto);
                }
                catch (Exception ex)
                {
                    LogHelper.Log("[Api.GetOrders] row err: " + ex.Message);
                }
            }
            return list;
        }

        /// <summary>
        /// Codes 2..10 count as accepted and 11 as rejected in IsSameResult; anything else shows as
        /// unknown.
        /// </summary>
        public static string MapStatusToText(int status) => status switch
        {
            1 => "주문 접수",
            2 => "수거 준비",
            3 => "수거중",
            4 => "수거 완료",
            5 => "결제 대기",
            6 => "결제 완료",
            7 => "세탁중",
            8 => "배송 준비",
            9 => "배송중",
            10 => "배송 완료",
            11 => "접수 취소",
            _ => "알수없음"
        };

        /// <summary>
        /// Unknown or empty settle codes map to "", which leaves the payment method blank.
        /// </summary>
        private static string MapSettleCase(string settleCase) => settleCase switch
        {
            "site" => "매장 결제",
            "site_req" => "매장 결제 선택(확인 대기)",
            "payapp" => "카드 결제",
            "card" => "카드 결제",
            "card_ing" => "카드 결제 진행 중",
            "card_unk" => "카드 결제 확인 필요",
            _ => ""
        };

        private static string FormatCollectDay(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            // Only an exact yyyy-MM-dd value is reformatted, gaining a Korean short weekday in
            // parentheses; any other text is returned unchanged.
            if (DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                return d.ToString("yyyy-MM-dd(ddd)", CultureInfo.GetCultureInfo("ko-KR"));
            return s;
        }

        private static string S(JToken t)
            => t == null || t.Type == JTokenType.Null ? "" : (t.ToString() ?? "");

        /// <summary>
        /// Values are parsed through their text, so 12 and "12" both give 12, while "12.5", "abc"
        /// or null give def.
        /// </summary>
        private static int ToInt(JToken t, int def = 0)
        {
            if (t == null || t.Type == JTokenType.Null
                || !int.TryParse(t.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
                return def;
            return v;
        }

        private static long ToLong(JToken t)
        {
            // Missing or unparseable ids give 0. Callers treat 0 as "no id": drivers with it are
            // skipped, and auto dispatch stays off.
            if (t == null || !long.TryParse(t.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
                return 0;
            return v;
        }

        private static DateTime ToDateTime(string s)
        {
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                return d;
            // An unparseable timestamp becomes the current local time, so such an order appears as
            // just created.
            return DateTime.Now;
        }

        public async Task<List<NoticeDto>> GetNoticesAsync(int limit = 30)
        {
            // Notices use the default 15-second timeout and can be resent once on a dropped
            // connection.
            var j = await PostAsync("notices", new { limit = limit }, true);
            var list = new List<NoticeDto>();
            if (j["notices"] is JArray arr)
                foreach (var o in arr.OfType<JObject>())
                    list.Add(new NoticeDto
                    {
                        Id = ToLong(o["id"]),
                        Subject = S(o["subject"]),
                        Content = S(o["content"]),
                        CreatedAt = S(o["created_at"]).Length >= 10 ? S(o["created_at"]).Substring(0,10) : S(o["created_at"])
                    });
            return list;
        }

        public async Task<List<DriverDto>> GetDriversAsync()
        {
            var j = await PostAsync("drivers", new { }, true);
            var ad = j["auto_dispatch"] as JObject;
            long pid = ad != null ? ToLong(ad["pickup_driver"]) : 0;
            // LastAutoDispatch is replaced on every call. It reads as off when "auto_dispatch" is
            // absent, when "on" is not a real boolean true, or when the pickup driver id is not
            // positive.
            LastAutoDispatch = new AutoDispatchInfo
            {
                On = ad != null && ad["on"]?.Type == JTokenType.Boolean && (bool)ad["on"] && pid > 0,
                PickupDriverId = pid,
                Name = ad != null ? S(ad["name"]) : ""
            };
            var list = new List<DriverDto>();
            if (j["drivers"] is JArray arr)
                foreach (var o in arr.OfType<JObject>())
                {
                    long did = ToLong(o["id"]);
                    if (did > 0) list.Add(new DriverDto { Id = did, Name = S(o["name"]) });
                }
            return list;
        }

        /// <summary>접수 (기사배정 포함 가능). 성공 시 갱신된 status 반환.</summary>
        public Task<(bool ok,string error,int status)> UpdateOrderAcceptAsync(long orderId, long pickupDriverId = 0)
            => ProcessOrderAsync(accept:true, orderId, pickupDriverId);

        /// <summary>자동 배차 설정(수거) — 마지막으로 받은 응답의 값.</summary>
        public AutoDispatchInfo LastAutoDispatch { get; private set; } = new();

        /// <summary>거절 (선접수 뷰 등에서).</summary>
        public Task<(bool ok,string error,int status)> UpdateOrderCancelAsync(long orderId)
            => ProcessOrderAsync(accept:false, orderId, 0);

        /// <summary>
        /// accept/reject — 거절되면 서버 상태는 11(접수 취소).
        /// 결과가 확실하지 않으면 서버의 실제 상태를 확인해 결과를 정한다.
        /// </summary>
        private async Task<(bool ok,string error,int status)> ProcessOrderAsync(bool accept, long orderId, long pickupDriverId = 0)
        {
            var endpoint = accept ? "accept" : "reject";
            var what = accept ? "접수" : "거절";
            try
            {
                // The driver is sent only when accepting with a positive id; reject and driverless
                // accept send just the order id.
                var body = accept && pickupDriverId > 0
                    ? (object)new { order_id = orderId, pickup_driver = pickupDriverId }
                    : new { order_id = orderId };
                // This endpoint is not in RetrySafeEndpoints, so a dropped connection is not
                // resent here; the catch blocks below confirm the real state instead.
                var j = await PostAsync(endpoint, body, true, timeoutSeconds: OrderActionTimeoutSeconds);
                // A missing "status" in the success reply gives 0.
                return (true, "", ToInt(j["status"], 0));
            }
            catch (PosApiException pex) when (pex.Code == "already_processed" && pex.HttpStatus == 409)
            {
                // 이미 같은 결과가 되어 있으면 성공으로 본다.
                LogHelper.Log($"[{endpoint}] 이미 처리된 주문 order={orderId} 서버 상태={(pex.ServerStatus?.ToString())??"없음"}");
                // The status in the 409 body is preferred, and the lists are searched only when it
                // is absent. Example: accept gets 409 with status 3, IsSameResult(true, 3) holds,
                // and the call succeeds with 3; with status 11 it fails and shows the current
                // state.
                var st = pex.ServerStatus ?? await FindOrderStatusAsync(orderId);
                if (st != null && IsSameResult(accept, st.Value))
                    return (true, "", st.Value);
                return (false, st != null
                    ? "이미 다른 곳에서 먼저 처리된 주문입니다. (현재 상태: " + MapStatusToText(st.Value) + ")\n목록을 새로고침합니다."
                    : pex.Message, 0);
            }
            catch (PosApiException pex) when (pex.Code == "bad_response" && pex.HttpStatus >= 500)
            {
                // 서버 오류(502 등) — 내용을 읽지 못한 헛응답도 여기로 온다.
                // “접수에 실패했습니다”라고 말하지 않고, 실제로 됐는지 확인한다.
                LogHelper.Log($"[{endpoint}] 서버 오류 응답(HTTP {pex.HttpStatus}) → 목록으로 결과 확인 order={orderId}");
                // Only non-JSON replies with HTTP 500 or above reach this branch; a JSON error
                // body with a 5xx status has its own code and falls to the next catch.
                return await ConfirmAfterUncertainAsync(accept, orderId, what, pex.Message);
            }
            catch (PosApiException pex)
            {
                // 서버가 명확하게 거절(잘못된 요청 등) — 결과는 확실하므로 그대로 알린다.
                LogHelper.Log($"[{endpoint}] 서버 거절: {pex.Code}");
                // Any other API error, including session-expired and shop-block codes, is a
                // definite refusal and is reported without a lookup.
                return (false, pex.Message, 0);
            }
            catch (Exception ex)
            {
                // 네트워크가 끊겼거나(TCP/TLS) 응답을 못 받은 경우 — 서버에는 처리됐을 수 있다.
                // 한 번 실패로 “접수에 실패했습니다”라고 말하지 않고, 실제로 됐는지 확인한다.
                LogHelper.Log($"[{endpoint}] Error: {ex.GetType().Name} {ex.Message} → 목록으로 결과 확인 order={orderId}");
                // This branch also catches timeouts and socket or TLS failures, any of which may
                // have left the order changed on the server.
                NetDiagnostics.ReportFailure(endpoint, ex);
                return await ConfirmAfterUncertainAsync(accept, orderId, what, DescribeNetworkError(ex));
            }
        }

        /// <summary>
        /// 결과를 확신하지 못한 경우(응답이 끊김·예상과 다른 응답) — 서버에 실제로 됐는지 확인한 뒤 결과를 정한다.
        /// 서버에 됐으면 성공으로 간주하고, 아니면 일시 오류로 안내한다.
        /// (되돌릴 수는 없으므로, 서버에 됐는데 실패로 보이는 일이 가장 큰 문제 — 이 경로가 그것을 막는다.)
        /// </summary>
        private async Task<(bool ok, string error, int status)> ConfirmAfterUncertainAsync(bool accept, long orderId, string what, string networkMessage)
        {
            // Example: a reject times out. The lookup finds 11, so the call succeeds with 11; it
            // finds 1, so the user may press again; it finds 4, so someone else handled the order;
            // it returns null, so the user is asked to refresh.
            var status = await FindOrderStatusAsync(orderId);
            if (status == null)
                return (false, $"{what} 결과를 확인하지 못했어요. 목록을 새로고침해 주세요.\n({networkMessage})", 0);
            if (IsSameResult(accept, status.Value))
            {
                LogHelper.Log($"[Confirm] 응답은 못 받았지만 서버에서 {what} 처리됨 order={orderId} 상태={status.Value}");
                return (true, "", status.Value);
            }
            // Status 1 means the order is still unhandled, so pressing again cannot double-apply
            // the action.
            if (status.Value == 1)   // 아직 그대로임 — 요청이 서버에 닿지 않았을 수 있으니 다시 보내도 된다
                return (false, $"서버 응답이 늦어 {what}가 되지 않았어요. 잠시 후 다시 눌러 주세요.\n({networkMessage})", 0);
            return (false, "이미 다른 곳에서 먼저 처리된 주문입니다. (현재 상태: " + MapStatusToText(status.Value) + ")\n목록을 새로고침합니다.", 0);
        }

        /// <summary>주문 하나의 현재 상태를 서버에서 확인한다 (처리 결과가 헷갈릴 때 쓴다). 못 찾으면 null.</summary>
        private async Task<int?> FindOrderStatusAsync(long orderId)
        {
            try
            {
                // Any presence in the new tab is reported as 1, whatever the row's own status
                // code.
                var pending = await GetOrdersByStatusAsync(1, completedFetchLimit: 20);
                if (pending.Any(o => o.OrderId == orderId)) return 1;
                // Only the latest 200 completed orders are searched, with no date, so an older
                // order gives null just like a failed lookup.
                var completed = await GetOrdersByStatusAsync(10, completedFetchLimit: 200);
                return completed.FirstOrDefault(o => o.OrderId == orderId)?.StatusCode;
            }
            catch (Exception ex)
            {
                // Any failure, network errors included, gives null, which callers show as "could
                // not confirm".
                LogHelper.Log("[Confirm] 목록으로 확인하지 못함: " + ex.GetType().Name);
                return null;
            }
        }

        /// <summary>
        /// Accept matches any status from 2 to 10 and reject matches only 11, so an accept that
        /// finds 11 is a failure.
        /// </summary>
        public static bool IsSameResult(bool accept, int status)
            => accept ? (status >= 2 && status <= 10) : (status == 11);

        /// <summary>로그인 결과.</summary>
        public readonly record struct LoginResult(bool Success, string ShopNum, string ShopName, string ShopDomainId, string Error);

        /// <summary>주문 목록 응답에 함께 오는 서버 정보. SmsState 는 "ok" · "warn" · "block" 중 하나.</summary>
        public readonly record struct ServerInfo(string SmsState, int? SmsBalance, long NoticeLatest)
        {
            public static ServerInfo From(JObject j)
            {
                var state = j["sms_state"]?.ToString() ?? "ok";
                // Any sms_state other than "warn" or "block", including a missing one, is treated
                // as "ok".
                if (state != "warn" && state != "block") state = "ok";

                var b = j["sms_balance"];
                // The balance stays null when missing or non-numeric, so "unknown" is kept apart
                // from a real 0.
                int? balance = b == null || b.Type == JTokenType.Null
                    || !int.TryParse(b.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var bv)
                    ? null : bv;

                var n = j["notice_latest"];
                // A missing or unparseable notice_latest gives 0.
                long latest = n != null && n.Type != JTokenType.Null
                    && long.TryParse(n.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var nv)
                    ? nv : 0;

                return new ServerInfo(state, balance, latest);
            }
        }
    }
}
