/*
 * Holds a main and sub object id, a message and when it was last sent.
 */
using System;

namespace CEImport
{
    class NotificationTracking
    {
        internal string ObjectMainId { get; set; }
        internal string ObjectSubId { get; set; }
        internal string Message { get; set; }
        internal DateTime LastSend { get; set; }
        public NotificationTracking()
        {

        }
    }
}
