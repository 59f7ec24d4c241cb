/*
 * Sends lifecycle and event heartbeats through ApiService.HeartbeatAsync and writes each outcome
 * to the log. An instance guards its start and stop messages with interlocked flags, so each goes
 * out at most once. Stop does nothing unless SendStartAsync has already claimed the start flag.
 * ReportEvent is static and fire-and-forget: it trims the detail with NetDiagnostics.ServerSafe,
 * sends on the thread pool and hands the result to LogEventResult, which collapses repeated
 * identical "beat" outcomes into one log line.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using pelnetra.Infrastructure;

namespace pelnetra.Services
{
    public sealed class ClientHeartbeatService
    {
        /// <summary>
        /// Last logged "beat" outcome, shared by every instance. It starts empty, and no outcome
        /// string is empty, so the first beat result is always logged.
        /// </summary>
        private static string _lastBeatResult = "";

        private int _startSent;
        private int _stopSent;

        public async Task SendStartAsync()
        {
            // Exchange returns the previous value, so only the first caller sees 0 and sends.
            // Every later call returns at once, even when that first send failed or threw.
            if (Interlocked.Exchange(ref _startSent, 1) != 0)
            {
                return;
            }

            try
            {
                LogHelper.Log("[Heartbeat] sending start");
                bool ok = await ApiService.HeartbeatAsync("start", "");
                LogHelper.Log(ok ? "[Heartbeat] start success" : "[Heartbeat] start failed");
            }
            catch (Exception ex)
            {
                LogHelper.Log("[Heartbeat] failed: " + ex.Message);
            }
        }

        public void Stop()
        {
            if (Volatile.Read(ref _startSent) == 0)
            {
                return;
            }

            // Same one-shot claim as for start, so a second Stop from another shutdown path sends
            // nothing.
            if (Interlocked.Exchange(ref _stopSent, 1) != 0)
            {
                return;
            }

            LogHelper.Log("[Heartbeat] sending stop");
            ApiService.SendStopBlocking(2000);
        }

        /// <summary>이벤트 heartbeat를 비동기로 보내고 결과만 로그.</summary>
        public static void ReportEvent(string eventName, string detail)
        {
            // The task is discarded, so callers never wait and exceptions never reach them; the
            // outcome only appears in the log.
            _ = Task.Run(async () =>
            {
                try
                {
                    string safeDetail = NetDiagnostics.ServerSafe(detail, 250);
                    bool ok = await ApiService.HeartbeatAsync(eventName, safeDetail);
                    LogEventResult(eventName, ok ? "sent" : "failed");
                }
                catch (Exception ex)
                {
                    LogEventResult(eventName, "failed: " + ex.GetType().Name);
                }
            });
        }

        private static void LogEventResult(string eventName, string result)
        {
            // beat는 반복해서 온다. 결과가 같으면 한 줄만 남겨 로그 크기를 억제한다.
            if (eventName == "beat")
            {
                if (result == _lastBeatResult)
                {
                    return;
                }

                _lastBeatResult = result;
            }

            LogHelper.Log("[Heartbeat] event=" + eventName + " " + result);
        }
    }
}
