/*
 * Tests mail helper rules that need no host or database: the retry delay read from a Retry-After
 * header, the fallback for a missing message date, address patterns on addresses with an unclosed
 * angle bracket, and the level-1 parent folder of a drive root. Nothing here touches static
 * settings, so the class is not in the Global collection.
 */
using System.Net;
using System.Net.Http.Headers;
using CECommon.Structures;
using CEImport.BaseConnectors;
using CEImport.Settings;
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
            // 429 Too Many Requests counts as transient, while 404 later does not.
            Assert.True(MailRetryPolicy.IsGraphTransientStatusCode(response.StatusCode));
            // A delta Retry-After is used exactly as given.
            Assert.Equal(TimeSpan.FromSeconds(7), MailRetryPolicy.GetRetryDelay(response.Headers));

            response.Headers.RetryAfter = new RetryConditionHeaderValue(DateTimeOffset.UtcNow.AddMinutes(-5));
            // A Retry-After date five minutes in the past yields zero rather than a negative
            // delay.
            Assert.Equal(TimeSpan.Zero, MailRetryPolicy.GetRetryDelay(response.Headers));

            response.Headers.RetryAfter = null;
            // Without a Retry-After header the delay falls back to 2 seconds.
            Assert.Equal(TimeSpan.FromSeconds(2), MailRetryPolicy.GetRetryDelay(response.Headers));
            Assert.False(MailRetryPolicy.IsGraphTransientStatusCode(HttpStatusCode.NotFound));
        }

        [Fact]
        public void MessageDateFallsBackToCreationTimeOnlyWhenMissing()
        {
            var sent = new DateTime(2026, 3, 1, 10, 0, 0);
            var created = new DateTime(2026, 3, 2);
            // A real sent date wins over the creation time.
            Assert.Equal(sent, MailMessageDateResolver.Resolve(sent, created));
            // DateTime.MinValue counts as missing, so the creation time is used instead.
            Assert.Equal(created, MailMessageDateResolver.Resolve(DateTime.MinValue, created));
            // With no creation time either, MinValue is returned unchanged.
            Assert.Equal(DateTime.MinValue, MailMessageDateResolver.Resolve(DateTime.MinValue, null));
        }

        [Theory]
        [InlineData(RulePatternTypes.From)]
        [InlineData(RulePatternTypes.To)]
        public void AddressWithAnUnclosedAngleBracketMatchesTheTextAfterIt(RulePatternTypes field)
        {
            // Both addresses lack the closing '>', and the theory runs the same check once on From
            // and once on To.
            var info = new ImportInfo(ImportObjectTypes.Mail_Incomming) { From = "Bob <bob@test.local", To = "Ann <bob@test.local" };
            var rule = new RuleSettings(CECommon.Applications.Mail);
            var pattern = (RulePattern)rule.Pattern.Patterns[0];
            pattern.PatternType = field;
            pattern.MatchObject = "bob@test.local";

            // The rule's first pattern is set to the field under test and compared with the bare
            // address, which should match the text after '<'.
            Assert.True(rule.MatchToRule(info, null, default, null));
            // A different address must not match the same malformed field.
            Assert.False(new MailPatternTypeSimple().IsMatch(info, true, field.ToString(), MatchObjectTypes.Text, MatchComparators.Equal, "other@test.local", null, null, default, Guid.Empty, null));
        }

        [Fact]
        public void ParentFolderLevel1OfAFolderAtTheDriveRootIsEmpty()
        {
            // FolderNameFull is the root of the temp path's drive, such as C:\ on Windows or /
            // elsewhere, so the folder has no parent.
            var info = new ImportInfo(ImportObjectTypes.Folder) { FolderNameFull = Path.GetPathRoot(Path.GetTempPath()) };
            // Level-1 parent folder of a root folder compares equal to the empty string.
            Assert.True(new RulePatternTypeSimple().IsMatch(info, true, "ParentFolderLvl1", MatchObjectTypes.Text, MatchComparators.Equal, "", null, null, default, Guid.Empty, null));
        }
    }
}
