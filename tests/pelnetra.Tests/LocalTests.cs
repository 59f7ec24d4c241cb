/*
 * Covers the client's jobs that need no API. Settings are written and read back, including the
 * upgrade of a file that holds a single printer port. A receipt is printed into one end of a socat
 * pseudo-terminal pair and its bytes are read from the other end. The rest checks the token
 * format, the text cleaning used for server messages and the floating icon's change notifications.
 * Settings land under the temp XDG_CONFIG_HOME that Setup creates.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using pelnetra.Models;
using pelnetra.Services;
using pelnetra.ViewModels;
using Xunit;

namespace pelnetra.Tests;

/// <summary>Settings, receipt printing and the rules the jobs rest on.</summary>
public class LocalTests
{
    /// <summary>
    /// LoadAppConfig reads this path under the XDG_CONFIG_HOME set by Setup, so the test can
    /// overwrite the file directly.
    /// </summary>
    private static readonly string ConfigPath = Path.Combine(Setup.Home, "config", "pelnetra", "config.json");

    [Fact]
    public void Settings_SaveAndLoadPrintersAndOptions_AndMigrateTheSinglePortFile()
    {
        var config = new AppConfig { Volume = 0.3, AutoOrderAcceptEnabled = true, AlarmRepeatCount = 5 };
        config.Printers.Add(new PrinterConfig { PortName = "COM4", BaudRate = 19200, PaperWidth = 58, UseForCustomer = true });
        config.Printers.Add(new PrinterConfig { PortName = "COM5", BaudRate = 9600, PaperWidth = 80, UseForKitchen = true });
        Assert.True(LocalSettingsService.SaveAppConfigWithResult(config).Success);

        var loaded = LocalSettingsService.LoadAppConfig();
        Assert.Equal(0.3, loaded.Volume);
        Assert.True(loaded.AutoOrderAcceptEnabled);
        Assert.Equal(5, loaded.AlarmRepeatCount);
        Assert.Equal(new[] { ("COM4", 19200, 58, true, false), ("COM5", 9600, 80, false, true) },
            loaded.Printers.Select(p => (p.PortName, p.BaudRate, p.PaperWidth, p.UseForCustomer, p.UseForKitchen)));

        // A file with a top-level PortName is the single-port layout. It loads as one printer with
        // its port, baud rate and paper width, and with customer, store and kitchen use all
        // switched on.
        File.WriteAllText(ConfigPath, """{ "PortName": "COM3", "BaudRate": 38400, "PaperWidth": 58 }""");
        var migrated = LocalSettingsService.LoadAppConfig().Printers.Single();
        Assert.Equal(("COM3", 38400, 58), (migrated.PortName, migrated.BaudRate, migrated.PaperWidth));
        Assert.True(migrated.UseForCustomer && migrated.UseForStore && migrated.UseForKitchen);

        // An unparsable file loads as a default config with no printers rather than throwing.
        File.WriteAllText(ConfigPath, "{ broken");
        Assert.Empty(LocalSettingsService.LoadAppConfig().Printers);
    }

    [Fact]
    public async Task Receipt_IsWrittenToTheSerialPortInEucKr()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        string printer = Path.Combine(dir, "printer"), reader = Path.Combine(dir, "reader");
        // socat links two raw pseudo-terminals through symlinks: the receipt is written to the
        // printer end and read back from the reader end. The test needs socat on the PATH.
        using var socat = Process.Start("socat", $"pty,raw,echo=0,link={printer} pty,raw,echo=0,link={reader}");
        try
        {
            // The symlinks appear only once socat is running, so the test waits up to 5 seconds
            // for both.
            for (int i = 0; i < 100 && !(File.Exists(printer) && File.Exists(reader)); i++)
                await Task.Delay(50);
            using var read = new FileStream(reader, FileMode.Open, FileAccess.Read);

            var order = new OrderDto
            {
                OrderNum = "W-0503", CustomerName = "홍길동", PhoneNumber = "010-1234-5678",
                Address = "서울시 강남구 테헤란로 1", TotalAmount = 32000, MenuSummary = "와이셔츠 3"
            };
            var (ok, error) = await new ReceiptPrintService().PrintOrderAsync(order, "행복세탁", printer, 9600, 80, "[고객용]");
            Assert.True(ok, error);

            var bytes = new List<byte>();
            var buffer = new byte[4096];
            // Reads continue until the paper cut shows up, and each read is bounded to 10 seconds,
            // so a receipt without a cut fails instead of blocking.
            while (!ContainsCut(bytes))
            {
                int n = await read.ReadAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
                bytes.AddRange(buffer.AsSpan(0, n).ToArray());
            }
            Assert.Equal(new byte[] { 0x1B, 0x40 }, bytes.Take(2));   // ESC @ resets the printer
            var text = Encoding.GetEncoding("euc-kr").GetString(bytes.ToArray());
            // The total is printed with a thousands separator: 32000 becomes "32,000원".
            foreach (var expected in new[] { "[고객용]", "W-0503", "고객명 : 홍길동", "주소 : 서울시 강남구 테헤란로 1", "와이셔츠 3", "32,000원", "행복세탁" })
                Assert.Contains(expected, text);

            // A port path that does not exist gives a failed result rather than an exception, with
            // the default baud rate and paper width.
            var missing = await new ReceiptPrintService().PrintOrderAsync(order, "행복세탁", Path.Combine(dir, "none"));
            Assert.False(missing.Success);
        }
        finally
        {
            // Kill runs in finally so socat does not outlive a failing test.
            socat.Kill();
        }
    }

    /// <summary>GS V, the paper cut that ends a receipt.</summary>
    private static bool ContainsCut(List<byte> bytes)
    {
        // The whole list is rescanned on every call, so a cut split across two reads is still
        // found, and i + 1 < Count keeps the pair inside the list.
        for (int i = 0; i + 1 < bytes.Count; i++)
            if (bytes[i] == 0x1D && bytes[i + 1] == 0x56) return true;
        return false;
    }

    [Fact]
    public void TokenStore_AcceptsOnly64LowercaseHex()
    {
        // Only exactly 64 lowercase hex characters pass: 63 characters, uppercase, the non-hex 'g'
        // and null all fail.
        Assert.True(TokenStore.IsWellFormed(new string('a', 32) + new string('9', 32)));
        Assert.False(TokenStore.IsWellFormed(new string('a', 63)));
        Assert.False(TokenStore.IsWellFormed(new string('A', 64)));
        Assert.False(TokenStore.IsWellFormed(new string('g', 64)));
        Assert.False(TokenStore.IsWellFormed(null!));
    }

    [Fact]
    public void NetDiagnostics_ServerSafe_OneLineCutAndWithoutSeparators()
    {
        // Each '<', '>' and ';' becomes its own space, which is why "a<b>;c" gives two spaces
        // before c. The run "\r\n\t" shrinks to one space, the text is cut to the limit and null
        // gives "".
        Assert.Equal("a b  c", NetDiagnostics.ServerSafe("a<b>;c", 50));
        Assert.Equal("line1 line2", NetDiagnostics.ServerSafe("line1\r\n\tline2", 50));
        Assert.Equal("abc", NetDiagnostics.ServerSafe("abcdef", 3));
        Assert.Equal("", NetDiagnostics.ServerSafe(null, 10));
    }

    [Fact]
    public void FloatingIcon_CountsOrdersAndShowsWarning()
    {
        var vm = new FloatingIconViewModel();
        var changed = new List<string?>();
        vm.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

        // PropertyChanged fires only when the count changes: setting 2 twice notifies once, and −3
        // is clamped to 0. Each change raises OrderCount and HasOrders, in that order.
        vm.SetOrderCount(2);
        Assert.True(vm.HasOrders);
        vm.SetOrderCount(2);
        vm.SetOrderCount(-3);
        Assert.Equal(0, vm.OrderCount);
        Assert.False(vm.HasOrders);
        Assert.Equal(new[] { "OrderCount", "HasOrders", "OrderCount", "HasOrders" }, changed);

        vm.IsConnectionWarning = true;
        Assert.Equal("IsConnectionWarning", changed.Last());
    }
}
