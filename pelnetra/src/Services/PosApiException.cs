/*
 * Exception whose code and statuses together decide whether a failed call counts as an
 * authentication error.
 */
using System;

namespace pelnetra.Services
{
    public sealed class PosApiException : Exception
    {
        public string Code { get; }
        public int HttpStatus { get; }
        public int? ServerStatus { get; }

        public PosApiException(string code, string message, int httpStatus, int? serverStatus = null)
            : base(message)
        {
            Code = code;
            HttpStatus = httpStatus;
            ServerStatus = serverStatus;
        }

        /// <summary>
        /// Either test suffices: status 401 with any code, or the exact, case-sensitive code
        /// "unauthorized" with any status, such as 200.
        /// </summary>
        public bool IsAuthError => HttpStatus == 401 || Code == "unauthorized";
    }
}
