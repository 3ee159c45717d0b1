using System.Net;
using System.Net.Http.Headers;
using CEImport.BaseConnectors;
using Xunit;

namespace CEImport.Tests
{
    public class MailRulesTests
    {
        [Fact]
        public void RetryAfterDeltaWinsAndPastDateIsClampedToZero()
        {
            var response = new HttpResponseMessage(HttpStatusCode.TooManyRequests);
            response.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(7));
            Assert.True(MailRetryPolicy.IsGraphTransientStatusCode(response.StatusCode));
            Assert.Equal(TimeSpan.FromSeconds(7), MailRetryPolicy.GetRetryDelay(response.Headers));

            response.Headers.RetryAfter = new RetryConditionHeaderValue(DateTimeOffset.UtcNow.AddMinutes(-5));
            Assert.Equal(TimeSpan.Zero, MailRetryPolicy.GetRetryDelay(response.Headers));

            response.Headers.RetryAfter = null;
            Assert.Equal(TimeSpan.FromSeconds(2), MailRetryPolicy.GetRetryDelay(response.Headers));
            Assert.False(MailRetryPolicy.IsGraphTransientStatusCode(HttpStatusCode.NotFound));
        }

        [Fact]
        public void MessageDateFallsBackToCreationTimeOnlyWhenMissing()
        {
            var sent = new DateTime(2026, 3, 1, 10, 0, 0);
            var created = new DateTime(2026, 3, 2);
            Assert.Equal(sent, MailMessageDateResolver.Resolve(sent, created));
            Assert.Equal(created, MailMessageDateResolver.Resolve(DateTime.MinValue, created));
            Assert.Equal(DateTime.MinValue, MailMessageDateResolver.Resolve(DateTime.MinValue, null));
        }
    }
}
