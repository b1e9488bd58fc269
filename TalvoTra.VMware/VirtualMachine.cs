/*
 * VirtualMachine holds a machine's settings plus a PerformanceTimeData made of three
 * PerformanceTimeSample counters: network in, network out and IOPS. Each sample keeps a running
 * SampleValue sum and a list of [start, end] spans, and rates are that sum divided by the seconds
 * the spans cover. UpdatePerfData folds a newly measured period into the spans and subtracts an
 * averaged share for time it overlaps. It also drops the first half of the list once it reaches
 * AvailablePeriods. Serialize and UpdateSerialization write the sums and spans to XML attributes
 * that CreateVMFromNode reads back, so the attribute names must match across all three.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vim25Api;
using TalvoTra.Core;
using System.Xml;
using System.Globalization;

namespace TalvoTra.VMware
{
    public class VirtualMachine
    {
        private string _logContext = "VirtualMachine";
        private Logging _log = new Logging();
        /// <summary>
        /// Created eagerly so the rate properties and Serialize can read it before any PefData
        /// assignment.
        /// </summary>
        private PerformanceTimeData _perfData = new PerformanceTimeData();

        public string Name { get; set; }
        public Guid GUID { get; set; }
        public string OS { get; set; }
        public double CPU { get; set; } //MHz
        public double RAM { get; set; } //MB
        /// <summary>
        /// Description divides this by 1048576 before formatting, while RAM is divided by 1024.
        /// </summary>
        public double HDD { get; set; }
        public double UsedHDD { get; set; }
        public bool IsRunning { get; set; }

        /// <summary>
        /// Sum divided by the seconds covered by the stored spans, or 0 when no time is covered.
        /// E.g. SampleValue 600 over spans totalling 60 s gives 10.
        /// </summary>
        public double IOPS
        {
            get
            {
                if (_perfData.IOPS.Seconds != 0)
                    return _perfData.IOPS.SampleValue / _perfData.IOPS.Seconds;
                return 0;
            }
        }
        /// <summary>
        /// Same averaging as IOPS, for the NetworkOut sample.
        /// </summary>
        public double NetOutTraffic
        {
            get
            {
                if (_perfData.NetworkOut.Seconds != 0)
                    return _perfData.NetworkOut.SampleValue / _perfData.NetworkOut.Seconds;
                return 0;
            }
        }
        /// <summary>
        /// Same averaging as IOPS, for the NetworkIn sample.
        /// </summary>
        public double NetInTraffic
        {
            get
            {
                if (_perfData.NetworkIn.Seconds != 0)
                    return _perfData.NetworkIn.SampleValue / _perfData.NetworkIn.Seconds;
                return 0;
            }
        }


        /// <summary>
        /// Requires a name, an OS, and positive RAM and HDD; CPU and IsRunning are not checked.
        /// </summary>
        public bool IsVMValid
        {
            get
            {
                return !string.IsNullOrEmpty(Name) && !string.IsNullOrEmpty(OS) && this.RAM > 0 && this.HDD > 0;
            }
        }

        /// <summary>
        /// Each value is first scaled to the high unit. E.g. RAM 512 gives 0.5, which is below 1,
        /// so it shows as "512 MB", while RAM 2048 shows as "2 GB" and CPU 2400 as "2.4 GHz". A
        /// zero value gives empty text, leaving a bare " RAM".
        /// </summary>
        public string Description
        {
            get
            {
                return string.Format("{0} RAM, {1} CPU, {2} HDD"
                    , ConvertValue(RAM / 1024, "MB", "GB", 1024)
                    , ConvertValue(CPU / 1000, "MHz", "GHz", 1000)
                    , ConvertValue(HDD / 1048576, "MB", "GB", 1024));
            }
        }

        /// <summary>
        /// The setter replaces the whole data object; CreateVMFromNode uses it to install
        /// deserialized samples.
        /// </summary>
        public PerformanceTimeData PefData
        {
            get
            {
                return _perfData;
            }
            set
            {
                _perfData = value;
            }
        }

        public override string ToString()
        {
            return string.Format("{0}  {1}  {2}", Name, OS, Description);
        }

        /// <summary>
        /// Equality depends only on GUID, not on name or settings; null or any other type is
        /// unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is VirtualMachine)
            {
                return (obj as VirtualMachine).GUID.Equals(this.GUID);
            }
            else
                return false;

        }

        /// <summary>
        /// val is in the high unit. Below 1 it is multiplied by prm and shown in the low unit,
        /// otherwise it is shown as is; both are rounded to two decimals. Null or zero yields an
        /// empty string. E.g. 0.25 with prm 1024 gives "256 MB".
        /// </summary>
        public string ConvertValue(double? val, string lowUnit, string highUnit, int prm)
        {
            if (!val.HasValue || val == 0)
                return string.Empty;
            if (val < 1)
                return string.Format("{0} {1}", Round(val * prm), lowUnit);
            else
                return string.Format("{0} {1}", Round(val), highUnit);
        }

        /// <summary>
        /// Copies the descriptive settings but leaves GUID and performance data untouched, so this
        /// instance keeps its identity and history.
        /// </summary>
        public void ImportSettings(VirtualMachine vm)
        {
            this.CPU = vm.CPU;
            this.RAM = vm.RAM;
            this.OS = vm.OS;
            this.HDD = vm.HDD;
            this.UsedHDD = vm.UsedHDD;
            this.Name = vm.Name;
            this.IsRunning = vm.IsRunning;
        }

        /// <summary>
        /// Stores only the GUID and each sample's sum and span list, not name, OS or sizes.
        /// Invariant culture keeps the numbers parseable by CreateVMFromNode whatever the machine's
        /// locale.
        /// </summary>
        public XmlElement Serialize(XmlDocument document)
        {
            XmlElement elem = document.CreateElement("vm");
            elem.SetAttribute("Guid", this.GUID.ToString());
            elem.SetAttribute("IOPSVal", _perfData.IOPS.SampleValue.ToString(CultureInfo.InvariantCulture));
            elem.SetAttribute("IOPSSec", _perfData.IOPS.SerializeTimeSpans());
            elem.SetAttribute("NetInVal", _perfData.NetworkIn.SampleValue.ToString(CultureInfo.InvariantCulture));
            elem.SetAttribute("NetInSec", _perfData.NetworkIn.SerializeTimeSpans());
            elem.SetAttribute("NetOutVal", _perfData.NetworkOut.SampleValue.ToString(CultureInfo.InvariantCulture));
            elem.SetAttribute("NetOutSec", _perfData.NetworkOut.SerializeTimeSpans());
            return elem;
        }

        /// <summary>
        /// Overwrites attributes on an element produced by Serialize. If an attribute is missing,
        /// the indexer returns null and the assignment throws.
        /// </summary>
        public void UpdateSerialization(XmlNode node)
        {
            node.Attributes["IOPSVal"].Value = _perfData.IOPS.SampleValue.ToString(CultureInfo.InvariantCulture);
            node.Attributes["IOPSSec"].Value = _perfData.IOPS.SerializeTimeSpans();
            node.Attributes["NetInVal"].Value = _perfData.NetworkIn.SampleValue.ToString(CultureInfo.InvariantCulture);
            node.Attributes["NetInSec"].Value = _perfData.NetworkIn.SerializeTimeSpans();
            node.Attributes["NetOutVal"].Value = _perfData.NetworkOut.SampleValue.ToString(CultureInfo.InvariantCulture);
            node.Attributes["NetOutSec"].Value = _perfData.NetworkOut.SerializeTimeSpans();
        }


        /// <summary>
        /// Rebuilds a VM that holds only the GUID and performance data: the sums are set first,
        /// then the spans are appended. A missing attribute, a bad GUID or a bad number makes it
        /// return null instead of throwing.
        /// </summary>
        public static VirtualMachine CreateVMFromNode(XmlNode node)
        {
            try
            {
                VirtualMachine vm = new VirtualMachine { GUID = new Guid(node.Attributes["Guid"].Value), PefData = new PerformanceTimeData { IOPS = new PerformanceTimeSample { SampleValue = double.Parse(node.Attributes["IOPSVal"].Value, CultureInfo.InvariantCulture) }, NetworkIn = new PerformanceTimeSample { SampleValue = double.Parse(node.Attributes["NetInVal"].Value, CultureInfo.InvariantCulture) }, NetworkOut = new PerformanceTimeSample { SampleValue = double.Parse(node.Attributes["NetOutVal"].Value, CultureInfo.InvariantCulture) } } };
                vm.PefData.IOPS.DeserializeTimeSpans(node.Attributes["IOPSSec"].Value);
                vm.PefData.NetworkIn.DeserializeTimeSpans(node.Attributes["NetInSec"].Value);
                vm.PefData.NetworkOut.DeserializeTimeSpans(node.Attributes["NetOutSec"].Value);
                return vm;
            }
            catch (Exception)
            {
            }
            return null;
        }


        /// <summary>
        /// Banker's rounding to two decimals; data must have a value, which ConvertValue ensures
        /// before calling.
        /// </summary>
        private double Round(double? data)
        {
            return Math.Round(data.Value, 2, MidpointRounding.ToEven);
        }
    }

    /// <summary>
    /// The constructor creates all three samples so callers can use them without null checks.
    /// </summary>
    public class PerformanceTimeData
    {
        public PerformanceTimeSample NetworkIn { get; set; }
        public PerformanceTimeSample NetworkOut { get; set; }
        public PerformanceTimeSample IOPS { get; set; }
        public PerformanceTimeData()
        {
            NetworkIn = new PerformanceTimeSample();
            NetworkOut = new PerformanceTimeSample();
            IOPS = new PerformanceTimeSample();
        }
    }

    public class PerformanceTimeSample
    {
        private string _logContext = "PerformanceTimeSample";
        private Logging _log = new Logging();
        /// <summary>
        /// Static, so shared by every sample: the span count at which UpdatePerfData discards the
        /// first half of the list.
        /// </summary>
        private static int _availablePeriods = 100;
        /// <summary>
        /// Each entry is a two-element [start, end] array; the code indexes [0] and [1] without
        /// checking length.
        /// </summary>
        private List<DateTime[]> _timeSpans = new List<DateTime[]>();

        /// <summary>
        /// Appends rather than replaces, and leaves SampleValue unchanged.
        /// </summary>
        public void SetTimeSpans(List<DateTime[]> timeSpans)
        {
            _timeSpans.AddRange(timeSpans);
        }

        public static int AvailablePeriods
        {
            get { return _availablePeriods; }
            set { _availablePeriods = value; }
        }

        public double SampleValue { get; set; }

        /// <summary>
        /// Sums each span's length with no overlap check; an empty list gives 0.
        /// </summary>
        public double Seconds
        {
            get
            {
                double seconds = 0;
                foreach (DateTime[] span in _timeSpans)
                {
                    seconds += (span[1] - span[0]).TotalSeconds;
                }

                return seconds;
            }
        }

        /// <summary>
        /// Writes "start-end;" for each span. Invariant date text uses '/' rather than '-', so
        /// DeserializeTimeSpans can split on '-'. The text stops at whole seconds, so any fraction
        /// is lost.
        /// </summary>
        public string SerializeTimeSpans()
        {
            StringBuilder spans = new StringBuilder();
            foreach (DateTime[] span in _timeSpans)
            {
                spans.AppendFormat("{0}-{1};", span[0].ToString(CultureInfo.InvariantCulture), span[1].ToString(CultureInfo.InvariantCulture));
            }
            return spans.ToString();
        }

        public void DeserializeTimeSpans(string spans)
        {
            // The trailing ';' leaves an empty last piece, which fails the Length check and is
            // skipped. Unparseable pieces are also dropped without error.
            string[] splittedSpans = spans.Split(';');
            foreach (string span in splittedSpans)
            {
                string[] bothMatches = span.Split('-');
                DateTime spanStart;
                DateTime spanEnd;
                if (bothMatches != null && bothMatches.Length > 1
                    && DateTime.TryParse(bothMatches[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out spanStart)
                    && DateTime.TryParse(bothMatches[1], CultureInfo.InvariantCulture, DateTimeStyles.None, out spanEnd))
                {
                    // Appended to any existing spans without merging.
                    _timeSpans.Add(new DateTime[] { spanStart, spanEnd });
                }
            }
        }

        /// <summary>
        /// Adds val, measured over period, while keeping SampleValue consistent with the covered
        /// time. For existing time that period overlaps, its share at the current average rate is
        /// subtracted first.
        /// </summary>
        public void UpdatePerfData(double val, DateTime[] period)
        {
            // Empty or reversed periods are ignored.
            if (period[1] <= period[0])
                return;

            // When the list is full, the first AvailablePeriods/2 spans are removed along with
            // their estimated share. E.g. 100 spans holding 1000 over 500 s average 2; if the
            // first 50 cover 200 s, the sum drops by 400 to 600.
            if (_timeSpans.Count > 0 && _timeSpans.Count >= AvailablePeriods)
            {
                double seconds = 0;
                double avgVal = this.SampleValue / this.Seconds;
                for (int i = 0; i < AvailablePeriods / 2; i++)
                {
                    seconds += (_timeSpans[i][1] - _timeSpans[i][0]).TotalSeconds;
                }
                _timeSpans.RemoveRange(0, AvailablePeriods / 2);
                this.SampleValue -= seconds * avgVal;
            }

            // With no spans the average would divide by zero seconds, so the period and its value
            // are stored directly.
            if (_timeSpans.Count == 0)
            {
                _timeSpans.Add(period);
                this.SampleValue += val;
                return;
            }
            double secondsToRemove = 0;
            // Current rate, used to estimate how much of SampleValue belongs to the overlapped
            // time.
            double avgValue = this.SampleValue / this.Seconds;
            List<DateTime[]> updatedTimeSpans = new List<DateTime[]>();
            // Once period has been merged into a span, later overlapping spans are trimmed instead
            // of receiving period again.
            bool periodValueUsed = false;
            foreach (DateTime[] span in _timeSpans)
            {
                // The span lies inside period: its whole length counts as overlap, and period
                // takes its place only once.
                if (span[0] >= period[0] && span[1] <= period[1])
                {
                    secondsToRemove += (span[1] - span[0]).TotalSeconds;

                    if (!periodValueUsed)
                    {
                        updatedTimeSpans.Add(period);
                    }
                    periodValueUsed = true;
                }
                else if (period[0] >= span[0] && period[1] <= span[1])
                {
                    // Period lies inside the span: the span is kept, and period's length is
                    // removed once.
                    if (!periodValueUsed)
                    {
                        secondsToRemove += (period[1] - period[0]).TotalSeconds;

                    }
                    updatedTimeSpans.Add(span);
                    periodValueUsed = true;
                }
                else if (span[0] < period[0] && span[1] >= period[0] && span[1] < period[1])
                {
                    // The span overlaps the start of period. On the first match it is widened to
                    // end at period's end; after that it is cut to end at period's start.
                    secondsToRemove += (span[1] - period[0]).TotalSeconds;

                    if (!periodValueUsed)
                    {
                        updatedTimeSpans.Add(new DateTime[] { span[0], period[1] });
                    }
                    else
                    {
                        updatedTimeSpans.Add(new DateTime[] { span[0], period[0] });
                    }
                    periodValueUsed = true;
                }
                else if (period[0] < span[0] && period[1] >= span[0] && period[1] < span[1])
                {
                    // Period overlaps the start of the span. On the first match the span is
                    // widened back to period's start; after that it is cut to begin at period's
                    // end.
                    secondsToRemove += (period[1] - span[0]).TotalSeconds;
                    if (!periodValueUsed)
                    {
                        updatedTimeSpans.Add(new DateTime[] { period[0], span[1] });
                    }
                    else
                    {
                        updatedTimeSpans.Add(new DateTime[] { period[1], span[1] });
                    }
                    periodValueUsed = true;
                }
                else
                {
                    // A span with no overlap is kept unchanged.
                    updatedTimeSpans.Add(span);
                }
            }

            _timeSpans = updatedTimeSpans;
            // Period touched no span, so it becomes a new span.
            if (!periodValueUsed)
            {
                _timeSpans.Add(period);
            }

            // E.g. span 0–10 s with sum 20 (average 2) and period 5–15 with val 30: 5 s overlap,
            // the span becomes 0–15, and the sum becomes 20 - 10 + 30 = 40.
            this.SampleValue -= avgValue * secondsToRemove;
            this.SampleValue += val;
        }

        /// <summary>
        /// Adds to the sum without recording period, so Seconds stays the same and the rate rises;
        /// invalid periods are ignored.
        /// </summary>
        public void UpdateSumOnly(double sum, DateTime[] period)
        {
            if (period[1] <= period[0])
                return;

            this.SampleValue += sum;
        }
    }
}
