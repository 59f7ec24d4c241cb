/*
 * Supplies identity values for server reports: a device id kept in a text file under the user's
 * roaming application data folder, the machine name, and a version string with build metadata
 * removed. The device id is read and, if missing or malformed, regenerated under a lock. File and
 * reflection errors do not escape these members; they fall back to a fresh id, an empty read,
 * "unknown" or "0.0.0".
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace pelnetra.Services
{
    /// <summary>
    /// machine_name / client_version 값. device_id는 로컬 파일에 영속.
    /// </summary>
    public static class DeviceInfo
    {
        private static readonly object DeviceIdLock = new object();

        private static string BaseFolderPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "pelnetra");

        private static string DeviceIdPath => Path.Combine(BaseFolderPath, "heartbeat_device_id.txt");

        /// <summary>device_id 형식: [A-Za-z0-9_-]{8,128}</summary>
        public static string GetOrCreateDeviceId()
        {
            // The read, the check and the write happen under one lock, so two first calls in this
            // process cannot each create and return a different id.
            lock (DeviceIdLock)
            {
                string existing = ReadText(DeviceIdPath);
                // An id of 8 to 128 letters, digits, underscores or hyphens is kept. An empty
                // read, from a missing or unreadable file, fails the check and leads to a new id.
                if (Regex.IsMatch(existing, @"^[A-Za-z0-9_\-]{8,128}$"))
                {
                    return existing;
                }

                // Format "N" gives 32 hex digits without hyphens, which matches the pattern above
                // on the next read. If the write fails, the next call creates yet another id.
                string created = Guid.NewGuid().ToString("N");
                try
                {
                    Directory.CreateDirectory(BaseFolderPath);
                    File.WriteAllText(DeviceIdPath, created);
                }
                catch
                {
                    // 저장 실패해도 이번 세션 값은 반환
                }

                return created;
            }
        }

        public static string MachineName
        {
            get
            {
                try { return Environment.MachineName ?? "unknown"; }
                catch { return "unknown"; }
            }
        }

        /// <summary>client_version 형식(빌드 메타 제거).</summary>
        public static string GetAppVersion()
        {
            try
            {
                Assembly asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                AssemblyInformationalVersionAttribute? info =
                    asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();

                if (info != null && !string.IsNullOrWhiteSpace(info.InformationalVersion))
                {
                    string v = info.InformationalVersion;
                    // Cuts at whichever of '+' or '-' comes first. Example: "1.4.2-beta+abc" has
                    // '-' at 5 and '+' at 10, so the result is "1.4.2". With neither character,
                    // both sides are int.MaxValue and v is returned whole.
                    int cut = Math.Min(v.IndexOf('+') >= 0 ? v.IndexOf('+') : int.MaxValue,
                                       v.IndexOf('-') >= 0 ? v.IndexOf('-') : int.MaxValue);
                    return cut < int.MaxValue ? v.Substring(0, cut) : v;
                }

                // Used only when no informational version is present.
                Version? asmVer = asm.GetName().Version;
                return asmVer != null ? asmVer.ToString() : "0.0.0";
            }
            catch
            {
                return "0.0.0";
            }
        }

        private static string ReadText(string path)
        {
            try
            {
                // Trim means the returned id carries no surrounding whitespace from the file.
                return File.Exists(path) ? (File.ReadAllText(path) ?? "").Trim() : "";
            }
            catch
            {
                return "";
            }
        }
    }
}
