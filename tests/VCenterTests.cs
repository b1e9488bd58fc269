/*
 * Exercises the vCenter controller against a server at localhost: connection checks, discovery of
 * machines with their hardware, collection of disk and network rates, and storing and merging
 * figures through an XML data file. Each test registers Handle as the callback, and the controller
 * calls it from its workers, so results arrive asynchronously. WaitFor polls the last successful
 * result until a test-specific condition holds, and Collect adds a wait for the load figures.
 * Dispose cancels the controller after every test.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml;
using TalvoTra.Core;
using TalvoTra.VMware;
using Xunit;

namespace TalvoTra.Tests
{
    public class VCenterTests : IDisposable
    {
        private static readonly ConnectionSettings Settings = new ConnectionSettings("localhost", "administrator", "vmware", null, null);
        /// <summary>
        /// The merge test writes this file before collecting and deletes it at the end, so later
        /// runs start without stored figures.
        /// </summary>
        private static readonly string DataFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"ValteMex\TalvoTra\VMPerfData.xml");

        /// <summary>
        /// Written from the controller's callback threads, so Handle takes the lock on this list
        /// before adding to it.
        /// </summary>
        private readonly List<ErrorMessageType> _types = new List<ErrorMessageType>();
        /// <summary>
        /// Only Success results replace this field, and WaitFor reads it without the lock; a test
        /// that sets it to null forces the next wait to see a fresh result.
        /// </summary>
        private VirtualMachine[] _machines;

        public VCenterTests()
        {
            // The culture is fixed so the stored date windows parse, and strings such as "4.8 GHz"
            // or "1.23 GB" format, the same way on every machine.
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
        }

        public void Dispose()
        {
            // Stops polling so one test's workers don't keep calling Handle during the next test.
            vCenterController.Cancel();
        }

        /// <summary>
        /// Records every reported type in order, so tests can check the last one, and ignores the
        /// error object.
        /// </summary>
        private void Handle(VirtualMachine[] machines, object error, ErrorMessageType type)
        {
            lock (_types)
            {
                _types.Add(type);
                if (type == ErrorMessageType.Success)
                {
                    _machines = machines;
                }
            }
        }

        /// <summary>
        /// Checks the condition every 50 ms and fails once 30 seconds pass; the result is keyed by
        /// Name, so ToDictionary throws if two machines share one.
        /// </summary>
        private Dictionary<string, VirtualMachine> WaitFor(Func<VirtualMachine[], bool> ready)
        {
            var until = DateTime.Now.AddSeconds(30);
            while (_machines == null || !ready(_machines))
            {
                Assert.True(DateTime.Now < until, "No Success from the vCenter controller.");
                Thread.Sleep(50);
            }
            return _machines.ToDictionary(m => m.Name);
        }

        private Dictionary<string, VirtualMachine> Collect(PollingSettings polling)
        {
            Assert.Null(vCenterController.GetDataFromServer(Settings, Handle, polling, false));
            // Waits until at least one machine exists and every running one has IOPS above zero;
            // stopped machines are not waited for.
            var result = WaitFor(machines => machines.Length > 0 && machines.Where(m => m.IsRunning).All(m => m.IOPS > 0));
            // Either worker may report Success before the other is done: the performance worker with no
            // machines yet, the property worker while the figures are still being added up.
            Thread.Sleep(200);
            return result;
        }

        [Fact]
        public void TestsTheConnection()
        {
            Exception exception;

            Assert.False(vCenterController.TestConnection(new ConnectionSettings("localhost", "administrator", "wrong", null, null), 1000, out exception));
            Assert.IsType<UnauthorizedAccessException>(exception);
            // The reserved .invalid domain never resolves, so this case gives a WebException
            // rather than an authorization failure.
            Assert.False(vCenterController.TestConnection(new ConnectionSettings("vcenter.invalid", "administrator", "vmware", null, null), 1000, out exception));
            Assert.IsType<WebException>(exception);
            Assert.True(vCenterController.TestConnection(Settings, 1000, out exception));
            Assert.Null(exception);
        }

        [Fact]
        public void DiscoversTheValidMachinesWithTheirHardware()
        {
            Assert.Null(vCenterController.GetDataFromServer(Settings, Handle, new PollingSettings(false, false, 1000, 1000), true));
            var machines = WaitFor(m => true);

            // template01 has no disks, so it is left out. CPU: cores times hz (web01), the larger of
            // limit and reservation (db01), cores times hz for a reservation of 0 (old01) or a limit
            // of -1 (build01). Disks: guest disks in bytes, or virtual disks in KB (build01).
            var expected = new Dictionary<string, double[]>
            {
                { "web01", new double[] { 4096, 4800, 10485760, 6291456, 1 } },
                { "db01", new double[] { 8192, 3000, 157286400, 73400320, 1 } },
                { "old01", new double[] { 2048, 2400, 41943040, 31457280, 0 } },
                { "build01", new double[] { 512, 3000, 31457280, 31457280, 1 } }
            };
            // Both key sets are sorted so that only their contents are compared, not the order the
            // controller returns them in.
            Assert.Equal(expected.Keys.OrderBy(k => k), machines.Keys.OrderBy(k => k));
            foreach (var pair in expected)
            {
                var vm = machines[pair.Key];
                // Values are compared in the order RAM, CPU, HDD, UsedHDD, then 1 or 0 for
                // running.
                Assert.Equal(pair.Value, new[] { vm.RAM, vm.CPU, vm.HDD, vm.UsedHDD, vm.IsRunning ? 1 : 0 });
            }
            Assert.Equal("Ubuntu Linux (64-bit)", machines["web01"].OS);
            Assert.Equal(ErrorMessageType.Success, _types.Last());
        }

        [Fact]
        public void CollectsDiskAndNetworkLoadAndFollowsSettingsAndCancel()
        {
            var machines = Collect(new PollingSettings(false, false, 1000, 200));

            // web01 does 10 reads and 30 writes per 20 s, receives 50 KBps and sends 25 KBps.
            Assert.Equal(2, machines["web01"].IOPS, 1);
            Assert.Equal(50, machines["web01"].NetInTraffic, 1);
            Assert.Equal(25, machines["web01"].NetOutTraffic, 1);
            Assert.Equal(10, machines["db01"].IOPS, 1);
            // build01's received counter has no data (-1); its other figures keep their window.
            Assert.Equal(new double[] { 1, 0, 20 }, new[] { machines["build01"].IOPS, machines["build01"].NetInTraffic, machines["build01"].NetOutTraffic });
            // old01 is not running, so it gets no disk load.
            Assert.Equal(0, machines["old01"].IOPS);
            Assert.Equal(1800, machines["web01"].PefData.IOPS.Seconds);
            Assert.Equal("localhost", vCenterController.GetRunningHost());

            vCenterController.UpdateSettings(new PollingSettings(true, false, 1000, 200), new ConnectionSettings("LOCALHOST", "administrator", "vmware", null, null));
            // The host is returned as it was given, with its casing.
            Assert.Equal("LOCALHOST", vCenterController.GetRunningHost());
            // A window longer than 1800 seconds shows that a further poll was merged after the
            // settings changed.
            WaitFor(m => m.Single(vm => vm.Name == "web01").PefData.IOPS.Seconds > 1800);
            Assert.Equal(2, machines["web01"].IOPS, 1);

            vCenterController.Cancel();
            // Cancel is reported through the callback as the last type.
            Assert.Equal(ErrorMessageType.DataRetrivalCanceled, _types.Last());
        }

        [Fact]
        public void StoresFiguresAndMergesThemIntoTheNextCollection()
        {
            // web01's figures from an earlier run: 10 IOPS over 1000 s.
            File.WriteAllText(DataFile, "<vmlist><vm Guid=\"4210a3c6-5e1b-4f7a-9c2d-0b1e2f3a4b51\" IOPSVal=\"10000\" IOPSSec=\"01/01/2020 00:00:00-01/01/2020 00:16:40;\" NetInVal=\"0\" NetInSec=\"\" NetOutVal=\"0\" NetOutSec=\"\" /></vmlist>");
            vCenterController.StatistcDataMaxSize = 10;

            var machines = Collect(new PollingSettings(false, true, 1000, 200));
            // The stored 10000 operations over 1000 s plus 2 IOPS over 1800 s gives 13600 / 2800,
            // about 4.857.
            Assert.Equal((10000 + 2 * 1800) / 2800.0, machines["web01"].IOPS, 3);
            vCenterController.Cancel();
            // Saved after Cancel, so the file holds the merged totals from this run.
            vCenterController.SaveDataToFile();

            var document = new XmlDocument();
            document.Load(DataFile);
            var saved = document.DocumentElement.ChildNodes.Cast<XmlElement>().ToDictionary(e => e.GetAttribute("Guid"));
            Assert.Equal(3, saved.Count);
            // The earlier window stays first, with the new one after it.
            Assert.StartsWith("01/01/2020 00:00:00-01/01/2020 00:16:40;", saved["4210a3c6-5e1b-4f7a-9c2d-0b1e2f3a4b51"].GetAttribute("IOPSSec"));
            // 10000 + 2 * 1800 = 13600.
            Assert.Equal("13600", saved["4210a3c6-5e1b-4f7a-9c2d-0b1e2f3a4b51"].GetAttribute("IOPSVal"));
            Assert.Equal("36000", saved["4210d9f4-8b4e-4cad-af5a-3e4b5c6d7e84"].GetAttribute("NetOutVal"));

            // db01's stored window is the one its history gives again: replaced, not added.
            _machines = null;
            // Had db01's window been added a second time, its total would double over a doubled
            // window, but six decimal places of 10 confirm that the window was replaced.
            Assert.Equal(10, Collect(new PollingSettings(false, true, 1000, 200))["db01"].IOPS, 6);
            File.Delete(DataFile);
        }

        [Fact]
        public void DescribesMachinesWithTheirUnits()
        {
            Assert.Null(vCenterController.GetDataFromServer(Settings, Handle, new PollingSettings(false, false, 1000, 1000), true));
            var machines = WaitFor(m => true);

            // 4096 / 1024 gives 4 GB, 4800 / 1000 gives 4.8 GHz, and 10485760 / 1024 / 1024 gives
            // 10 GB.
            Assert.Equal("web01  Ubuntu Linux (64-bit)  4 GB RAM, 4.8 GHz CPU, 10 GB HDD", machines["web01"].ToString());
            Assert.Equal("512 MB RAM, 3 GHz CPU, 30 GB HDD", machines["build01"].Description);
            // 1.2345 divided by 1024 does not give 1.23, so the conversion factor is not applied
            // to the value shown.
            Assert.Equal("1.23 GB", machines["build01"].ConvertValue(1.2345, "MB", "GB", 1024));
            // Null and zero both give an empty string rather than "0 GB".
            Assert.Equal(string.Empty, machines["build01"].ConvertValue(null, "MB", "GB", 1024));
            Assert.Equal(string.Empty, machines["build01"].ConvertValue(0, "MB", "GB", 1024));
        }
    }
}
