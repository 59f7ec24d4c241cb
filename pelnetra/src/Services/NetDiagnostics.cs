/*
 * Turns network exceptions into diagnostics at two levels: the full exception chain in the local
 * log, and a short one-line summary sent as an "error" heartbeat. ReportFailure marks each
 * exception in its Data dictionary so it is handled once. It skips PosApiException, limits
 * identical log details to one per 10 minutes and server reports to one per 30 minutes across all
 * details, and swallows its own errors. ServerSafe also cleans text for the heartbeat and error
 * report services. LogSessionInfoOnce writes an OS, runtime, bitness, version and server line at
 * most once per process.
 */
using pelnetra.Infrastructure;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace pelnetra.Services
{
    /// <summary>
    /// Reported HTTP failures need real exception detail. A plain TaskCanceledException
    /// can be a local timeout, server timeout, TLS stall, DNS problem, or cancellation.
    /// </summary>
    public static class NetDiagnostics
    {
        /// <summary>
        /// Only the first 8 exceptions of an InnerException chain are described or named.
        /// </summary>
        private const int MaxChainDepth = 8;
        private const int MaxDetailLength = 250;
        private const string LoggedMarker = "galmeren.netdiag.logged";

        private static readonly TimeSpan DetailLogInterval = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan ServerReportInterval = TimeSpan.FromMinutes(30);
        private static readonly object Gate = new object();
        /// <summary>
        /// Keyed by the full server detail string, and holds the time each detail was last logged.
        /// </summary>
        private static readonly Dictionary<string, DateTime> LastDetailLog = new Dictionary<string, DateTime>();
        /// <summary>
        /// One timestamp shared by all sources and details. It starts at MinValue, so the first
        /// report always sends, and afterwards at most one is sent per 30 minutes.
        /// </summary>
        private static DateTime _lastServerReport = DateTime.MinValue;
        private static int _sessionInfoStarted;

        /// <summary>
        /// One line per exception, indented, with one more '&gt;' per level. Example: an
        /// HttpRequestException wrapping a SocketException gives "  &gt;
        /// System.Net.Http.HttpRequestException HResult=0x… msg=…" and then "  &gt;&gt;
        /// System.Net.Sockets.SocketException …". A null ex gives an empty string.
        /// </summary>
        public static string DescribeChain(Exception? ex)
        {
            StringBuilder sb = new StringBuilder();
            Exception? current = ex;
            int depth = 0;

            while (current != null && depth < MaxChainDepth)
            {
                if (depth > 0) sb.Append('\n');
                sb.Append("  ")
                  .Append(new string('>', depth + 1))
                  .Append(' ')
                  .Append(current.GetType().FullName)
                  .Append(" HResult=0x")
                  .Append(current.HResult.ToString("X8"))
                  .Append(" msg=")
                  .Append(Sanitize(current.Message, 300));

                current = current.InnerException;
                depth++;
            }

            return sb.ToString();
        }

        public static void ReportFailure(string source, Exception? ex)
        {
            try
            {
                if (ex == null)
                {
                    return;
                }

                // Log/report each exception object once.
                if (ex.Data.Contains(LoggedMarker))
                {
                    return;
                }

                try
                {
                    // A failure to set the marker is ignored and processing continues, though the
                    // same exception could then be reported again.
                    ex.Data[LoggedMarker] = true;
                }
                catch
                {
                }

                // Such exceptions are kept out of both the log and the server report, but still
                // receive the marker above.
                if (ex is PosApiException)
                {
                    return;
                }

                LogSessionInfoOnce();

                DateTime now = DateTime.UtcNow;
                string detail = BuildServerDetail(source, ex);
                bool logDetail;

                lock (Gate)
                {
                    // A detail is logged when it has never been seen or was last logged at least
                    // 10 minutes ago. Example: the same detail at t=0, t=4 and t=11 minutes is
                    // logged at 0 and 11 only.
                    logDetail = !LastDetailLog.TryGetValue(detail, out DateTime lastDetail)
                        || now - lastDetail >= DetailLogInterval;
                    if (logDetail)
                    {
                        // Clearing everything keeps the map at no more than 51 entries. After a
                        // clear, every detail is logged again the next time it appears.
                        if (LastDetailLog.Count > 50) LastDetailLog.Clear();
                        LastDetailLog[detail] = now;
                    }
                }

                if (logDetail)
                {
                    // Logged outside the lock so file I/O does not hold Gate.
                    LogHelper.Log("[NetDiag] source=" + source + "\n" + DescribeChain(ex));
                }

                bool shouldSend;
                lock (Gate)
                {
                    // This throttle is separate from the log throttle, so a detail suppressed from
                    // the log can still be sent, and the other way round.
                    shouldSend = now - _lastServerReport >= ServerReportInterval;
                    if (shouldSend) _lastServerReport = now;
                }

                if (shouldSend)
                {
                    ClientHeartbeatService.ReportEvent("error", detail);
                }
            }
            catch
            {
                // Diagnostics must never affect the path being diagnosed.
            }
        }

        /// <summary>
        /// Example: source "login" with an HttpRequestException wrapping a SocketException gives
        /// "login; HttpRequestException/SocketException: " plus the innermost message, then "; "
        /// and the OS label, cut to 250 characters. Only the deepest message is included.
        /// </summary>
        public static string BuildServerDetail(string source, Exception? ex)
        {
            StringBuilder types = new StringBuilder();
            Exception? current = ex;
            Exception? deepest = ex;
            int depth = 0;

            while (current != null && depth < MaxChainDepth)
            {
                if (depth > 0) types.Append('/');
                types.Append(current.GetType().Name);
                deepest = current;
                current = current.InnerException;
                depth++;
            }

            string detail = ServerSafe(source, 20) + "; "
                + types + ": "
                + ServerSafe(deepest?.Message, 80) + "; "
                + OsShort();

            return detail.Length <= MaxDetailLength
                ? detail
                : detail.Substring(0, MaxDetailLength);
        }

        /// <summary>
        /// Collapses control characters, cuts to maxLength, then replaces markup and separator
        /// characters with spaces and trims. The replacement keeps the length, so the result never
        /// exceeds maxLength and never contains the ';' that BuildServerDetail uses between fields.
        /// Example: "a&lt;b&gt;;c" becomes "a b  c".
        /// </summary>
        public static string ServerSafe(string? text, int maxLength)
        {
            string sanitized = Sanitize(text, maxLength);
            StringBuilder sb = new StringBuilder(sanitized.Length);
            foreach (char c in sanitized)
            {
                sb.Append(c == '<' || c == '>' || c == '\'' || c == '"' ||
                          c == '`' || c == ';' || c == '|' || c == '=' ||
                          c == '&' || c == '%' || c == '\\' ? ' ' : c);
            }

            return sb.ToString().Trim();
        }

        private static string Sanitize(string? text, int maxLength)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Runs of CR, LF, tab or other control characters become one space, so a multi-line
            // message stays on one line.
            string oneLine = Regex.Replace(text, @"[\r\n\t\x00-\x1F]+", " ").Trim();
            return oneLine.Length <= maxLength ? oneLine : oneLine.Substring(0, maxLength);
        }

        private static string OsShort()
        {
            try
            {
                Version version = Environment.OSVersion.Version;
                // Windows 10 and 11 both report major version 10, so build 22000 or higher is
                // labeled Win11. Other majors print as "Win" plus major and minor, such as
                // "Win6.1".
                string family = version.Major == 10
                    ? (version.Build >= 22000 ? "Win11" : "Win10")
                    : "Win" + version.Major + "." + version.Minor;
                return family + " " + version.Build;
            }
            catch
            {
                return "Win unknown";
            }
        }

        public static void LogSessionInfoOnce()
        {
            // Only the first call across all threads gets past this check, and the flag is never
            // reset.
            if (Interlocked.Exchange(ref _sessionInfoStarted, 1) != 0)
            {
                return;
            }

            try
            {
                LogHelper.Log("[NetDiag] session: " + OsShort()
                    + ", .NET " + Environment.Version
                    + ", " + (Environment.Is64BitProcess ? "x64" : "x86")
                    + ", app " + DeviceInfo.GetAppVersion()
                    + ", server " + ApiService.BaseHost);
            }
            catch
            {
            }
        }
    }
}
