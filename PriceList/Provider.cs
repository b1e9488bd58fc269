using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.Xml.XPath;
using System;
using System.Linq;
using TalvoTra.Core;
using PriceList.Budget;

namespace PriceList
{
	public class Provider
	{
		/// <summary>
		/// Log context for this type.
		/// </summary>
		private const string LogContext = "Provider";

		/// <summary>
		/// Instances supported by the current provider.
		/// </summary>
		private readonly List<Instance> _instances = new List<Instance>();

		/// <summary>
		/// Common budget items for all instances, such as traffic and storage.
		/// </summary>
		private readonly List<BudgetItem> _commonBudgetItems = new List<BudgetItem>();

		/// <summary>
		/// Logging object.
		/// </summary>
		private readonly Logging _log = new Logging();

		/// <summary>
		/// Reference to the provider XML node.
		/// </summary>
		private readonly XmlNode _providerXmlNode;

		public List<Instance> Instances
		{
			get
			{
				return _instances;
			}
		}

		public static string Amazon
		{
			get
			{
				return "Amazon";
			}
		}

		public static string Rackspace
		{
			get
			{
				return "Rackspace";
			}
		}

		public static string Azure
		{
			get
			{
				return "Azure";
			}
		}

		/// <summary>
		/// Provider name.
		/// </summary>
		public string Name { get; set; }

		public string DisplayName { get; set; }

		public Provider(XmlNode node)
		{
			if (node == null)
			{
				throw new ArgumentNullException("node");
			}

			if (node.Attributes != null && node.Attributes["name"] != null)
			{
				Name = node.Attributes["name"].Value.Trim();
			}

			if (node.Attributes != null && node.Attributes["displayName"] != null)
			{
				DisplayName = node.Attributes["displayName"].Value.Trim();
			}

			_providerXmlNode = node;

			LoadInstances(node);
		}

		/// <summary>
		/// Returns the lowest price matching the partial instance requirement for the provider.
		/// </summary>
		/// <param name="desired">Desired instance specifications. Require basic specs to be set and name.</param>
		/// <returns>
		/// Returns the cheapest instance, with all required information for pricing.
		/// The ProviderName is set to this provider. The name of the instance is set to the name of the cheapest instance found.
		/// If no instance is found, the desired instance is returned with its ProviderSearchFailure set.
		/// </returns>
		public Instance GetInstance(Instance desired)
		{
			// A null spec on an instance means that dimension has no limit. Type must match
			// exactly.
			var instancesWithRequestedSpecs = _instances.Where(instance =>
				(instance.Cpu == null || desired.Cpu <= instance.Cpu) &&
				(instance.Memory == null || desired.Memory <= instance.Memory) &&
				(instance.StorageSpace == null || desired.StorageSpace <= instance.StorageSpace) &&
				(instance.Type == desired.Type)).ToList();

			if (instancesWithRequestedSpecs.Count == 0)
			{
				desired.ProviderSearchFailure = FailureReason.BeyondLimits;
				return desired;
			}

			var instancesWithSystem = instancesWithRequestedSpecs;
			// The operating system filter applies only to compute instances.
			if (desired.Type == InstanceType.Compute)
			{
				instancesWithSystem = instancesWithRequestedSpecs.Where(instance => instance.SupportedSystems.Contains(desired.System)).ToList();
			}

			if (instancesWithSystem.Count == 0)
			{
				desired.ProviderSearchFailure = FailureReason.SystemNotSupported;
				return desired;
			}

			// The request's usage figures are copied onto the shared cached instances before
			// pricing, because GetBasePrice and the budget items read them.
			instancesWithSystem.ForEach(s =>
				{
					s.System = desired.System;
					s.Location = desired.Location;
					s.NetworkTrafficIn = desired.NetworkTrafficIn;
					s.NetworkTrafficOut = desired.NetworkTrafficOut;
					s.PerUnitStorage = desired.PerUnitStorage;
					s.Transactions = desired.Transactions;
				});

			instancesWithSystem.Sort(delegate(Instance x, Instance y)
				{
					return x.GetBasePrice().CompareTo(y.GetBasePrice());
				});

			// A clone is returned so the caller's later changes do not touch this provider's
			// cached instance.
			return (Instance)instancesWithSystem[0].Clone();
		}

		public override string ToString()
		{
			return Name;
		}

