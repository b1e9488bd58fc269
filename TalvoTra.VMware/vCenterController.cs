/*
 * Connects to a vCenter SDK endpoint, collects virtual machine inventory and performance figures
 * on thread-pool workers, and keeps the results in a list that can be saved to an XML file. Static
 * methods act on one shared controller: GetDataFromServer creates or reuses it and connects, then
 * StartDataRetriving queues a properties worker and, outside discovery, a performance worker. A
 * shared counter tracks the running workers, and the worker that finishes last reports the valid
 * machines through the response handler. The static _syncObj lock guards the machine list and the
 * handler calls. Cancellation sets a flag that also notifies the handler at once.
 */
#region Using

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

using System.Xml;

using Vim25Api;

using TalvoTra.Core;

#endregion

namespace TalvoTra.VMware
{
	public class vCenterController : IDisposable
	{
		#region Private variables

		/// <summary>
		/// Controller instance that the static methods act on; GetDataFromServer replaces or reuses
		/// it.
		/// </summary>
		static vCenterController _controller = null;

		/// <summary>
		/// Saved statistics file under the common application data folder; every read and write of
		/// it holds _syncFileAccess.
		/// </summary>
		string _dataStoreFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"ValteMex\TalvoTra\VMPerfData.xml");
		object _syncFileAccess = new object();

		const int _hddUnitStep = 1024;
		const string _logContext = "vCenterController";

		static Logging _log = null;

		/// <summary>
		/// Number of workers still running; it changes only through Interlocked, so both workers
		/// can test it for zero.
		/// </summary>
		long _threadsCount;
		List<VirtualMachine> _vmList = new List<VirtualMachine>();
		SvcConnection _svcConnection;
		ServiceUtil _util;
		/// <summary>
		/// Property paths requested for each VirtualMachine object; CreateVMs and CalculateCPU read
		/// them back by the same paths.
		/// </summary>
		string[] _properties = new string[] {
			"name", 
			"config.uuid",
			"config.guestFullName",
			"runtime.powerState",
			"config.hardware.memoryMB",
			"config.hardware.numCPU",
			"config.hardware.device",
			"config.cpuAllocation",
			"guest.disk"
		};
		/// <summary>
		/// Host properties: the CPU clock used by CalculateCPU, and the VM references used to match
		/// machines to their host.
		/// </summary>
		string[] _hostProperties = new string[] {
			"hardware.cpuInfo.hz",
			"vm"
		};

		VMResponceHandler _vmResponse;
		bool _isIPValidated;

		bool _canceleationPending;

		/// <summary>
		/// Shared static lock guarding the cancellation flag, the machine list, the property query
		/// and the handler calls.
		/// </summary>
		internal static object _syncObj = new object();

		PerformanceHelper _perfHelper;
		#endregion

		#region Property

		/// <summary>
		/// Created lazily under _syncObj, so concurrent first callers share one instance.
		/// </summary>
		public static Logging Log {
			get {
				lock (_syncObj) {
					if (_log == null) {
						_log = new Logging();
					}
				}
				return _log;
			}
		}

		public static int StatistcDataMaxSize {
			get;
			set;
		}

		public PollingSettings PollingSettings {
			get;
			private set;
		}

		public ConnectionSettings ConnectionSettings {
			get;
			private set;
		}

		public bool CanceleationPending {
			get { 
				lock (_syncObj) {
					return _canceleationPending;
				}
			}
			// Setting the flag to true calls the handler at once, with no result and
			// DataRetrivalCanceled, while the lock is held.
			set {
				lock (_syncObj) {
					_canceleationPending = value;
					if (_canceleationPending && _vmResponse != null) {
						_vmResponse(null, null, ErrorMessageType.DataRetrivalCanceled);
					}
				}
			}
		}

		#endregion

		#region Static Methodes

