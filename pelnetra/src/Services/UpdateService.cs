/*
 * Checks at most once a day whether a newer release is published. TryGetUpdateAsync reads the
 * saved config and skips when no check URL is set or the prompt date is today. Otherwise it
 * downloads and parses the JSON manifest and returns it only if its version is numerically higher
 * than this assembly's; every failure yields null. The caller records the prompt with
 * MarkUpdatePrompted, which writes today's date into the same config so later checks that day
 * return early.
 */
using pelnetra.Models;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace pelnetra.Services
{
    public class UpdateService
    {
        private readonly HttpClient _httpClient;

        public UpdateService()
        {
            // A 3-second timeout keeps a slow or unreachable server from holding the check; a
            // timeout lands in the catch and returns null.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        }

        /// <summary>
        /// 설정된 update.json 을 조회해서 최신 버전 정보가 있으면 반환한다.
        /// 실패/네트워크 오류 시 null.
        /// </summary>
        public async Task<UpdateInfo> TryGetUpdateAsync(CancellationToken ct = default)
        {
            try
            {
                var config = LocalSettingsService.LoadAppConfig();
                // No URL configured means the check is off. An empty or unparseable LastPromptDate
                // does not block the check that follows.
                if (string.IsNullOrWhiteSpace(config.Update.UpdateCheckUrl))
                    return null;

                // 오늘 이미 안내했으면 건너뜀
                if (!string.IsNullOrEmpty(config.Update.LastPromptDate) &&
                    DateTime.TryParse(config.Update.LastPromptDate, out DateTime lastDate) &&
                    lastDate.Date == DateTime.Today)
                    return null;

                var json = await _httpClient.GetStringAsync(config.Update.UpdateCheckUrl, ct);
                var info = JsonConvert.DeserializeObject<UpdateInfo>(json);
                // A manifest without Version or SetupUrl is ignored.
                if (info == null || string.IsNullOrWhiteSpace(info.Version) || string.IsNullOrWhiteSpace(info.SetupUrl))
                    return null;

                var localVersion = GetCurrentVersion();
                if (IsNewer(info.Version, localVersion))
                    return info;

                return null;
            }
            catch
            {
                // 전산 프로그램 특성상 체크 실패 시 조용히 무시
                return null;
            }
        }

        /// <summary>
        /// 오늘 안내 완료로 기록
        /// </summary>
        public void MarkUpdatePrompted()
        {
            try
            {
                var config = LocalSettingsService.LoadAppConfig();
                // Stored as yyyy-MM-dd; only the date part matters to the same-day check.
                config.Update.LastPromptDate = DateTime.Today.ToString("yyyy-MM-dd");
                LocalSettingsService.SaveAppConfig(config);
            }
            catch { }
        }

        private string GetCurrentVersion()
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();

                // InformationalVersion 우선 (csproj 의 <Version> 이 이쪽에 들어감)
                var infoAttr = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                // The suffix after '+' or '-' is stripped so the value parses as a Version.
                if (infoAttr != null && !string.IsNullOrWhiteSpace(infoAttr.InformationalVersion))
                    return StripVersionSuffix(infoAttr.InformationalVersion);

                // 그래도 없으면 AssemblyVersion 사용 (예: 1.0.0.0)
                var v = asm.GetName().Version;
                if (v != null) return v.ToString();
                // With no version at all the local version compares as 0.0.0, so any valid remote
                // version counts as newer.
                return "0.0.0";
            }
            catch
            {
                return "0.0.0";
            }
        }

        /// <summary>
        /// 버전 뒤에 붙는 커밋 해시 + 프리릴리스 태그 제거
        /// 예: "1.0.0+d5fd2399e936c8d5056209916aeb9e17015abc04-dev" -> "1.0.0"
        /// </summary>
        private string StripVersionSuffix(string version)
        {
            if (string.IsNullOrWhiteSpace(version)) return version;

            int plusIndex = version.IndexOf('+');
            int dashIndex = version.IndexOf('-');

            if (plusIndex >= 0 && dashIndex >= 0)
            {
                // Cuts at whichever marker comes first: 1.2.3-beta+abc has '-' at 5 and '+' at 10,
                // giving 1.2.3.
                int cut = Math.Min(plusIndex, dashIndex);
                return version.Substring(0, cut);
            }
            if (plusIndex >= 0)
                return version.Substring(0, plusIndex);
            if (dashIndex >= 0)
                return version.Substring(0, dashIndex);

            return version;
        }

        public bool IsNewer(string remoteVersion, string localVersion)
        {
            try
            {
                // 원격 버전도 "1.0.1+abc" 같은 포맷이 올 수 있으니 숫자 부분만 남김
                remoteVersion = StripVersionSuffix(remoteVersion);
                localVersion = StripVersionSuffix(localVersion);

                // Version needs two to four numeric parts; "1", "v1.2" or an empty string throws
                // and yields false.
                var remote = new Version(remoteVersion);
                var local = new Version(localVersion);
                // Comparison is numeric per part, so 1.0.10 beats 1.0.9. An omitted part counts as
                // lower, so 1.0.0 beats 1.0.
                return remote > local;
            }
            catch
            {
                return false;
            }
        }
    }
}
