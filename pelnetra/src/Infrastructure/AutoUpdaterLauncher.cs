/*
 * Starts the updater (Updater.exe in the app folder) for an install. The updater is given the
 * update feed's URL, this app's version and the file in which it writes the reason of a failure,
 * and reports its outcome by exit code: 0 installed, 10 download failed, 11 SHA-256 mismatch,
 * 12 installer failed to run, 13 bad feed, 14 file or process permission failure, 20 no newer
 * version. The feed lies in the API server's folder, so the server address setting
 * (PELNETRA_API_URL or ApiBaseUrl) points it at another server too.
 */
using System;
using System.Diagnostics;
using System.IO;
using pelnetra.Services;
using pelnetra.ViewModels;

namespace pelnetra.Infrastructure
{
    public static class AutoUpdaterLauncher
    {
        private const string UpdaterFileName = "Updater.exe";

        public static string GetUpdateFeedUrl() => ApiService.ApiUrl + "update_feed.json";

        public static string GetUpdaterLastErrorFilePath() =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "pelnetra", "updater_last_error.txt");

        public static bool TryLaunchUpdaterForInstall(out Process? process)
        {
            process = null;
            var path = Path.Combine(AppContext.BaseDirectory, UpdaterFileName);
            if (!File.Exists(path))
            {
                LogHelper.Log("[Updater] 업데이트 프로그램 없음: " + path);
                return false;
            }

            try
            {
                var start = new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory };
                start.ArgumentList.Add(GetUpdateFeedUrl());
                start.ArgumentList.Add(MainViewModel.GetAppVersion());
                start.ArgumentList.Add(GetUpdaterLastErrorFilePath());
                process = Process.Start(start);
                return process != null;
            }
            catch (Exception ex)
            {
                LogHelper.Log("[Updater] 실행 실패: " + ex.Message);
                return false;
            }
        }
    }
}
