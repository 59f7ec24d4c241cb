/*
 * Tests the update path at three levels. UpdateService's daily check reads the manifest from the
 * stub server and stays quiet for the rest of a day once the user has been prompted. UpdateFeed's
 * rules decide which installer a version may use and which feeds count as valid. The real
 * Updater.exe is then run to check its exit codes: once through AutoUpdaterLauncher against the
 * default feed, and then directly against a second StubServer with a bad checksum, a manifest in
 * place of a feed, and a missing file.
 */
using System.Diagnostics;
using pelnetra.Infrastructure;
using pelnetra.Services;
using PelneTra.Updater.Models;
using PosApiServer;
using Xunit;

namespace pelnetra.Tests;

/// <summary>The daily update manifest, the update feed's rules and the updater's exit codes.</summary>
public class UpdateTests
{
    [Fact]
    public async Task UpdateService_OffersTheUpdateOnceADay()
    {
        // The stub's manifest is used as the check URL, and LastPromptDate is cleared so that
        // today still counts as unprompted.
        var config = LocalSettingsService.LoadAppConfig();
        config.Update.UpdateCheckUrl = Setup.Server.ApiUrl + "update.json";
        config.Update.LastPromptDate = "";
        LocalSettingsService.SaveAppConfig(config);

        var service = new UpdateService();
        var info = await service.TryGetUpdateAsync();
        Assert.NotNull(info);
        Assert.Equal("1.1.0", info.Version);
        Assert.Equal(Setup.Server.FileBaseUrl + "setup.sh", info.SetupUrl);

        // Once today is marked as prompted, the same day's second check returns null even though
        // the update still exists.
        service.MarkUpdatePrompted();
        Assert.Null(await service.TryGetUpdateAsync());
    }

    /// <summary>
    /// Well-formed at 64 lowercase hex characters, but it matches none of the served files.
    /// </summary>
    private const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    [Fact]
    public void UpdateFeed_PicksLightOnlyWhenAllowed_AndNeedsHttpsWithSha256()
    {
        var feed = new UpdateFeed
        {
            Latest = "1.1.0", MinSupported = "1.0.0",
            LightUrl = "https://host/light.exe", LightSha256 = Sha,
            FullUrl = "https://host/full.exe", FullSha256 = Sha.ToUpperInvariant(),
            Url = "https://host/legacy.exe", Sha256 = Sha
        };
        // With light allowed, the light installer wins; without it, full is chosen. Full's
        // uppercase checksum still counts as valid.
        Assert.True(feed.TrySelectInstaller(true, out var url, out _, out var channel));
        Assert.Equal(("https://host/light.exe", "light"), (url, channel));
        Assert.True(feed.TrySelectInstaller(false, out url, out _, out channel));
        Assert.Equal(("https://host/full.exe", "full"), (url, channel));

        // Full has an http URL and is passed over, so the selection falls back to the legacy Url
        // and Sha256.
        var legacyOnly = new UpdateFeed { Latest = "1.1.0", MinSupported = "1.0.0", Url = "https://host/legacy.exe", Sha256 = Sha, FullUrl = "http://host/full.exe", FullSha256 = Sha };
        Assert.True(legacyOnly.TrySelectInstaller(false, out _, out _, out channel));
        Assert.Equal("legacy", channel);

        // A feed with only a light installer is valid, but a version below MinSupported has
        // nothing to install, and url comes back as "".
        var lightOnly = new UpdateFeed { Latest = "1.1.0", MinSupported = "1.0.0", LightUrl = "https://host/light.exe", LightSha256 = Sha };
        Assert.True(lightOnly.IsValid());
        Assert.False(lightOnly.TrySelectInstaller(false, out url, out _, out _));
        Assert.Equal("", url);

        // Each of these is rejected: an http-only installer, a 65-character checksum, and a blank
        // Latest.
        Assert.False(new UpdateFeed { Latest = "1.1.0", MinSupported = "1.0.0", FullUrl = "http://host/full.exe", FullSha256 = Sha }.IsValid());
        Assert.False(new UpdateFeed { Latest = "1.1.0", MinSupported = "1.0.0", FullUrl = "https://host/full.exe", FullSha256 = Sha + "0" }.IsValid());
        Assert.False(new UpdateFeed { Latest = " ", MinSupported = "1.0.0", FullUrl = "https://host/full.exe", FullSha256 = Sha }.IsValid());
    }

    [Fact]
    public async Task Updater_InstallsAGoodInstaller_AndRefusesAWrongSha256()
    {
        // Updater deletes the last-error file at start and writes it only on failure, so exit 0
        // with no file means a clean install.
        Assert.True(AutoUpdaterLauncher.TryLaunchUpdaterForInstall(out var process));
        using (process)
        {
            await process!.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
            Assert.Equal(0, process.ExitCode);
        }
        Assert.False(File.Exists(AutoUpdaterLauncher.GetUpdaterLastErrorFilePath()));

        // A second server whose feed names a wrong checksum.
        var folder = Directory.CreateTempSubdirectory().FullName;
        foreach (var name in new[] { "data.json", "update.json", "setup.sh" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(folder, name));
        // In the $$ raw string, {{Sha}} is interpolated while single braces stay literal text in
        // the feed.
        File.WriteAllText(Path.Combine(folder, "update_feed.json"),
            $$"""{ "latest": "1.1.0", "min_supported": "1.0.0", "full_url": "{https}setup.sh", "full_sha256": "{{Sha}}" }""");
        using var server = new StubServer(Setup.FreePort(), Path.Combine(folder, "data.json"));
        server.Start();

        var lastError = Path.Combine(folder, "last_error.txt");
        // 1.0.0 is older than 1.1.0, so the installer is downloaded and its hash compared: 11,
        // with the feed's checksum in the error file. 1.1.0 gives 20, and the error file from the
        // run before is deleted at startup. update.json is not in feed form, which gives 13. A
        // missing file fails the feed download, which gives 10.
        Assert.Equal(11, await RunUpdater(server.ApiUrl + "update_feed.json", "1.0.0", lastError));
        Assert.Contains(Sha, File.ReadAllText(lastError));
        Assert.Equal(20, await RunUpdater(server.ApiUrl + "update_feed.json", "1.1.0", lastError));
        Assert.False(File.Exists(lastError));
        Assert.Equal(13, await RunUpdater(server.ApiUrl + "update.json", "1.0.0", lastError));
        Assert.Equal(10, await RunUpdater(server.ApiUrl + "missing.json", "1.0.0", lastError));
    }

    private static async Task<int> RunUpdater(string feedUrl, string version, string lastError)
    {
        // The argument list is passed item by item, so each value reaches Updater as one argument.
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Updater.exe"), new[] { feedUrl, version, lastError })
        { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start)!;
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        return process.ExitCode;
    }
}
