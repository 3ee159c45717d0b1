using System;
using System.Net;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace CEImport.BaseConnectors
{
    /// <summary>
    /// Pure transient-failure classification and retry-delay calculation for the mail
    /// connectors.
    /// </summary>
    internal static class MailRetryPolicy
    {
        /// <summary>
        /// True when a Graph HTTP response status indicates a transient, retryable failure:
        /// 429 (Too Many Requests / throttling), 503 (Service Unavailable) or 504 (Gateway Timeout).
        /// </summary>
        internal static bool IsGraphTransientStatusCode(HttpStatusCode statusCode)
        {
            return statusCode is HttpStatusCode.TooManyRequests
                or HttpStatusCode.ServiceUnavailable
                or HttpStatusCode.GatewayTimeout;
        }

        /// <summary>
        /// Resolves the delay to wait before retrying, preferring the server's Retry-After header
        /// (as a delta or an absolute date) and falling back to the supplied delay (default 2s).
        /// A delay taken from the Retry-After header is never negative.
        /// </summary>
        internal static TimeSpan GetRetryDelay(HttpResponseHeaders headers, TimeSpan? fallback = null)
        {
            var retryAfter = headers.RetryAfter;
            // A relative delta wins over an absolute date when both are present.
            if (retryAfter?.Delta is { } delta)
            {
                return NormalizeDelay(delta);
            }

            if (retryAfter?.Date is { } date)
            {
                // A Retry-After date in the past would give a negative span, which is clamped to
                // zero.
                return NormalizeDelay(date - DateTimeOffset.UtcNow);
            }

            // The fallback is returned as given and is not clamped.
            return fallback ?? TimeSpan.FromSeconds(2);
        }

        internal static TimeSpan NormalizeDelay(TimeSpan delay)
        {
            return delay < TimeSpan.Zero ? TimeSpan.Zero : delay;
        }

        /// <summary>
        /// Blocking delay. Normalizes a past/negative delay to zero first so it returns
        /// immediately instead of throwing.
        /// </summary>
        internal static void Delay(TimeSpan delay, CancellationToken ct)
        {
            // Blocks the calling thread. A cancelled token ends the wait early by throwing a
            // cancellation exception.
            Task.Delay(NormalizeDelay(delay), ct).GetAwaiter().GetResult();
        }
    }
}