		/// <summary>
		/// Rebuilds this provider's budget list for the instance: common items first, then the
		/// instance's own perunit and selection items.
		/// </summary>
		public void LoadBudgetItems(Instance instance)
		{
			if (instance.RootNode == null)
				throw new InvalidOperationException("Instance data were not loaded from config file.");

			//reset pricing
			instance.BudgetItems[Name].Clear();

			LoadCommonPricing(_providerXmlNode, instance);

			var instanceNav = instance.RootNode.CreateNavigator();

			// Read PerUnit type items

			var options = instanceNav.Select("perunit");

			foreach (XPathNavigator option in options)
			{
				var item = BudgetItemsFactory.Factory.CreateItem(option, instance);
				instance.BudgetItems[Name].Add(item);
			}
			// Read Selections type items

			var selectionOptions = instanceNav.Select("selections/selection");

			foreach (XPathNavigator selectionOption in selectionOptions)
			{
				var item = BudgetItemsFactory.Factory.CreateItem(selectionOption, instance);
				instance.BudgetItems[Name].Add(item);
			}
		}

		/// <summary>
		/// Gets all the instances for this provider and loads them.
		/// </summary>
		/// <param name="providerNode">Current provider node from config file.</param>
		private void LoadInstances(XmlNode providerNode)
		{
			// Selects below this provider's own node, so a provider without a name, or sharing
			// one, loads its own instances.
			XmlNodeList instances = providerNode.SelectNodes("instances/instance");

			if (instances != null)
			{
				foreach (XmlNode instanceNode in instances)
				{
					_instances.Add(new Instance(instanceNode));
				}
			}
		}

		/// <summary>
		/// Load pricing and costs that are for all instances. Such as network traffic out.
		/// </summary>
		/// <param name="providerNode">Provider node.</param>
		private void LoadCommonPricing(XmlNode providerNode, Instance instance)
		{
			_commonBudgetItems.Clear();

			var commonNode = providerNode.CreateNavigator().SelectSingleNode("common");

			if (commonNode == null)
				return;

			var perUnitNodes = commonNode.SelectChildren("perunit", string.Empty);

			foreach (XPathNavigator node in perUnitNodes)
			{
				if (!node.HasAttributes)
				{
					_log.Warning(LogContext, "Provider {0} - common pricing - perunit missing attributes.", Name);
					continue;
				}

				var item = BudgetItemsFactory.Factory.CreateItem(node, instance);

				// Add it to the specific instance list as well.
				instance.BudgetItems[Name].Add(item);
			}
		}

		/// <summary>
		/// Parses the node to check if a price is specified. If the price is location dependent,
		/// tries to find the first node for the current location and returns it's price.
		/// </summary>
		/// <param name="nav">Nav position.</param>
		/// <param name="isLocationDependent">Returns true if the price is location dependent.</param>
		/// <remarks>
		/// Only gets one navigator location-dependent navigator. First pass in allNodes
		/// and then use the result for further calls with only desired node.
		/// </remarks>
		/// <param name="location"></param>
		/// <returns></returns>
		public static double? GetLocationAwarePrice(XPathNavigator nav, string location, out bool isLocationDependent)
		{
			isLocationDependent = false;
			string priceString;
			// A flat price attribute on the node takes precedence over any per-location prices.
			if (nav.HasAttributes)
			{
				if (!string.IsNullOrEmpty(priceString = nav.GetAttribute("price", string.Empty)))
				{
					return double.Parse(priceString, CultureInfo.InvariantCulture);
				}
			}

			// Only a location whose name matches exactly is used. There is no fallback to another
			// location.
			var locationNode = nav.SelectSingleNode(string.Format("locations/location[@name='{0}']", location));
			if (locationNode != null)
			{
				var priceAttribute = locationNode.GetAttribute("price", string.Empty);
				if (!string.IsNullOrEmpty(priceAttribute))
				{
					isLocationDependent = true;
					return double.Parse(priceAttribute, CultureInfo.InvariantCulture);
				}
			}

			return null;
		}

		/// <summary>
		/// Iterates the provider pricelist and calculates the average price per small instance.
		/// </summary>
		/// <returns>Average price for small insnaces in this list.</returns>
		internal double GetAveragePrice()
		{
			var smallInstanceCounter = 0;
			double avgInstancePrice = 0;

			// Each compute instance counts once, using the mean of its Linux and Windows prices.
			// When only one system is supported, that price alone is used.
			foreach (var instance in this.Instances.Where(i => i.Type == InstanceType.Compute))
			{
				double sum = 0;
				double counter = 0;

				try
				{
					//Get pricing
					instance.System = OperatingSystem.Linux;
					sum += instance.GetBasePrice();
					counter++;
				}
				catch (NotSupportedException)
				{
					//Not supported
				}

				try
				{
					//Get pricing
					instance.System = OperatingSystem.Windows;
					sum += instance.GetBasePrice();
					counter++;
				}
				catch (NotSupportedException)
				{
					//Not supported
				}

				if (counter != 0)
				{
					avgInstancePrice += sum / counter;
					smallInstanceCounter++;
				}
			}

			if (smallInstanceCounter == 0)
			{
				return 0;
			}
			
			return avgInstancePrice / smallInstanceCounter;
		}
	}
}
