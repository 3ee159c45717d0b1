/*
 * Records consumed counts for one period, keyed by a Date string that the license writes as
 * yyyyMM. Each Stats counter tracks the same usage as its yearly counter, but the yearly counters
 * can be zeroed at a year change while the Stats values are left alone.
 */
namespace CEImport.Settings
{
    public sealed class Usage
    {
        public Usage()
        {

        }
        /// <summary>
        /// Takes yearly before one-time, the reverse of the property order, and seeds each yearly
        /// Stats counter with the same value as its yearly counter.
        /// </summary>
        public Usage(string sDate, int docCountYearly, int docCountOneTime, int processCountYearly, int processCountOnetime)
        {
            Date = sDate;
            DocCountOneTime = docCountOneTime;
            DocCountYearly = docCountYearly;
            DocCountYearlyStats = docCountYearly;
            ProcessCountOneTime = processCountOnetime;
            ProcessCountYearly = processCountYearly;
            ProcessCountYearlyStats = processCountYearly;
        }
        public string Date { get; set; }
        public int DocCountOneTime { get; set; }
        public int DocCountYearly { get; set; }
        public int DocCountYearlyStats { get; set; }
        public int ProcessCountOneTime { get; set; }
        public int ProcessCountYearly { get; set; }
        public int ProcessCountYearlyStats { get; set; }
    }
}
