/*
 * Turns an error into one "error" heartbeat. The source, which becomes "app-domain" when blank,
 * and the message are each cleaned and capped by NetDiagnostics.ServerSafe, then joined as
 * "source: message". Failures inside are caught and only logged, so the caller's error path is not
 * disturbed.
 */
using System;
using System.Threading.Tasks;
using pelnetra.Infrastructure;

namespace pelnetra.Services
{
    /// <summary>
    /// 오류를 client heartbeat의 type="error" 이벤트로 보고한다.
    /// </summary>
    public sealed class ErrorReportService
    {
        public async Task ReportAsync(string source, string errorMessage, string errorDetail, string shopId = null)
        {
            try
            {
                LogHelper.Log("[ErrorReport] source=" + source + ", message=" + errorMessage);

                string safeSource = NetDiagnostics.ServerSafe(string.IsNullOrWhiteSpace(source) ? "app-domain" : source, 30);
                string safeMessage = NetDiagnostics.ServerSafe(errorMessage, 160);
                string detail = safeSource + ": " + safeMessage;
                if (detail.Length > 250)
                {
                    detail = detail.Substring(0, 250);
                }

                // A false result is logged as not sent, while exceptions go to the catch below.
                bool ok = await ApiService.HeartbeatAsync("error", detail);
                LogHelper.Log(ok ? "[ErrorReport] send success" : "[ErrorReport] not sent (로그인 전이거나 서버에 닿지 않음)");
            }
            catch (Exception ex)
            {
                LogHelper.Log("[ErrorReport] send failed: " + ex.Message);
            }
        }
    }
}
