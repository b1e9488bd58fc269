/*
 * Collects disk and network performance figures for powered-on virtual machines from a vCenter
 * performance manager and folds them into per-machine data in a list shared with the controller.
 * GetPerformance resolves the counter ids, reads every VirtualMachine with its uuid and power
 * state, and sends one asynchronous query. Service_QueryPerfCompleted handles that result and may
 * then start DataPolling on a thread-pool thread, which repeats synchronous real-time queries once
 * per polling interval. CalculatePerformance parses each entity's CSV result, matches it to a
 * machine by uuid, and CalculatePerformanceData sums each series into IOPS, NetworkIn or
 * NetworkOut. Service calls run under _syncObj, and list changes run under the controller's lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Vim25Api;
using TalvoTra.Core;

namespace TalvoTra.VMware
{
    public class PerformanceHelper
    {
        private const string _logContext = "PerformanceHelper";

        /// <summary>
        /// Guards the service and property-collector calls and the replacement of _objectContents,
        /// which both the completion handler and the polling thread use.
        /// </summary>
        private object _syncObj = new object();
        /// <summary>
        /// Latest snapshot of every VirtualMachine with config.uuid and runtime.powerState. It is
        /// replaced on each poll, and CalculatePerformance searches it to turn a result entity into
        /// a uuid.
        /// </summary>
        private ObjectContent[] _objectContents;
        private List<PerfMetricId> _metricIds = new List<PerfMetricId>();
        /// <summary>
        /// Maps a counter key to its "group.name.rollup" id, which decides where a series is added.
        /// Add throws on a repeated key, so a second GetPerformance call on the same instance ends
        /// in its catch block.
        /// </summary>
        private Dictionary<int, string> _counterToID = new Dictionary<int, string>();
        /// <summary>
        /// The caller's list. Matching entries get their data updated, and machines not found are
        /// appended to it.
        /// </summary>
        private List<VirtualMachine> _vmList = new List<VirtualMachine>();
        private SvcConnection _connection;
        private ServiceUtil _util;
        private ManagedObjectReference _perfMgr;
        /// <summary>
        /// Only the interval, format and metric ids of the two prototypes are copied into the
        /// per-machine specs. Entity and sample limits are set per query.
        /// </summary>
        private PerfQuerySpec _historyQuerySpecPrototype;
        private PerfQuerySpec _realTimeQuerySpecPrototype;

        private Action<string> _notification = null;
        /// <summary>
        /// Set by ValidatePollingStart and DataPolling, and cleared only by StopPolling. While it
        /// is true, no second polling loop is started.
        /// </summary>
        private bool _isPollingRunning = false;
        private readonly object _pollingSync = new object();
        /// <summary>
        /// Ids in the form built from groupInfo, nameInfo and rollupType. They are matched with
        /// Contains, so their order has no effect.
        /// </summary>
        private string[] _counters = new string[] { "disk.numberRead.summation", "disk.numberWrite.summation", "net.received.average", "net.transmitted.average" };

        private vCenterController _controller = null;
        /// <summary>
        /// Length of the chosen historical interval, or -1 when none qualifies. The one-sample
        /// history query is used only when it is above zero.
        /// </summary>
        private int _duration;

        public PerformanceHelper(Action<string> notification, vCenterController controller)
        {
            _notification = notification;
            _controller = controller;
        }

        /// <summary>
        /// With cancellation pending it returns without notifying. Otherwise it ends in exactly one
        /// of three ways: a queued asynchronous query, an immediate empty notification, or an error
        /// notification.
        /// </summary>
        public void GetPerformance(List<VirtualMachine> vms, SvcConnection connection, ServiceUtil util)
        {
            try
            {
                if (!_controller.CanceleationPending)
                {
                    _vmList = vms;
                    _util = util;
                    _connection = connection;
                    ObjectContent[] perfCounterList = null;
                    lock (_syncObj)
                    {
                        _perfMgr = connection.ServiceContent.perfManager;
                        perfCounterList = _util.GetObjectProperties(null, _perfMgr, new string[] { "perfCounter" });
                        // The handler is attached before any query is sent, so the asynchronous
                        // result of QueryPerformanceData reaches Service_QueryPerfCompleted.
                        _connection.Service.QueryPerfCompleted += new QueryPerfCompletedEventHandler(Service_QueryPerfCompleted);
                    }
                    // The first property of the first returned object holds the full
                    // PerfCounterInfo array of the performance manager.
                    PerfCounterInfo[] pcinfos = (PerfCounterInfo[])perfCounterList[0].propSet[0].val;
                    foreach (PerfCounterInfo info in pcinfos)
                    {
                        // For example, group "disk", name "numberRead" and rollup "summation" give
                        // "disk.numberRead.summation", which matches an entry in _counters.
                        string id = info.groupInfo.key + "." + info.nameInfo.key + "." + info.rollupType;
                        if (_counters.Contains(id))
                        {
                            // In the vSphere API an empty instance asks for the aggregate value
                            // and "*" asks for every instance, so disk series can come per device
                            // while network comes as one total.
                            string instance = id.Equals("net.received.average", StringComparison.InvariantCultureIgnoreCase) || id.Equals("net.transmitted.average", StringComparison.InvariantCultureIgnoreCase) ? "" : "*";
                            _metricIds.Add(new PerfMetricId() { counterId = info.key, instance = instance });
                            _counterToID.Add(info.key, id);
                        }
                    }
                    lock (_syncObj)
                    {
                        // Reads all VirtualMachine objects in the inventory, not just those in
                        // vms. Results for unlisted machines are appended to the list later.
                        _objectContents = _util.GetContentsRecursively(null, null, new string[][] { DataHelper.MakeTypeInfo("VirtualMachine", new string[] { "config.uuid", "runtime.powerState" }) }, true);
                    }
                    _historyQuerySpecPrototype = GetHistoryPropSpec(_metricIds, _perfMgr, _connection, _util, out _duration);
                    _realTimeQuerySpecPrototype = GetRealTimePropSpec(_metricIds);

                    List<PerfQuerySpec> querySpecs = new List<PerfQuerySpec>();

                    foreach (ObjectContent oContent in _objectContents)
                    {
                        VirtualMachinePowerState state = DataHelper.GetPropertyValue<VirtualMachinePowerState>(oContent, "runtime.powerState");
                        if (state == VirtualMachinePowerState.poweredOn)
                        {

                            // The history spec asks for one sample at the coarsest suitable
                            // interval. The real-time spec asks for 180 samples at 20 s, which is
                            // 3600 s, or one hour of data.
                            if (_historyQuerySpecPrototype != null && _duration > 0)
                            {
                                PerfQuerySpec querySpec =
                                new PerfQuerySpec()
                                {
                                    entity = oContent.obj,
                                    intervalId = _historyQuerySpecPrototype.intervalId,
                                    intervalIdSpecified = _historyQuerySpecPrototype.intervalIdSpecified,
                                    format = _historyQuerySpecPrototype.format,
                                    metricId = _historyQuerySpecPrototype.metricId,
                                    maxSample = 1,
                                    maxSampleSpecified = true
                                };
                                querySpecs.Add(querySpec);
                            }
                            else
                            {
                                PerfQuerySpec querySpec =
                                new PerfQuerySpec()
                                {
                                    entity = oContent.obj,
                                    intervalId = _realTimeQuerySpecPrototype.intervalId,
                                    intervalIdSpecified = _realTimeQuerySpecPrototype.intervalIdSpecified,
                                    format = _realTimeQuerySpecPrototype.format,
                                    metricId = _realTimeQuerySpecPrototype.metricId,
                                    maxSample = 180,
                                    maxSampleSpecified = true
                                };
                                querySpecs.Add(querySpec);
                            }
                        }
                    }
                    // Without any powered-on machine no query is sent. An empty notification
                    // reports completion, and polling starts with the int 1, which DataPolling
                    // treats as having no last sample time.
                    if (querySpecs.Count > 0)
                    {
                        QueryPerformanceData(querySpecs, true);
                    }
                    else
                    {
                        _notification(string.Empty);
                        if (ValidatePollingStart())
                        {
                            ThreadPool.QueueUserWorkItem(new WaitCallback(DataPolling), 1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                vCenterController.Log.Error(_logContext, string.Format("{0}\n{1}", "Cannot save polling data to the file.", ex.ToString()));
                _controller.CallAction(ex, ErrorMessageType.Error);
                // The message keeps the controller from reporting Success for the failed load.
                _notification(ex.Message);
            }
        }

        /// <summary>
        /// In async mode it returns null and the data arrives through Service_QueryPerfCompleted.
        /// In sync mode it returns the server's array. With cancellation pending nothing is sent
        /// and null is returned.
        /// </summary>
        private PerfEntityMetricBase[] QueryPerformanceData(List<PerfQuerySpec> querySpecs, bool async)
        {
            PerfEntityMetricBase[] result = null;

            if (!_controller.CanceleationPending)
            {
                lock (_syncObj)
                {
                    if (async)
                    {
                        _connection.Service.QueryPerfAsync(_perfMgr, querySpecs.ToArray());
                    }
                    else
                    {
                        result = _connection.Service.QueryPerf(_perfMgr, querySpecs.ToArray());
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Runs when the asynchronous query finishes. The newest sample time it computes is handed
        /// to DataPolling, so polling continues from where this result ended.
        /// </summary>
        private void Service_QueryPerfCompleted(object sender, QueryPerfCompletedEventArgs e)
        {
            try
            {
                DateTime lastSampleTime = DateTime.MinValue;
                if (!_controller.CanceleationPending)
                {
                    CalculatePerformance(e.Result, true, out lastSampleTime);
                }
                // Sent even when cancellation skipped the calculation, so the caller is always
                // told the load has finished.
                _notification(string.Empty);
                if (ValidatePollingStart())
                {
                    ThreadPool.QueueUserWorkItem(new WaitCallback(DataPolling), lastSampleTime);
                }
            }
            catch (Exception ex)
            {
                vCenterController.Log.Error(_logContext, string.Format("{0}\n{1}", "Cannot get performance data.", ex.ToString()));
                _controller.CallAction(ex, ErrorMessageType.Error);
                _notification(ex.Message);
            }
        }

        private bool ValidatePollingStart()
        {
            // The _isPollingRunning check prevents a second polling loop. The flag is set here,
            // under its lock, so of two work items queued close together only one passes.
            bool start = !_controller.CanceleationPending && _controller.PollingSettings.RunPolling;
            lock (_pollingSync)
            {
                start = start && !_isPollingRunning;
                _isPollingRunning = _isPollingRunning || start;
            }
            // Returns true at most once until StopPolling clears the flag, and never while
            // cancellation is pending or RunPolling is off.
            return start;
        }

        /// <summary>
        /// The state argument is either a DateTime from the completion handler or the int 1 from
        /// the other callers. Anything that is not a DateTime later than MinValue means no known
        /// last sample.
        /// </summary>
        private void DataPolling(object inTime)
        {
            _isPollingRunning = true;
            DateTime lastSampleTime = DateTime.MinValue;
            bool isLastSampleTimeExist = inTime is DateTime && (DateTime)inTime > DateTime.MinValue;
            if (isLastSampleTimeExist)
            {
                lastSampleTime = (DateTime)inTime;
            }

            DateTime bTime = DateTime.Now;
            // Marks the first pass, whose window is one 20 s real-time sample instead of the
            // measured elapsed time.
            bool firstGet = true;
            while (true)
            {
                // While RunPolling is false, the loop only sleeps and re-checks. A pending
                // cancellation is noticed only once polling is enabled again.
                if (_controller.PollingSettings.RunPolling)
                {
                    try
                    {
                        DateTime eTime = DateTime.Now;
                        // Wall time between the starts of successive passes, which includes the
                        // sleep and the previous pass's work. On the first pass it is near zero,
                        // but firstGet makes that case use 20 s instead.
                        double interval = (eTime - bTime).TotalSeconds;
                        bTime = eTime;
                        List<PerfQuerySpec> querySpecs = new List<PerfQuerySpec>();
                        isLastSampleTimeExist = lastSampleTime > DateTime.MinValue;
                        if (_controller.CanceleationPending)
                        {
                            StopPolling();
                            break;
                        }
                        lock (_syncObj)
                        {
                            if (!_controller.IsConnected())
                            {
                                _controller.Connect();
                            }
                            // Rereading the machines on each pass picks up power-state changes, so
                            // the queries only cover machines that are on now.
                            _objectContents = _util.GetContentsRecursively(null, null, new string[][] { DataHelper.MakeTypeInfo("VirtualMachine", new string[] { "config.uuid", "runtime.powerState" }) }, true);
                        }
                        foreach (ObjectContent oContent in _objectContents)
                        {
                            VirtualMachinePowerState state = DataHelper.GetPropertyValue<VirtualMachinePowerState>(oContent, "runtime.powerState");
                            if (state == VirtualMachinePowerState.poweredOn)
                            {
                                PerfQuerySpec querySpec =
                                new PerfQuerySpec()
                                {
                                    entity = oContent.obj,
                                    intervalId = _realTimeQuerySpecPrototype.intervalId,
                                    intervalIdSpecified = _realTimeQuerySpecPrototype.intervalIdSpecified,
                                    format = _realTimeQuerySpecPrototype.format,
                                    metricId = _realTimeQuerySpecPrototype.metricId
                                };
                                if (isLastSampleTimeExist)
                                {
                                    querySpec.startTime = lastSampleTime;
                                    // The window starts at the last sample seen. For example, with
                                    // last sample t and a 62 s gap, later passes ask for t to t+62
                                    // s, while the first pass asks for t to t+20 s.
                                    querySpec.endTime = firstGet ? lastSampleTime.AddSeconds(20.0) : lastSampleTime.AddSeconds(interval);
                                    querySpec.startTimeSpecified = true;
                                    querySpec.endTimeSpecified = true;
                                }
                                else
                                {
                                    // With no known start time, it asks only for the most recent
                                    // real-time sample.
                                    querySpec.maxSample = 1;
                                    querySpec.maxSampleSpecified = true;
                                }

                                querySpecs.Add(querySpec);
                            }
                        }
                        if (querySpecs.Count > 0)
                        {
                            // lastSampleTime is replaced by this result's newest time. If no
                            // entity yields a time, it becomes MinValue and the next pass falls
                            // back to asking for one sample.
                            CalculatePerformance(QueryPerformanceData(querySpecs, false), false, out lastSampleTime);
                            firstGet = false;
                        }
                        if (!_controller.IsConnected())
                            _controller.Disconnect();

                    }
                    catch (Exception ex)
                    {
                        // Failures are logged and reported as warnings only. The loop goes on to
                        // the next interval.
                        vCenterController.Log.Error(_logContext, string.Format("{0}\n{1}", "Cannot get performance data during polling.", ex.ToString()));
                        _controller.CallAction(ex, ErrorMessageType.Warning);
                    }
                }

                Thread.Sleep(_controller.PollingSettings.PollingInterval);
            }
        }

        /// <summary>
        /// Clearing the flag lets ValidatePollingStart, for example through ContinueDataPolling,
        /// start a new loop.
        /// </summary>
        private void StopPolling()
        {
            _isPollingRunning = false;
            if (_controller != null && !_controller.IsConnected())
            {
                _controller.Disconnect();
            }
        }

        /// <summary>
        /// Returns the latest period end across all entities in lastSampleTime, or MinValue when
        /// the array is empty or cancellation is pending. Each entity's errors are logged and that
        /// entity is skipped.
        /// </summary>
        private void CalculatePerformance(PerfEntityMetricBase[] perfEntityMetricBase, bool startTime, out DateTime lastSampleTime)
        {
            lastSampleTime = DateTime.MinValue;

            if (!_controller.CanceleationPending)
            {
                foreach (PerfEntityMetricBase valBase in perfEntityMetricBase)
                {
                    try
                    {
                        // The cast holds because both prototypes request "csv" format. Any other
                        // result type throws and only this entity is skipped.
                        PerfEntityMetricCSV mBase = (PerfEntityMetricCSV)valBase;
                        int sampleInterval = 0;
                        DateTime[] period = GetPerfPeriod(mBase.sampleInfoCSV, out sampleInterval);
                        // This is a running maximum, so the period end set next is the latest end
                        // seen so far in this batch, not always this entity's own.
                        lastSampleTime = GetLastSampleTime(period, lastSampleTime, startTime);
                        if (period.Length > 1)
                        {
                            period[1] = lastSampleTime;
                            // Sample timestamps mark the end of their interval, so the start moves
                            // back one interval. Example: samples stamped T1..T3 at 20 s give a
                            // period from T1-20 s to the latest end.
                            period[0] = period[0].AddSeconds(-sampleInterval);
                        }
                        // First throws when the entity is missing from the current snapshot, which
                        // the catch below turns into a skipped entity.
                        ObjectContent content = _objectContents.First(v => v.obj.type == mBase.entity.type && v.obj.Value == mBase.entity.Value);
                        Guid guid = new Guid(DataHelper.GetPropertyValue<string>(content, "config.uuid"));
                        PerfMetricSeriesCSV[] vals = mBase.value;
                        string smpInfo = mBase.sampleInfoCSV;

                        if (string.IsNullOrEmpty(smpInfo) || vals == null || vals.Length == 0)
                        {
                            vCenterController.Log.Error(_logContext, "Cannot get valid history data from server");
                            continue;
                        }
                        int interval = -1;
                        // The first CSV field is the interval in seconds, such as "20". A string
                        // with no comma makes Substring throw, and the catch handles it.
                        if (!int.TryParse(smpInfo.Substring(0, smpInfo.IndexOf(",")), out interval))
                        {
                            vCenterController.Log.Error(_logContext, "Cannot get valid history data from server");
                            continue;
                        }
                        // Writes come before reads, so the reads add to the sum after the write update has
                        // replaced the overlapped share of it.
                        foreach (PerfMetricSeriesCSV val in vals.OrderBy(v => _counterToID.ContainsKey(v.id.counterId) && _counterToID[v.id.counterId] == "disk.numberRead.summation"))
                        {
                            if (!_counterToID.ContainsKey(val.id.counterId))
                            {
                                vCenterController.Log.Error(_logContext, "Cannot get valid history data from server");
                                continue;
                            }
                            // The controller adds to and saves the same list under its own lock.
                            lock (vCenterController._syncObj)
                            {
                                if (_vmList != null)
                                {
                                    // Later series of the same entity find the machine appended by
                                    // an earlier series, so each uuid is added only once.
                                    VirtualMachine foundVM = _vmList.Find(cv => cv.GUID.Equals(guid));
                                    if (foundVM != null)
                                    {
                                        CalculatePerformanceData(foundVM.PefData, period, sampleInterval, _counterToID[val.id.counterId], val);
                                    }
                                    else
                                    {
                                        PerformanceTimeData pData = new PerformanceTimeData();
                                        CalculatePerformanceData(pData, period, sampleInterval, _counterToID[val.id.counterId], val);

                                        VirtualMachine vm = new VirtualMachine()
                                        {
                                            GUID = guid,
                                            PefData = pData
                                        };
                                        _vmList.Add(vm);
                                    }
                                }
                            }


                        }
                    }
                    catch (Exception ex)
                    {
                        vCenterController.Log.Error(_logContext, string.Format("{0}\n{1}", "Cannot calculate performance data.", ex.ToString()));
                    }
                }
            }
        }

        /// <summary>
        /// sampleInfoCSV alternates interval and timestamp, as in "20,T1,20,T2". The result is the
        /// first and last timestamp, with MinValue where parsing fails, and the interval is the
        /// first field, or 0.
        /// </summary>
        private DateTime[] GetPerfPeriod(string sampleCSV, out int interval)
        {
            string[] split = sampleCSV.Split(new char[] { ',' });
            DateTime[] result = new DateTime[] { DateTime.MinValue, DateTime.MinValue };
            interval = 0;
            if (split != null && split.Length > 0)
            {
                DateTime period = DateTime.MinValue;
                if (DateTime.TryParse(split[1], CultureInfo.InvariantCulture, DateTimeStyles.None, out period))
                {
                    result[0] = period;
                }

                if (DateTime.TryParse(split[split.Length - 1], CultureInfo.InvariantCulture, DateTimeStyles.None, out period))
                {
                    result[1] = period;
                }
                int.TryParse(split[0], out interval);
            }
            return result;
        }

        /// <summary>
        /// Returns the later of the period end and the running value. Example: end T3 with running
        /// MinValue gives T3, and end T2 with running T3 keeps T3.
        /// </summary>
        private DateTime GetLastSampleTime(DateTime[] dates, DateTime lastSampleTime, bool startTime)
        {
            DateTime lst = lastSampleTime;

            if (dates.Length > 1)
            {
                if (startTime)
                {
                    lst = dates[0];
                }
                lst = dates[1] > lastSampleTime ? dates[1] : lastSampleTime;
            }
            return lst;
        }

        /// <summary>
        /// Values come as comma-separated integers. A value that is not an integer makes int.Parse
        /// throw, and the caller skips the whole entity.
        /// </summary>
        private void CalculatePerformanceData(PerformanceTimeData pData, DateTime[] period, int sampleInterval, string name, PerfMetricSeriesCSV val)
        {
            string[] samples = val.value.Split(new char[] { ',' });
            IEnumerable<int> result = samples.Select(sv => int.Parse(sv));
            double total = 0;
            int skippedBefore = 0;
            bool valueSeen = false;
            foreach (int v in result)
            {
                // A -1 entry marks a missing sample. Only those before the first real value move
                // the start, and later ones are just left out of the total.
                if (v > -1)
                {
                    total += v;
                    valueSeen = true;
                }
                else if (!valueSeen)
                {
                    skippedBefore++;
                }
            }
            // Leading entries of -1 have no data. The start is pushed forward by one interval for
            // each one. Example: two -1 values at 20 s move the start 40 s later. The entity's
            // other series share the period, so this series gets a copy of its own.
            period = new DateTime[] { period[0].AddSeconds(skippedBefore * sampleInterval), period[1] };
            switch (name.ToLowerInvariant())
            {
                case "disk.numberwrite.summation":
                    pData.IOPS.UpdatePerfData(total, period);
                    break;
                case "disk.numberread.summation":
                    // Reads only add to the IOPS sum, after the write counter case has made the full
                    // update.
                    pData.IOPS.UpdateSumOnly(total, period);
                    break;
                case "net.received.average":
                    // A summed average rate is scaled to an amount over the period. Example:
                    // averages 100 and 200 at 20 s give 300 × 20 = 6000.
                    pData.NetworkIn.UpdatePerfData(total * sampleInterval, period);
                    break;
                case "net.transmitted.average":
                    pData.NetworkOut.UpdatePerfData(total * sampleInterval, period);
                    break;
                // Unknown counter names are ignored, so extra series in a result add nothing.
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns null when no historical interval qualifies. The returned duration then stays -1,
        /// and the caller uses the real-time spec instead.
        /// </summary>
        private PerfQuerySpec GetHistoryPropSpec(List<PerfMetricId> metricIds, ManagedObjectReference perfMgr, SvcConnection connection, ServiceUtil util, out int duration)
        {
            PerfInterval[] perfIntervals = null;
            lock (_syncObj)
            {
                perfIntervals = (PerfInterval[])util.GetDynamicProperty(perfMgr, "historicalInterval");
            }

            int interval = GetAvailableInterval(perfIntervals, out duration);
            if (interval == int.MinValue)
            {
                return null;
            }

            PerfQuerySpec querySpec =
            new PerfQuerySpec()
            {
                intervalId = interval,
                metricId = metricIds.ToArray(),
                format = "csv",
                intervalIdSpecified = true
            };

            return querySpec;
        }

        /// <summary>
        /// 20 s is the vSphere real-time sampling interval. The entity is left unset, because each
        /// caller copies these fields into a spec per machine.
        /// </summary>
        private PerfQuerySpec GetRealTimePropSpec(List<PerfMetricId> metricIds)
        {
            return
            new PerfQuerySpec()
            {
                intervalId = 20,
                intervalIdSpecified = true,
                format = "csv",
                metricId = metricIds.ToArray()
            };
        }

        /// <summary>
        /// Picks the largest samplingPeriod whose level is unspecified or 3. Example: 300 s at
        /// level 1, 1800 s at level 3 and 7200 s at level 1 give 1800 with its length. An empty
        /// array gives int.MinValue.
        /// </summary>
        private int GetAvailableInterval(PerfInterval[] intervals, out int duration)
        {
            int maxPeriod = int.MinValue;
            duration = -1;
            for (int i = 0; i < intervals.Length; i++)
            {
                PerfInterval perfInterval = intervals[i];
                if (maxPeriod < perfInterval.samplingPeriod)
                {
                    //Level should be 3
                    bool notSpecifiedLevel = (!perfInterval.levelSpecified || perfInterval.level == 3);
                    if (notSpecifiedLevel)
                    {
                        maxPeriod = perfInterval.samplingPeriod;
                        duration = perfInterval.length;
                    }
                }
            }
            return maxPeriod;
        }
        /// <summary>
        /// Restarts polling after a stop. It passes the int 1, so the first pass asks for only the
        /// latest sample of each machine.
        /// </summary>
        public void ContinueDataPolling()
        {
            if (ValidatePollingStart())
            {
                ThreadPool.QueueUserWorkItem(new WaitCallback(DataPolling), 1);
            }
        }
    }
}