		/// <summary>
		/// The session is disconnected in the finally block on every outcome. Any exception from
		/// validating, connecting or disconnecting is returned through exception, and the result is
		/// true only when none occurred.
		/// </summary>
		public static bool TestConnection(ConnectionSettings connectionSettings, int timeout, out Exception exception)
		{
			exception = null;
			SvcConnection svcConnection = new SvcConnection("ServiceInstance");
			try {
				try {
					ValidateIPAddress(connectionSettings);
					svcConnection.Connect(string.Format("https://{0}/sdk", connectionSettings.Host), connectionSettings.Username, connectionSettings.Password, connectionSettings.ProxyUsername, connectionSettings.ProxyPassword, timeout);
				}
				finally {
					svcConnection.Disconnect();
				}
			}
			catch (Exception ex) {
				exception = ex;
			}

			return exception == null;
		}
		/// <summary>
		/// Empty string when no controller exists or it has no connection settings.
		/// </summary>
		public static string GetRunningHost()
		{
			if (_controller != null && _controller.ConnectionSettings != null) {
				return _controller.ConnectionSettings.Host;
			}
			return string.Empty;
		}
		/// <summary>
		/// Outside discovery, the old controller is cancelled and disposed, which saves its data,
		/// before a new one is built. Discovery reuses any existing controller and clears its
		/// cancel flag. Returns the connection exception, or null once retrieval has started.
		/// </summary>
		public static Exception GetDataFromServer(ConnectionSettings connectionSettings, VMResponceHandler vmResponse, PollingSettings pollingSettings, bool isDiscover)
		{
			if (!isDiscover) {
				if (_controller != null) {
					Cancel();
					_controller.Dispose();
				}
				_controller = new vCenterController(pollingSettings, connectionSettings);
			}
			else {
				if (_controller == null) {
					_controller = new vCenterController(pollingSettings, connectionSettings);
				}
				_controller.CanceleationPending = false;
			}

			bool isConnected = false;
			try {
				isConnected = _controller.Connect();
			}
			catch (Exception ex) {
				Log.Error(_logContext, string.Format("{0}\n{1}", "Connection faild during getting Data from Server", ex.ToString()));
				return ex;
			}

			if (isConnected) {
				_controller.StartDataRetriving(vmResponse, isDiscover);
			}
			return null;
		}
		public static void Cancel()
		{
			try {
				if (_controller != null) {
					_controller.CanceleationPending = true;
				}
			}
			catch (Exception ex) {
				Log.Error(_logContext, string.Format("{0}\n{1}", "Cannot Cancel data retreiving", ex.ToString()));
			}
		}
		public static void UpdateSettings(PollingSettings pollingSettings, ConnectionSettings connSettings)
		{
			try {
				if (_controller != null) {
					_controller.UpdatePollingConnectionSettings(pollingSettings, connSettings);
				}
			}
			catch (Exception ex) {
				Log.Error(_logContext, string.Format("{0}\n{1}", "Cannot upadte settings", ex.ToString()));
			}
		}
		static void ValidateIPAddress(ConnectionSettings connectionSettings)
		{
			try {
				IPAddress ip = null;
				if (IPAddress.TryParse(connectionSettings.Host, out ip)) {
					if (ip.AddressFamily == AddressFamily.InterNetworkV6) {
						if (!Regex.IsMatch(connectionSettings.Host, @"^\[.*\]")) {
							connectionSettings.Host = string.Format("[{0}]", connectionSettings.Host);
						}
					}
				}
			}
			catch (Exception ex) {
				Log.Error(_logContext, string.Format("{0}\n{1}", "Cannot validate ip address to support IPv6", ex.ToString()));
			}
		}

		public static void SaveDataToFile()
		{
			if (_controller != null) {
				_controller.SaveData();
			}
		}
		#endregion

		#region Constructors

		public vCenterController(PollingSettings polingSettings, ConnectionSettings connectionSettings)
		{
			PollingSettings = polingSettings;
			ConnectionSettings = connectionSettings;
		}
		#endregion

		#region public methodes

		/// <summary>
		/// Validation runs once per controller. The method either returns true or lets the
		/// exception from Connect propagate to the caller.
		/// </summary>
		public bool Connect()
		{
			if (!_isIPValidated) {
				ValidateIPAddress(ConnectionSettings);
				_isIPValidated = true;
			}

			// A reused controller closes its earlier session first, unless the performance helper
			// polls on it.
			if (_perfHelper == null && IsConnected()) {
				_svcConnection.Disconnect();
			}
			_svcConnection = new SvcConnection("ServiceInstance");
			_svcConnection.Connect(string.Format("https://{0}/sdk", ConnectionSettings.Host), ConnectionSettings.Username, ConnectionSettings.Password, ConnectionSettings.ProxyUsername, ConnectionSettings.ProxyPassword, PollingSettings.TimeOut);
			// Rebuilt for each new connection; the workers use both _svcConnection and _util.
			_util = new ServiceUtil(_svcConnection);
			return true;
		}
		public bool Disconnect()
		{
			if (_svcConnection.State == SvcConnection.ConnectionState.Connected) {
				_svcConnection.Disconnect();
			}

			return true;
		}

