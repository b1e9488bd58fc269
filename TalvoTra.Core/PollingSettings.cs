/*
 * Holds polling options set through the constructor: whether polling runs, whether data storing is
 * used, a timeout and an interval. The constructor takes useDataStoring before timeOut, and no
 * values are range-checked.
 */
#pragma warning disable 1591

namespace TalvoTra.Core
{
    public class PollingSettings
    {
        public PollingSettings(bool runPolling, bool useDataStoring, int timeOut, int pollingIntreval)
        {
            this.RunPolling = runPolling;
            this.TimeOut = timeOut;
            this.PollingInterval = pollingIntreval;
            this.UseDataStoring = useDataStoring;
        }
        
        public bool RunPolling
        {
            get;
            set;
        }

        public bool UseDataStoring
        {
            get;
            set;
        }

        public int TimeOut
        {
            get;
            set;
        }

        public int PollingInterval
        {
            get;
            set;
        }
    }
}
#pragma warning restore 1591
