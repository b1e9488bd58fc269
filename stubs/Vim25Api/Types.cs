// Stand-in for the data types of VMware's vSphere Web Services client (Vim25Api): only the types
// and fields that TalvoTra.VMware reads, named as it reads them.
using System;

namespace Vim25Api
{
    public class ManagedObjectReference
    {
        public string type;
        public string Value;
    }

    public class ServiceContent
    {
        public ManagedObjectReference propertyCollector;
        public ManagedObjectReference perfManager;
    }

    public class ObjectContent
    {
        public ManagedObjectReference obj;
        public DynamicProperty[] propSet;
    }

    public class DynamicProperty
    {
        public string name;
        public object val;
    }

    public enum VirtualMachinePowerState
    {
        poweredOff,
        poweredOn,
        suspended
    }

    public class GuestDiskInfo
    {
        public long capacity;
        public long freeSpace;
    }

    /// <summary>
    /// Empty in this stub; the vSphere API's VirtualDevice carries members such as key and
    /// deviceInfo.
    /// </summary>
    public class VirtualDevice
    {
    }

    public class VirtualDisk : VirtualDevice
    {
        public long capacityInKB;
    }

    public class ResourceAllocationInfo
    {
        public long limit;
        public bool limitSpecified;
        public long reservation;
        public bool reservationSpecified;
    }

    public class ElementDescription
    {
        public string key;
    }

    public enum PerfSummaryType
    {
        average,
        maximum,
        minimum,
        latest,
        summation,
        none
    }

    public class PerfCounterInfo
    {
        public int key;
        public ElementDescription nameInfo;
        public ElementDescription groupInfo;
        public PerfSummaryType rollupType;
    }

    public class PerfInterval
    {
        public int samplingPeriod;
        public int length;
        public int level;
        public bool levelSpecified;
    }

    public class PerfMetricId
    {
        public int counterId;
        public string instance;
    }

    public class PerfQuerySpec
    {
        public ManagedObjectReference entity;
        public DateTime startTime;
        public bool startTimeSpecified;
        public DateTime endTime;
        public bool endTimeSpecified;
        public int maxSample;
        public bool maxSampleSpecified;
        public PerfMetricId[] metricId;
        public int intervalId;
        public bool intervalIdSpecified;
        public string format;
    }

    public class PerfEntityMetricBase
    {
        public ManagedObjectReference entity;
    }

    public class PerfEntityMetricCSV : PerfEntityMetricBase
    {
        public string sampleInfoCSV;
        public PerfMetricSeriesCSV[] value;
    }

    public class PerfMetricSeriesCSV
    {
        public PerfMetricId id;
        public string value;
    }

    public delegate void QueryPerfCompletedEventHandler(object sender, QueryPerfCompletedEventArgs e);

    /// <summary>
    /// Derives from EventArgs alone here, with no Error or Cancelled; a generated web service
    /// proxy's completion arguments derive from AsyncCompletedEventArgs, whose Result rethrows the
    /// call's error.
    /// </summary>
    public class QueryPerfCompletedEventArgs : EventArgs
    {
        public QueryPerfCompletedEventArgs(PerfEntityMetricBase[] result)
        {
            Result = result;
        }

        public PerfEntityMetricBase[] Result { get; private set; }
    }
}
