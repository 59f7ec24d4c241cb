/*
 * Exercises the shop API jobs end to end against the StubServer that Setup runs on a loopback
 * port, going through ApiService directly or through the view models that wrap it. Most tests
 * begin with LoginFresh, which restarts the server so that accepts and cancels made by earlier
 * tests are gone and the seed data is back. The token, SessionExpired and LatestServerInfo are
 * static on ApiService and so shared by every test. The tests are therefore kept serial by Setup's
 * assembly attribute, and a test that subscribes to the event must unsubscribe before it ends.
 */
using pelnetra.Services;
using pelnetra.ViewModels;
using Xunit;

namespace pelnetra.Tests;

/// <summary>The jobs that talk to the shop API, through ApiService and the view models.</summary>
public class ApiTests
{
    /// <summary>Fresh seed data on the server, and shop1 logged in.</summary>
    private static async Task<ApiService> LoginFresh()
    {
        Setup.RestartServer();
        var api = new ApiService();
        Assert.True((await api.LoginAsync("shop1", "pass1234", false)).Success);
        return api;
    }

    /// <summary>
    /// LoginCommand finishes asynchronously and reports only through OnLoginResult, so the callback
    /// completes a TaskCompletionSource. TrySetResult keeps a second callback from throwing, and
    /// the 20-second WaitAsync turns a callback that never fires into a TimeoutException instead of
    /// a hung test. The returned ErrorMessage is "" after a successful login.
    /// </summary>
    private static async Task<string> RunLogin(LoginViewModel vm)
    {
        var done = new TaskCompletionSource<bool>();
        vm.OnLoginResult = ok => done.TrySetResult(ok);
        vm.LoginCommand.Execute(null);
        await done.Task.WaitAsync(TimeSpan.FromSeconds(20));
        return vm.ErrorMessage;
    }

    [Fact]
    public async Task Login_GivesTokenAndShop_OrTheRefusalMessage()
    {
        Setup.RestartServer();
        // The token is static, so a token left by an earlier test would make the HasToken checks
        // below meaningless.
        ApiService.ForgetToken();

        var vm = new LoginViewModel { Username = "shop1", Password = "wrong" };
        Assert.Equal("아이디 또는 비밀번호가 올바르지 않습니다.", await RunLogin(vm));
        Assert.False(ApiService.HasToken);

        vm.Password = "pass1234";
        Assert.Equal("", await RunLogin(vm));
        Assert.True(ApiService.HasToken);
        // A successful login also stores the shop's name and id in the login config, which is read
        // back here from LocalSettingsService.
        Assert.Equal("행복세탁 본점", LocalSettingsService.LoadLoginConfig().ShopName);
        Assert.Equal("1001", LocalSettingsService.LoadLoginConfig().ShopId);

        // A suspended shop is refused at the API level, checked through a bare ApiService rather
        // than the view model.
        var blocked = await new ApiService().LoginAsync("shop2", "pass1234", false);
        Assert.False(blocked.Success);
        Assert.Contains("이용이 중지된 매장", blocked.Error);
    }

    [Fact]
    public void Login_WithEmptyId_StopsBeforeAnyRequest()
    {
        // The empty id is caught synchronously inside Execute: the message is already set when
        // Execute returns, and the result callback never runs, so result stays null.
        var vm = new LoginViewModel { Username = "", Password = "pass1234" };
        bool? result = null;
        vm.OnLoginResult = ok => result = ok;
        vm.LoginCommand.Execute(null);
        Assert.Equal("아이디와 비밀번호를 입력해주세요.", vm.ErrorMessage);
        Assert.Null(result);
    }

    [Fact]
    public async Task SessionCheck_SeesLiveSession_AndClearsAnUnknownToken()
    {
        var api = await LoginFresh();
        Assert.True(await api.CheckSessionAsync());

        int expired = 0;
        Action onExpired = () => expired++;
        ApiService.SessionExpired += onExpired;
        try
        {
            // After the restart the token is unknown to the server, so CheckSessionAsync returns
            // false, drops the token and raises SessionExpired exactly once. The handler is
            // removed in finally because the static event would otherwise keep counting in later
            // tests.
            Setup.RestartServer();   // the new server knows no session
            Assert.False(await api.CheckSessionAsync());
            Assert.False(ApiService.HasToken);
            Assert.Equal(1, expired);
        }
        finally
        {
            ApiService.SessionExpired -= onExpired;
        }
    }

