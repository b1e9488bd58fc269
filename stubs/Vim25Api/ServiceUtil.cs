// Stand-in for the ServiceUtil helper of VMware's vSphere Web Services client: it answers property
// queries from the stand-in inventory of the connection instead of a vCenter property collector.
using System;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Vim25Api
{
    public class ServiceUtil
    {
        private readonly SvcConnection _connection;

        public ServiceUtil(SvcConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Returns every managed object of each type asked for (typeinfo[i][0]) with the property
        /// paths that follow the type name.
        /// </summary>
        public ObjectContent[] GetContentsRecursively(ManagedObjectReference collector, ManagedObjectReference root, string[][] typeinfo, bool recurse)
        {
            // The collector, root and recurse arguments are ignored here: every element of the
            // asked type anywhere in the inventory is returned, whereas the SDK helper walks the
            // inventory from root through the property collector.
            return typeinfo.SelectMany(info => _connection.Inventory.SelectNodes("//" + info[0]).Cast<XmlElement>().Select(node => new ObjectContent
            {
                obj = new ManagedObjectReference { type = info[0], Value = node.GetAttribute("id") },
                propSet = info.Skip(1).Select(path => new DynamicProperty { name = path, val = GetValue(node, path) }).ToArray()
            })).ToArray();
        }

        /// <summary>
        /// Returns the performance manager's properties: "perfCounter" and "historicalInterval".
        /// </summary>
        public ObjectContent[] GetObjectProperties(ManagedObjectReference collector, ManagedObjectReference mobj, string[] properties)
        {
            var inventory = _connection.Inventory;
            return new[]
            {
                new ObjectContent
                {
                    // Any property other than perfCounter gets the interval list, and mobj is only
                    // echoed back; the SDK helper returns the named properties of mobj from the
                    // server.
                    obj = mobj,
                    propSet = properties.Select(name => new DynamicProperty
                    {
                        name = name,
                        val = name == "perfCounter"
                            ? (object)inventory.SelectNodes("counter").Cast<XmlElement>().Select(c => new PerfCounterInfo
                            {
                                key = Int(c, "key"),
                                groupInfo = new ElementDescription { key = c.GetAttribute("group") },
                                nameInfo = new ElementDescription { key = c.GetAttribute("name") },
                                rollupType = (PerfSummaryType)Enum.Parse(typeof(PerfSummaryType), c.GetAttribute("rollup"))
                            }).ToArray()
                            : inventory.SelectNodes("interval").Cast<XmlElement>().Select(i => new PerfInterval
                            {
                                samplingPeriod = Int(i, "samplingPeriod"),
                                length = Int(i, "length"),
                                level = i.HasAttribute("level") ? Int(i, "level") : 0,
                                levelSpecified = i.HasAttribute("level")
                            }).ToArray()
                    }).ToArray()
                }
            };
        }

        public object GetDynamicProperty(ManagedObjectReference mor, string propertyName)
        {
            return GetObjectProperties(null, mor, new[] { propertyName })[0].propSet[0].val;
        }

        private static object GetValue(XmlElement node, string path)
        {
            switch (path)
            {
                case "vm":
                    return node.SelectNodes("VirtualMachine").Cast<XmlElement>().Select(vm => new ManagedObjectReference { type = "VirtualMachine", Value = vm.GetAttribute("id") }).ToArray();
                case "hardware.cpuInfo.hz":
                    return Long(node, "hz");
                case "name":
                case "config.uuid":
                case "config.guestFullName":
                    return node.GetAttribute(path.Substring(path.LastIndexOf('.') + 1));
                case "runtime.powerState":
                    return (VirtualMachinePowerState)Enum.Parse(typeof(VirtualMachinePowerState), node.GetAttribute("powerState"));
                case "config.hardware.memoryMB":
                    return Int(node, "memoryMB");
                case "config.hardware.numCPU":
                    return Int(node, "numCPU");
                case "config.hardware.device":
                    return node.SelectNodes("virtualDisk").Cast<XmlElement>().Select(d => (VirtualDevice)new VirtualDisk { capacityInKB = Long(d, "capacityInKB") }).ToArray();
                case "config.cpuAllocation":
                    return new ResourceAllocationInfo
                    {
                        limit = node.HasAttribute("cpuLimit") ? Long(node, "cpuLimit") : 0,
                        limitSpecified = node.HasAttribute("cpuLimit"),
                        reservation = node.HasAttribute("cpuReservation") ? Long(node, "cpuReservation") : 0,
                        reservationSpecified = node.HasAttribute("cpuReservation")
                    };
                case "guest.disk":
                    return node.SelectNodes("guestDisk").Cast<XmlElement>().Select(d => new GuestDiskInfo { capacity = Long(d, "capacity"), freeSpace = Long(d, "freeSpace") }).ToArray();
                default:
                    return null;
            }
        }

        internal static int Int(XmlElement node, string attribute)
        {
            return int.Parse(node.GetAttribute(attribute), CultureInfo.InvariantCulture);
        }

        private static long Long(XmlElement node, string attribute)
        {
            return long.Parse(node.GetAttribute(attribute), CultureInfo.InvariantCulture);
        }
    }
}
