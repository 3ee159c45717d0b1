using System;
using System.Management;
using System.ServiceProcess;



namespace CEImport
{
    public class EventLogInfo
    {
        public string Message { get; set; }
        public string Type { get; set; }

        public DateTime Date { get; set; }

        /// <summary>
        /// Year-first, 24-hour format, so these strings sort in the same order as the dates they
        /// show.
        /// </summary>
        public string DateString { get { return Date.ToString("yyyy/MM/dd HH:mm:ss"); } }

        /// <summary>
        /// ONLY to be used if the "Application" source is being queried, since that log holds all the others
        /// </summary>
        public string Source { get; set; }
    }
}