    [Fact]
    public async Task Orders_NewTabAndDoneTabByDate_AreParsed()
    {
        var api = await LoginFresh();

        // Status 1 is the new-orders tab, returned with the newest id first. The same response
        // fills LatestServerInfo, compared here by value.
        var pending = await api.GetOrdersByStatusAsync(1);
        Assert.Equal(new long[] { 503, 502, 501 }, pending.Select(o => o.OrderId));
        var first = pending[0];
        Assert.Equal("W-0503", first.OrderNum);
        Assert.Equal("홍길동", first.CustomerName);
        Assert.Equal("010-1234-5678", first.PhoneNumber);
        Assert.Equal(32000, first.TotalAmount);
        Assert.Equal("카드 결제", first.PaymentMethod);
        Assert.Equal("주문 접수", first.Status);
        Assert.Equal("오후7시~오후8시", first.PickupTimeRangeText);
        // Pickup dates in the seed data are relative to today, so the text is checked to start
        // with tomorrow's date and an opening parenthesis.
        Assert.StartsWith(DateTime.Today.AddDays(1).ToString("yyyy-MM-dd") + "(", first.PickupDateText);
        Assert.Equal(new ApiService.ServerInfo("warn", 120, 3), ApiService.LatestServerInfo);

        // Status 10 with a date gives that day's finished orders. Without a date all six come
        // back, one more than today's three plus yesterday's two.
        var today = await api.GetOrdersByStatusAsync(10, DateTime.Today);
        Assert.Equal(new long[] { 403, 402, 401 }, today.Select(o => o.OrderId));
        Assert.Equal(new[] { 6, 11, 2 }, today.Select(o => o.StatusCode));
        Assert.True(today[0].IsPaid);
        Assert.False(today[1].IsPaid);

        var yesterday = await api.GetOrdersByStatusAsync(10, DateTime.Today.AddDays(-1));
        Assert.Equal(new long[] { 302, 301 }, yesterday.Select(o => o.OrderId));
        Assert.Equal(6, (await api.GetOrdersByStatusAsync(10)).Count);
    }

    [Fact]
    public async Task AcceptAndReject_ChangeTheOrder_AndActingTwiceIsAlreadyProcessed()
    {
        var api = await LoginFresh();

        // Each call returns the order's new status code: 2 after accepting 503, 11 after
        // cancelling 502, which leaves only 501 among the new orders.
        Assert.Equal((true, "", 2), await api.UpdateOrderAcceptAsync(503, 7));
        Assert.Equal((true, "", 11), await api.UpdateOrderCancelAsync(502));
        Assert.Equal(new long[] { 501 }, (await api.GetOrdersByStatusAsync(1)).Select(o => o.OrderId));
        var done = await api.GetOrdersByStatusAsync(10, DateTime.Today);
        Assert.Equal(2, done.Single(o => o.OrderId == 503).StatusCode);
        Assert.Equal(11, done.Single(o => o.OrderId == 502).StatusCode);

        // The same action again counts as done; the opposite one is refused with the current state.
        Assert.Equal((true, "", 2), await api.UpdateOrderAcceptAsync(503));
        // Cancelling the already accepted 503 is refused, and the message names the order's
        // current state.
        var (ok, error, _) = await api.UpdateOrderCancelAsync(503);
        Assert.False(ok);
        Assert.Contains("이미 다른 곳에서 먼저 처리된 주문입니다", error);
        Assert.Contains("수거 준비", error);
    }

    [Fact]
    public async Task NoticesAndDrivers_WithAutoDispatch()
    {
        var api = await LoginFresh();

        var notices = await api.GetNoticesAsync(2);
        Assert.Equal(new long[] { 3, 2 }, notices.Select(n => n.Id));
        Assert.Equal("문자 요금 변경", notices[0].Subject);
        Assert.Equal("2026-12-20", notices[0].CreatedAt);

        // GetDriversAsync also fills LastAutoDispatch from the same reply, so that property is
        // only checked after the call.
        var drivers = await api.GetDriversAsync();
        Assert.Equal(new[] { "김기사", "박기사" }, drivers.Select(d => d.Name));
        Assert.True(api.LastAutoDispatch.On);
        Assert.Equal(7, api.LastAutoDispatch.PickupDriverId);
    }

    [Fact]
    public async Task Heartbeat_StartBeatAndStop_ReachTheServer()
    {
        await LoginFresh();
        // The expected list shows that a Stop before SendStartAsync sends nothing, and that the
        // second Stop sends no second stop. ReportEvent is not awaited, so the loop polls for up
        // to 5 seconds (100 × 50 ms) until the start and the beat have arrived. Each record is
        // "shopId event detail": the newline and the semicolon in the detail become spaces, and an
        // empty detail leaves a trailing space.
        var heartbeat = new ClientHeartbeatService();
        heartbeat.Stop();   // nothing is sent before the start
        await heartbeat.SendStartAsync();
        ClientHeartbeatService.ReportEvent("beat", "line1\nline2;x");
        for (int i = 0; i < 100 && Setup.Server.Heartbeats.Count < 2; i++)
            await Task.Delay(50);
        heartbeat.Stop();
        heartbeat.Stop();

        Assert.Equal(new[] { "1001 start ", "1001 beat line1 line2 x", "1001 stop " }, Setup.Server.Heartbeats);

        // With no token, HeartbeatAsync returns false.
        ApiService.ForgetToken();
        Assert.False(await ApiService.HeartbeatAsync("beat", ""));
    }
}