		public bool IsConnected()
		{
			if (_svcConnection != null && _svcConnection.State == SvcConnection.ConnectionState.Connected) {
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Null arguments keep the current settings. Polling resumes on an existing performance
		/// helper when the resulting settings have RunPolling set.
		/// </summary>
		public void UpdatePollingConnectionSettings(PollingSettings pollSettings, ConnectionSettings connSettings)
		{
			if (pollSettings != null) {
				PollingSettings = pollSettings;
			}
			if (connSettings != null) {
				ConnectionSettings = connSettings;
			}
			if (PollingSettings.RunPolling && _perfHelper != null) {
				_perfHelper.ContinueDataPolling();
			}
		}

		#endregion

		#region private methodes

		#region data saving
		/// <summary>
		/// Returns an empty list when storing is off or no file exists. Size is compared in
		/// megabytes: with StatistcDataMaxSize at 5, a 6 MB file (6,291,456 bytes) is deleted and
		/// nothing is loaded. Nodes that CreateVMFromNode maps to null are skipped.
		/// </summary>
		List<VirtualMachine> GetStoredData()
		{
			var list = new List<VirtualMachine>();
			if (PollingSettings != null && PollingSettings.UseDataStoring) {
				lock (_syncFileAccess) {
					if (File.Exists(_dataStoreFileName)) {
						FileInfo info = new FileInfo(_dataStoreFileName);
						//File with stored statistics data is too large
						if ((info.Length / 1024d / 1024d) > StatistcDataMaxSize) {
							File.Delete(_dataStoreFileName);
							return list;
						}
						XmlDocument doc = new XmlDocument();
						doc.Load(_dataStoreFileName);
						VirtualMachine vm;
						foreach (XmlNode node in doc.DocumentElement.ChildNodes) {
							vm = VirtualMachine.CreateVMFromNode(node);
							if (vm != null) {
								list.Add(vm);
							}
						}
					}
				}
			}
			return list;
		}


		/// <summary>
		/// Writes only running machines. A node whose Guid attribute matches the machine is updated
		/// in place; otherwise a new node is appended, under a new vmlist root when no file exists.
		/// Errors are logged, not thrown.
		/// </summary>
		void SaveData()
		{
			try {
				if (PollingSettings != null && PollingSettings.UseDataStoring) {
					// The workers add machines and figures under _syncObj, so it is held while the
					// list is walked; it is taken first, as CallAction's callback may save too.
					lock (_syncObj) lock (_syncFileAccess) {
						XmlDocument doc = new XmlDocument();
						XmlElement rootElement = null;
						if (File.Exists(_dataStoreFileName)) {
							doc.Load(_dataStoreFileName);
							rootElement = doc.DocumentElement;
						}
						else {
							rootElement = doc.CreateElement("vmlist");
							doc.AppendChild(rootElement);
						}

						XmlNode node;
						foreach (var vm in _vmList.Where((VirtualMachine v) => { return v.IsRunning; })) {
							node = doc.SelectSingleNode(string.Format("//vmlist/vm[@Guid='{0}']", vm.GUID.ToString()));
							if (node != null) {
								vm.UpdateSerialization(node);
							}
							else {
								rootElement.AppendChild(vm.Serialize(doc));
							}
						}
						doc.Save(_dataStoreFileName);
					}
				}
			}
			catch (Exception ex) {
				Log.Error(_logContext, string.Format("{0}\n{1}", "Cannot save polling data to the file.", ex.ToString()));
			}
		}
		#endregion

		/// <summary>
		/// Does nothing once cancelled. Stored data is loaded only outside discovery and only into
		/// an empty list, so later polls keep the figures already in memory. A load failure is
		/// logged and retrieval still starts.
		/// </summary>
		public void StartDataRetriving(VMResponceHandler vmResponse, bool isDiscover)
		{
			if (!CanceleationPending) {
				try {
					_vmResponse = vmResponse;
					//on discover data will be retrived explicitly from vCenter
					if (!isDiscover && _vmList.Count == 0) {
						_vmList = GetStoredData();
					}
				}
				catch (Exception ex) {
					Log.Error(_logContext, string.Format("{0}\n{1}", "Cannot load file with saved polling data.", ex.ToString()));
				}
				//if not discovering. Discovering doesn't require performance data 
				if (!isDiscover) {
					ThreadPool.QueueUserWorkItem(StartPerformanceRetreiving);
				}
				ThreadPool.QueueUserWorkItem(StartPropertiesRetreiving);
			}
		}

		/// <summary>
		/// Counts itself in before the helper runs; PerfLoadingComplete makes the matching
		/// decrement. The helper is created once and reused by later polls.
		/// </summary>
		void StartPerformanceRetreiving(object fake)
		{
			if (!CanceleationPending) {
				Interlocked.Increment(ref _threadsCount);
				if (_perfHelper == null) {
					_perfHelper = new PerformanceHelper(PerfLoadingComplete, this);
				}
				_perfHelper.GetPerformance(_vmList, _svcConnection, _util);
			}
		}

		/// <summary>
		/// The counter is decremented even when GetVMList throws. If the performance worker has
		/// already finished, the count is zero here and this worker reports Success; otherwise
		/// PerfLoadingComplete reports when that worker ends.
		/// </summary>
		void StartPropertiesRetreiving(object fake)
		{
			try {
				if (!CanceleationPending) {
					Interlocked.Increment(ref _threadsCount);
					try {
						GetVMList();
					}
					finally {
						Interlocked.Decrement(ref _threadsCount);
					}
				}
				if (Interlocked.Read(ref _threadsCount) == 0) {
					CallAction(null, ErrorMessageType.Success);
				}
			}
			catch (Exception ex) {
				Log.Error(_logContext, string.Format("{0}\n{1}", "Cannot get VM properties from server", ex.ToString()));
				CallAction(ex, ErrorMessageType.Error);
			}
		}

		/// <summary>
		/// Reports Success only for an empty message and only when no other worker is counted; a
		/// non-empty message just releases the count.
		/// </summary>
		void PerfLoadingComplete(string message)
		{
			Interlocked.Decrement(ref _threadsCount);
			//it will be in case of discovering. we don't need this thread for discovering. It will produising such message at the first time
			if (string.IsNullOrEmpty(message) && Interlocked.Read(ref _threadsCount) == 0) {
				CallAction(null, ErrorMessageType.Success);
			}
		}
		/// <summary>
		/// Filters to IsVMValid machines and calls the handler while holding _syncObj, so the list
		/// cannot change during the snapshot or the callback. Nothing is reported after
		/// cancellation.
		/// </summary>
		public void CallAction(object error, ErrorMessageType type)
		{
			if (!CanceleationPending) {
				VirtualMachine[] result;
				lock (_syncObj) {
					result = _vmList.Where((VirtualMachine v) => { return v.IsVMValid; }).ToArray();
					_vmResponse(result, error, type);
				}
			}
		}

		/// <summary>
		/// One recursive property-collector query returns both hosts and VMs. Machines are built
		/// host by host, and only when at least one of each came back.
		/// </summary>
		void GetVMList()
		{
			ObjectContent[] objContents = null;
			lock (_syncObj) {
				objContents = _util.GetContentsRecursively(_svcConnection.ServiceContent.propertyCollector, null, new string[][]{
					DataHelper.MakeTypeInfo("HostSystem", _hostProperties),
					DataHelper.MakeTypeInfo("VirtualMachine", _properties)
				}, true);
			}

			if (objContents != null) {
				ObjectContent[] virtualMachines = objContents.Where((ObjectContent vm) => { return vm.obj.type.Equals("VirtualMachine", StringComparison.InvariantCultureIgnoreCase); }).ToArray();
				var hosts = objContents.Where((ObjectContent vm) => { return vm.obj.type.Equals("HostSystem", StringComparison.InvariantCultureIgnoreCase); }).ToArray();
				if (hosts != null && hosts.Count() > 0 && virtualMachines != null && virtualMachines.Count() > 0) {
					foreach (ObjectContent host in hosts) {
						CreateVMs(host, virtualMachines);
					}
				}
			}
		}

		/// <summary>
		/// Matches each VM reference listed by the host to its query result. If one is missing,
		/// First throws, the error is logged and the rest of that host's machines are skipped.
		/// </summary>
		void CreateVMs(ObjectContent host, ObjectContent[] vmList)
		{
			try {
				ManagedObjectReference[] vmsInHost = DataHelper.GetPropertyValue<ManagedObjectReference[]>(host, "vm");
				ObjectContent vm;
				GuestDiskInfo[] disks;
				double hdd;
				double usedHDD;
				VirtualMachine item;
				foreach (ManagedObjectReference hostVM in vmsInHost) {
					vm = vmList.First((resVM) => {
						return resVM.obj.type.Equals(hostVM.type, StringComparison.InvariantCultureIgnoreCase) && resVM.obj.Value.Equals(hostVM.Value, StringComparison.InvariantCultureIgnoreCase);
					});

					// With guest disk data, capacity and used space are summed over the partitions
					// and divided by _hddUnitStep; for example, capacities 2048 and 1024 with free
					// space 1024 and 0 give HDD 3 and UsedHDD 2. Otherwise HDD comes from the
					// configured virtual disks and UsedHDD equals HDD.
					disks = DataHelper.GetPropertyValue<GuestDiskInfo[]>(vm, "guest.disk");
					hdd = -1;
					usedHDD = -1;
					if (disks != null && disks.Count() > 0) {
						hdd = 0;
						usedHDD = 0;
						foreach (GuestDiskInfo part in disks) {
							hdd += part.capacity;
							usedHDD += part.capacity - part.freeSpace;
						}

						hdd = hdd / _hddUnitStep;
						usedHDD = usedHDD / _hddUnitStep;
					}
					else {
						hdd = CalculateHDD(DataHelper.GetPropertyValue<VirtualDevice[]>(vm, "config.hardware.device"));
					}

					item = new VirtualMachine() {
						Name = DataHelper.GetPropertyValue<string>(vm, "name"),
						GUID = new Guid(DataHelper.GetPropertyValue<string>(vm, "config.uuid")),
						RAM = DataHelper.GetPropertyValue<int>(vm, "config.hardware.memoryMB"),
						OS = DataHelper.GetPropertyValue<string>(vm, "config.guestFullName"),
						HDD = hdd,
						UsedHDD = usedHDD < 0 ? hdd : usedHDD,
						CPU = CalculateCPU(host, vm),
						IsRunning = DataHelper.GetPropertyValue<VirtualMachinePowerState>(vm, "runtime.powerState") == VirtualMachinePowerState.poweredOn
					};

					lock (_syncObj) {
						AddVMtoList(item);
					}
				}
			} 
			catch (Exception ex) {
				Log.Error(_logContext, string.Format("{0}\n{1}", "Cannot get properties data for virtual machines", ex.ToString()));
			}
		}

		/// <summary>
		/// An existing entry equal to the new machine takes its values through ImportSettings, so
		/// repeated polls update objects that may carry stored figures; otherwise the machine is
		/// appended.
		/// </summary>
		void AddVMtoList(VirtualMachine vm)
		{
			if (_vmList != null) {
				VirtualMachine tempVM = _vmList.Find((cv) => { return cv.Equals(vm); });

				if (tempVM != null) {
					tempVM.ImportSettings(vm);
				}
				else {
					_vmList.Add(vm);
				}
			}
		}

		/// <summary>
		/// Returns -1 when there is no allocation info. A specified positive limit or reservation
		/// is returned as it is. Otherwise the result is numCPU times the host clock in Hz, divided
		/// by 1,000,000 and rounded away from zero: 2 CPUs at 2,400,000,000 Hz give 4800.
		/// </summary>
		long CalculateCPU(ObjectContent host, ObjectContent vm)
		{
			long result = -1;
			ResourceAllocationInfo allocationInfo = DataHelper.GetPropertyValue<ResourceAllocationInfo>(vm, "config.cpuAllocation");
			if (allocationInfo != null) {
				result = Math.Max(allocationInfo.limit, allocationInfo.reservation);
				if (allocationInfo.reservationSpecified || allocationInfo.limitSpecified) {
					if (result > 0) {
						return result;
					}
				}
				return (long)Math.Round((DataHelper.GetPropertyValue<int>(vm, "config.hardware.numCPU") * DataHelper.GetPropertyValue<long>(host, "hardware.cpuInfo.hz")) / 1000000.0, MidpointRounding.AwayFromZero);
			}
			return result;
		}

		long CalculateHDD(VirtualDevice[] devs)
		{
			// The result is -1 when the device list is null or holds no virtual disk.
			long result = -1;
			if (devs != null) {
				var disks = devs.Where((dv) => { return dv is VirtualDisk; });
				if (disks.Any()) {
					result = 0;
				}
				// Sums capacityInKB over every VirtualDisk; for example, disks of 1,048,576 and
				// 524,288 give 1,572,864.
				foreach (VirtualDevice dev in disks) {
					var virtualDisk = (VirtualDisk)dev;
					result += virtualDisk.capacityInKB;
				}
			}
		
			return result;
		}
		#endregion

		/// <summary>
		/// Disposal saves the current machines through SaveData and does not disconnect.
		/// </summary>
		public void Dispose()
		{
			SaveData();
		}
	}
}
