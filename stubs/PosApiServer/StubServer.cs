// Stand-in for the shop API server. Answers POST <base><name>.php with the JSON that ApiService
// writes and reads (login, logout, orders, heartbeat, notices, drivers, accept, reject), keeps its
// state in memory seeded from a data file, and serves the other files of the data folder (update
// manifest, update feed, installer) over HTTP and, through TlsFileServer, HTTPS.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PosApiServer;

public sealed class StubServer : IDisposable
{
    private static readonly JsonSerializerOptions JsonOut = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private const int MaxLoginFailures = 5;

    private readonly HttpListener _listener = new();
    private readonly TlsFileServer _files;
    private readonly string _folder;
    private readonly object _lock = new();
    private readonly JsonArray _shops, _orders, _notices, _drivers;
    private readonly JsonObject _autoDispatch;
    private readonly Dictionary<string, JsonObject> _sessions = new();
    private readonly Dictionary<string, (int Count, DateTime Until)> _loginFailures = new();

    public string ApiUrl { get; }
    public string FileBaseUrl => _files.BaseUrl;
    /// <summary>Heartbeats received, as "shop event detail", in order.</summary>
    public List<string> Heartbeats { get; } = new();

    public StubServer(int port, string dataPath)
    {
        _folder = Path.GetDirectoryName(Path.GetFullPath(dataPath))!;
        var data = JsonNode.Parse(File.ReadAllText(dataPath))!.AsObject();
        _shops = data["shops"]!.AsArray();
        _notices = data["notices"]!.AsArray();
        _drivers = data["drivers"]!.AsArray();
        _autoDispatch = data["auto_dispatch"]!.AsObject();
        _orders = data["orders"]!.AsArray();
        foreach (var order in _orders.Select(o => o!.AsObject()))
        {
            // Seed times are relative, so the data stays "today" and "yesterday" on any day.
            var created = order["minutes_ago"] is { } minutes
                ? DateTime.Now.AddMinutes(-(int)minutes)
                : DateTime.Today.AddDays(-(int)order["days_ago"]!).Add(TimeSpan.Parse((string)order["time"]!));
            order.Remove("minutes_ago");
            order.Remove("days_ago");
            order.Remove("time");
            order["created_at"] = created.ToString("yyyy-MM-dd HH:mm:ss");
            order["collectday"] = created.Date.AddDays(1).ToString("yyyy-MM-dd");
        }

        ApiUrl = $"http://127.0.0.1:{port}/pos_api/";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _files = new TlsFileServer(ReadFile);
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        });
    }

    public void Dispose()
    {
        _listener.Close();
        _files.Dispose();
    }

    private void Handle(HttpListenerContext ctx)
    {
        try
        {
            var name = Path.GetFileName(ctx.Request.Url!.AbsolutePath);
            int status;
            byte[] bytes;
            if (ctx.Request.HttpMethod == "POST" && name.EndsWith(".php"))
            {
                JsonObject body;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                {
                    try { body = JsonNode.Parse(reader.ReadToEnd())?.AsObject() ?? new JsonObject(); }
                    catch { body = new JsonObject(); }
                }
                var auth = ctx.Request.Headers["Authorization"];
                var token = auth != null && auth.StartsWith("Bearer ") ? auth[7..] : ctx.Request.Headers["X-POS-Token"] ?? "";
                JsonObject reply;
                lock (_lock) (status, reply) = Api(name[..^4], body, token);
                ctx.Response.ContentType = "application/json; charset=utf-8";
                bytes = Encoding.UTF8.GetBytes(reply.ToJsonString(JsonOut));
            }
            else
            {
                var file = ReadFile(name);
                status = file == null ? 404 : 200;
                bytes = file ?? Encoding.UTF8.GetBytes("not found");
            }
            ctx.Response.StatusCode = status;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("request failed: " + ex.Message);
            ctx.Response.StatusCode = 500;
        }
        finally
        {
            ctx.Response.Close();
        }
    }

    private (int, JsonObject) Api(string name, JsonObject body, string token)
    {
        if (name == "login")
            return Login(body);
        if (!_sessions.TryGetValue(token, out var shop))
            return Fail(401, "unauthorized", "로그인이 만료되었습니다. 다시 로그인해 주세요.");
        if (Blocked(shop) is { } blocked)
            return blocked;

        switch (name)
        {
            case "logout":
                _sessions.Remove(token);
                return Ok(new JsonObject());
            case "orders":
                return Orders(shop, body);
            case "heartbeat":
                if ((string?)body["event"] is not { Length: > 0 } ev)
                    return Fail(400, "bad_request", "event 가 없습니다.");
                var line = $"{shop["num"]} {ev} {(string?)body["detail"]}";
                Heartbeats.Add(line);
                Console.WriteLine("heartbeat: " + line);
                return Ok(new JsonObject());
            case "notices":
                int noticeLimit = (int?)body["limit"] ?? 30;
                var notices = _notices.OrderByDescending(n => (long)n!["id"]!).Take(noticeLimit);
                return Ok(new JsonObject { ["notices"] = Clone(notices) });
            case "drivers":
                return Ok(new JsonObject { ["drivers"] = _drivers.DeepClone(), ["auto_dispatch"] = _autoDispatch.DeepClone() });
            case "accept":
            case "reject":
                return Process(name == "accept", body);
            default:
                return Fail(404, "not_found", "없는 요청입니다.");
        }
    }

    private (int, JsonObject) Login(JsonObject body)
    {
        var username = ((string?)body["username"] ?? "").Trim();
        var password = ((string?)body["password"] ?? "").Trim();
        if (username == "" || password == "")
            return Fail(400, "bad_request", "아이디와 비밀번호를 입력해주세요.");
        if (_loginFailures.TryGetValue(username, out var failures) && failures.Count >= MaxLoginFailures && failures.Until > DateTime.Now)
            return Fail(429, "too_many_attempts", "로그인 시도가 너무 많습니다. 잠시 후 다시 시도해 주세요.");

        var shop = _shops.Select(s => s!.AsObject())
            .FirstOrDefault(s => (string?)s["username"] == username && (string?)s["password"] == password);
        if (shop == null)
        {
            int count = failures.Until > DateTime.Now ? failures.Count + 1 : 1;
            _loginFailures[username] = (count, DateTime.Now.AddMinutes(1));
            return Fail(401, "login_failed", "아이디 또는 비밀번호가 올바르지 않습니다.");
        }
        _loginFailures.Remove(username);
        if (Blocked(shop) is { } blocked)
            return blocked;

        var token = RandomNumberGenerator.GetHexString(64, lowercase: true);
        _sessions[token] = shop;
        return Ok(new JsonObject
        {
            ["token"] = token,
            ["shop"] = new JsonObject { ["num"] = shop["num"]!.DeepClone(), ["name"] = shop["name"]!.DeepClone(), ["shopid"] = shop["shopid"]!.DeepClone() }
        });
    }

    private static (int, JsonObject)? Blocked(JsonObject shop) => (string?)shop["state"] switch
    {
        "suspended" => Fail(403, "shop_suspended", "이용이 중지된 매장입니다. 고객센터로 문의해주세요."),
        "unpaid" => Fail(403, "shop_unpaid", "이용료가 미납되어 이용이 중지되었습니다. 고객센터로 문의해주세요."),
        _ => null
    };

    private (int, JsonObject) Orders(JsonObject shop, JsonObject body)
    {
        var tab = (string?)body["tab"];
        IEnumerable<JsonNode?> rows;
        if (tab == "new")
        {
            rows = _orders.Where(o => (int)o!["status"]! == 1).OrderByDescending(o => (long)o!["id"]!);
        }
        else if (tab == "done")
        {
            rows = _orders.Where(o => (int)o!["status"]! != 1);
            if (body["date"] != null)
            {
                if (!DateTime.TryParseExact((string?)body["date"], "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out var date))
                    return Fail(400, "bad_request", "date 형식이 올바르지 않습니다.");
                var day = date.ToString("yyyy-MM-dd");
                rows = rows.Where(o => ((string)o!["created_at"]!).StartsWith(day));
            }
            int limit = Math.Clamp((int?)body["limit"] ?? 20, 1, 1000);
            rows = rows.OrderByDescending(o => (string)o!["created_at"]!).Take(limit);
        }
        else
        {
            return Fail(400, "bad_request", "tab 은 new 또는 done 이어야 합니다.");
        }

        return Ok(new JsonObject
        {
            ["orders"] = Clone(rows),
            ["sms_state"] = shop["sms_state"]?.DeepClone() ?? "ok",
            ["sms_balance"] = shop["sms_balance"]?.DeepClone(),
            ["notice_latest"] = _notices.Max(n => (long)n!["id"]!)
        });
    }

    private (int, JsonObject) Process(bool accept, JsonObject body)
    {
        if (body["order_id"] is not JsonValue idValue || !idValue.TryGetValue<long>(out var orderId))
            return Fail(400, "bad_request", "order_id 가 없습니다.");
        var order = _orders.Select(o => o!.AsObject()).FirstOrDefault(o => (long)o["id"]! == orderId);
        if (order == null)
            return Fail(404, "not_found", "주문을 찾을 수 없습니다.");
        int current = (int)order["status"]!;
        if (current != 1)
        {
            var (code, reply) = Fail(409, "already_processed", "이미 처리된 주문입니다.");
            reply["status"] = current;
            return (code, reply);
        }

        if (accept && body["pickup_driver"] is { } driverNode)
        {
            long driverId = (long)driverNode;
            if (!_drivers.Any(d => (long)d!["id"]! == driverId))
                return Fail(400, "bad_request", "없는 기사입니다.");
            order["pickup_driver"] = driverId;
        }
        order["status"] = accept ? 2 : 11;
        return Ok(new JsonObject { ["status"] = (int)order["status"]! });
    }

    /// <summary>
    /// A file of the data folder other than the data file itself. In .json files "{https}" becomes
    /// the HTTPS file address and "{sha256:NAME}" the SHA-256 of the file NAME beside it.
    /// </summary>
    private byte[]? ReadFile(string name)
    {
        var path = Path.Combine(_folder, name);
        if (name == "" || name == "data.json" || !File.Exists(path))
            return null;
        if (!name.EndsWith(".json"))
            return File.ReadAllBytes(path);
        var text = File.ReadAllText(path).Replace("{https}", FileBaseUrl);
        text = Regex.Replace(text, @"\{sha256:([^}/\\]+)\}",
            m => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(_folder, m.Groups[1].Value)))));
        return Encoding.UTF8.GetBytes(text);
    }

    private static JsonArray Clone(IEnumerable<JsonNode?> nodes) => new(nodes.Select(n => n!.DeepClone()).ToArray());

    private static (int, JsonObject) Ok(JsonObject reply)
    {
        reply["ok"] = true;
        return (200, reply);
    }

    private static (int, JsonObject) Fail(int httpStatus, string code, string message)
        => (httpStatus, new JsonObject { ["ok"] = false, ["code"] = code, ["message"] = message });
}
