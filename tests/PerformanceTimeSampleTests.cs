/*
 * Checks PerformanceTimeSample, which sums values measured over time windows: an overlapping
 * window replaces the old value's share of the overlap, Seconds counts the covered span, a full
 * window list drops its oldest half, and a VirtualMachine's figures come back from Serialize
 * through CreateVMFromNode. Windows are start and end times given in seconds after Start.
 */
using System;
using System.Globalization;
using System.Xml;
using TalvoTra.VMware;
using Xunit;

namespace TalvoTra.Tests
{
    public class PerformanceTimeSampleTests
    {
        private static readonly DateTime Start = new DateTime(2026, 1, 1, 10, 0, 0);

        private static DateTime[] Window(int from, int to)
        {
            return new[] { Start.AddSeconds(from), Start.AddSeconds(to) };
        }

        [Fact]
        public void OverlappingWindowsReplaceTheirShareOfTheValue()
        {
            var sample = new PerformanceTimeSample();
            sample.UpdatePerfData(100, Window(0, 10));

            // 4 s overlap at 10 per second: 100 - 40 + 50.
            sample.UpdatePerfData(50, Window(6, 20));
            Assert.Equal(110, sample.SampleValue, 9);
            Assert.Equal(20, sample.Seconds);

            // A window inside another replaces 2 s at 5.5 per second.
            sample.UpdatePerfData(30, Window(2, 4));
            // 5.5 is 110 spread over 20 s, so 110 - 11 + 30 = 129; Seconds stays 20 as 2 to 4 s
            // was already covered.
            Assert.Equal(129, sample.SampleValue, 9);
            Assert.Equal(20, sample.Seconds);

            // An empty window changes nothing.
            sample.UpdatePerfData(30, Window(30, 30));
            sample.UpdateSumOnly(30, Window(40, 30));
            Assert.Equal(129, sample.SampleValue, 9);
        }

        [Fact]
        public void AFullWindowListDropsItsOldestHalf()
        {
            var sample = new PerformanceTimeSample();
            // AvailablePeriods is static, hence the reset in finally. With room for four windows
            // the fifth drops those at 0 and 100 s, leaving three 10 s windows from 200 s: value
            // 30 over 30 s.
            PerformanceTimeSample.AvailablePeriods = 4;
            try
            {
                for (int i = 0; i < 5; i++)
                {
                    sample.UpdatePerfData(10, Window(i * 100, i * 100 + 10));
                }
            }
            finally
            {
                PerformanceTimeSample.AvailablePeriods = 100;
            }

            Assert.Equal(30, sample.SampleValue, 9);
            Assert.Equal(30, sample.Seconds);
            Assert.StartsWith(Start.AddSeconds(200).ToString(CultureInfo.InvariantCulture) + "-", sample.SerializeTimeSpans());
        }

        [Fact]
        public void SerializedFiguresReadBackIntoAMachine()
        {
            var vm = new VirtualMachine { GUID = Guid.NewGuid() };
            vm.PefData.IOPS.UpdatePerfData(600, Window(0, 300));
            vm.PefData.NetworkIn.UpdatePerfData(1500, Window(0, 300));
            vm.PefData.NetworkOut.UpdatePerfData(300, Window(100, 300));
            var document = new XmlDocument();

            var copy = VirtualMachine.CreateVMFromNode(vm.Serialize(document));

            Assert.Equal(vm, copy);
            // Rates are totals over covered seconds: 600 / 300 = 2, 1500 / 300 = 5, and 300 over
            // the 200 s from 100 to 300 gives 1.5.
            Assert.Equal(new[] { 2.0, 5.0, 1.5 }, new[] { copy.IOPS, copy.NetInTraffic, copy.NetOutTraffic });
            // An element holding no machine data gives null.
            Assert.Null(VirtualMachine.CreateVMFromNode(document.CreateElement("vm")));
        }
    }
}
