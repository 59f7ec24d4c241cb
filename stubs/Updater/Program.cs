// Stand-in for the shipped updater that AutoUpdaterLauncher starts as Updater.exe, and the example
// of the PelneTra.Updater.Models library. Reads the update feed, picks the installer with the
// feed's own rules, checks its SHA-256 and runs it. Exit codes: 0 installed, 10 download failed,
// 11 SHA-256 mismatch, 12 installer failed, 13 bad feed, 14 file permission failure, 20 no newer
// version. A failure's reason is written to the last-error file.
// Usage: Updater <feedUrl> <currentVersion> <lastErrorFile>
using System.Diagnostics;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text.Json;
using PelneTra.Updater.Models;

const int Installed = 0, DownloadFailed = 10, HashMismatch = 11, InstallerFailed = 12, BadFeed = 13, NoPermission = 14, NoNewerVersion = 20;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: Updater <feedUrl> <currentVersion> <lastErrorFile>");
    return BadFeed;
}
var (feedUrl, currentText, lastErrorFile) = (args[0], args[1], args[2]);
try { File.Delete(lastErrorFile); } catch { }

int Fail(int code, string reason)
{
    Console.Error.WriteLine(reason);
    try
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(lastErrorFile))!);
        File.WriteAllText(lastErrorFile, reason);
    }
    catch { }
    return code;
}

// The local file server's certificate is self-signed, so certificate errors are accepted for
// loopback addresses only.
using var http = new HttpClient(new HttpClientHandler
{
    ServerCertificateCustomValidationCallback = (request, cert, chain, errors) =>
        errors == SslPolicyErrors.None || request.RequestUri!.IsLoopback
})
{ Timeout = TimeSpan.FromMinutes(5) };

string feedJson;
try { feedJson = await http.GetStringAsync(feedUrl); }
catch (Exception ex) { return Fail(DownloadFailed, "피드를 받지 못했습니다: " + ex.Message); }

UpdateFeed? feed;
try { feed = JsonSerializer.Deserialize<UpdateFeed>(feedJson); }
catch (JsonException ex) { return Fail(BadFeed, "피드 형식 오류: " + ex.Message); }
if (feed == null || !feed.IsValid()
    || !Version.TryParse(feed.Latest, out var latest)
    || !Version.TryParse(feed.MinSupported, out var minSupported)
    || !Version.TryParse(currentText, out var current))
    return Fail(BadFeed, "피드가 올바르지 않습니다.");

if (latest <= current)
{
    Console.WriteLine($"최신 버전입니다: {currentText}");
    return NoNewerVersion;
}

if (!feed.TrySelectInstaller(canUseLight: current >= minSupported, out var url, out var sha256, out var channel))
    return Fail(BadFeed, "피드에 이 버전이 쓸 설치 파일이 없습니다.");

byte[] installer;
try { installer = await http.GetByteArrayAsync(url); }
catch (Exception ex) { return Fail(DownloadFailed, "설치 파일을 받지 못했습니다: " + ex.Message); }

var actual = Convert.ToHexStringLower(SHA256.HashData(installer));
if (!actual.Equals(sha256, StringComparison.OrdinalIgnoreCase))
    return Fail(HashMismatch, $"SHA-256 불일치: 피드 {sha256}, 받은 파일 {actual}");

var path = Path.Combine(Path.GetTempPath(), "pelnetra_update", Path.GetFileName(new Uri(url).LocalPath));
try
{
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    File.WriteAllBytes(path, installer);
    if (!OperatingSystem.IsWindows())
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
}
catch (Exception ex) { return Fail(NoPermission, "설치 파일을 저장하지 못했습니다: " + ex.Message); }

try
{
    using var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = false })!;
    await process.WaitForExitAsync();
    if (process.ExitCode != 0)
        return Fail(InstallerFailed, $"설치 프로그램이 코드 {process.ExitCode}로 끝났습니다.");
}
catch (Exception ex) { return Fail(InstallerFailed, "설치 프로그램을 실행하지 못했습니다: " + ex.Message); }

Console.WriteLine($"{feed.Latest} 설치 완료 ({channel})");
return Installed;
