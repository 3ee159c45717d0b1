// Stand-in for the paid Aspose.Email library: mail queries, evaluated on the stored messages.
using Aspose.Email.Mapi;

namespace Aspose.Email.Tools.Search
{
    /// <summary>The conditions a builder gathered; all must hold for a message to match.</summary>
    public class MailQuery
    {
        internal DateTime? Since, Before;
        internal string MessageId;
        internal bool UnreadOnly;

        /// <summary>date is in UTC (MinValue when unknown); a bound without kind counts as local time.</summary>
        internal bool Matches(DateTime date, string messageId, bool isRead)
        {
            return (Since == null || date >= ToUtc(Since.Value))
                && (Before == null || date < ToUtc(Before.Value))
                && (MessageId == null || string.Equals(MessageId.Trim().Trim('<', '>'), messageId?.Trim().Trim('<', '>'), StringComparison.Ordinal))
                && !(UnreadOnly && isRead);
        }

        private static DateTime ToUtc(DateTime d) => d.Kind == DateTimeKind.Utc ? d : d.ToUniversalTime();
    }

    public class DateComparisonField
    {
        private readonly MailQuery query;

        internal DateComparisonField(MailQuery query) => this.query = query;

        /// <summary>On or after the date.</summary>
        public void Since(DateTime date) => query.Since = date;

        /// <summary>Strictly before the date.</summary>
        public void Before(DateTime date) => query.Before = date;
    }

    public class StringComparisonField
    {
        private readonly MailQuery query;

        internal StringComparisonField(MailQuery query) => this.query = query;

        public void Equals(string value) => query.MessageId = value ?? "";
    }

    public class PersonalStorageQueryBuilder
    {
        private readonly MailQuery query = new MailQuery();

        public PersonalStorageQueryBuilder() => SentDate = new DateComparisonField(query);

        public DateComparisonField SentDate { get; }

        public void HasNoFlags(MapiMessageFlags flags) => query.UnreadOnly |= flags.HasFlag(MapiMessageFlags.MSGFLAG_READ);

        public MailQuery GetQuery() => query;
    }
}
