// Stand-in for the VimService proxy of VMware's vSphere Web Services client: performance queries
// are computed from the one 20-second sample per counter that the stand-in inventory gives each
// virtual machine.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml;

namespace Vim25Api
{
    public class VimService
    {
        private const int RealTimeInterval = 20;
        private readonly XmlElement _inventory;

        public VimService(XmlElement inventory)
        {
            _inventory = inventory;
        }

        public event QueryPerfCompletedEventHandler QueryPerfCompleted;

        /// <summary>
        /// Returns csv samples for each powered-on machine asked for, at whole multiples of the
        /// spec's interval up to now: the newest maxSample ones, or those after startTime up to
        /// endTime.
        /// </summary>
        public PerfEntityMetricBase[] QueryPerf(ManagedObjectReference _this, PerfQuerySpec[] querySpec)
        {
            var result = new List<PerfEntityMetricBase>();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            foreach (var spec in querySpec)
            {
                var vm = (XmlElement)_inventory.SelectSingleNode(string.Format("//VirtualMachine[@id='{0}']", spec.entity.Value));
                if (vm == null || vm.GetAttribute("powerState") != "poweredOn")
                {
                    continue;
                }

                long interval = spec.intervalId;
                long newest = now / interval * interval;
                long first = newest - (spec.maxSample - 1) * interval;
                long last = newest;
                if (!spec.maxSampleSpecified)
                {
                    first = (new DateTimeOffset(spec.startTime.ToUniversalTime()).ToUnixTimeSeconds() / interval + 1) * interval;
                    last = Math.Min(newest, new DateTimeOffset(spec.endTime.ToUniversalTime()).ToUnixTimeSeconds());
                }

                var times = new List<long>();
                for (long time = first; time <= last; time += interval)
                {
                    times.Add(time);
                }

                if (times.Count == 0)
                {
                    continue;
                }

                var series = new List<PerfMetricSeriesCSV>();
                foreach (var metric in spec.metricId)
                {
                    var counter = (XmlElement)_inventory.SelectSingleNode(string.Format("counter[@key='{0}']", metric.counterId));
                    var sample = counter == null ? null : (XmlElement)vm.SelectSingleNode(string.Format("sample[@counter='{0}.{1}.{2}']", counter.GetAttribute("group"), counter.GetAttribute("name"), counter.GetAttribute("rollup")));
                    if (sample == null)
                    {
                        continue;
                    }

                    long value = ServiceUtil.Int(sample, "value");
                    if (counter.GetAttribute("rollup") == "summation")
                    {
                        // Summation counters are scaled from the stored 20-second value, so 100
                        // becomes 1500 at a 300-second interval, and every sample repeats that one
                        // value, where a vCenter server returns the recorded figures.
                        value = value * interval / RealTimeInterval;
                    }
                    series.Add(new PerfMetricSeriesCSV { id = metric, value = string.Join(",", times.Select(t => value)) });
                }

                result.Add(new PerfEntityMetricCSV
                {
                    entity = spec.entity,
                    sampleInfoCSV = string.Join(",", times.Select(t => interval + "," + DateTimeOffset.FromUnixTimeSeconds(t).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture))),
                    value = series.ToArray()
                });
            }

            return result.ToArray();
        }

        public void QueryPerfAsync(ManagedObjectReference _this, PerfQuerySpec[] querySpec)
        {
            // An exception thrown by QueryPerf here is not handed to the handler, unlike the
            // generated proxy, which reports it through the completion arguments.
            ThreadPool.QueueUserWorkItem(state =>
            {
                var result = QueryPerf(_this, querySpec);
                var handler = QueryPerfCompleted;
                if (handler != null)
                {
                    handler(this, new QueryPerfCompletedEventArgs(result));
                }
            });
        }
    }
}
