using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using TalvoTra.Core;
using PriceList.Budget;

namespace PriceList
{
	/// <summary>
	/// Parses an XML pricelist configuration file.
	/// </summary>
	public class ConfigParser
	{
		/// <summary>
		/// Pricelist file.
		/// </summary>
		private readonly string _configFilePath;

		/// <summary>
		/// Logging object.
		/// </summary>
		private readonly Logging _log = new Logging();

		/// <summary>
		/// Log context for this type.
		/// </summary>
		private const string LogContext = "Instance";

		/// <summary>
		/// Display names configured in the XML.
		/// </summary>
		private readonly Dictionary<string, string> _configuredDisplayNames = new Dictionary<string, string>();

		/// <summary>
		/// Supported pricelist providers.
		/// </summary>
		private readonly List<Provider> _providers = new List<Provider>();

		/// <summary>
		/// Locations supported by the pricelist.
		/// </summary>
		private readonly List<string> _locations = new List<string>();

		/// <summary>
		/// Returns the supported locations by the current pricelist.
		/// </summary>
		public List<string> Locations
		{
			get
			{
				return _locations;
			}
		}

		/// <summary>
		/// Returns all the pricelist providers in the current pricelist XML.
		/// </summary>
		public List<Provider> Providers
		{
			get
			{
				return _providers;
			}
		}

		private ConfigParser() { }

		/// <summary>
		/// Initialises the pricelist parser and loads the default instance data if one was passed.
		/// </summary>
		/// <param name="path">Pricelist file path.</param>
		public ConfigParser(string path)
		{
			// Only a blank path is rejected here. A null path throws on Trim before this check
			// runs.
			if (string.IsNullOrEmpty(path.Trim()))
			{
				throw new ArgumentNullException("path");
			}

			//Relative path?
			if (!File.Exists(path))
			{
				// Try to fix the path, try with the executing directory in folder first.					
				_configFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), Path.GetFileName(path));
			}
			else
			{
				_configFilePath = path;
			}

			Reload();
		}

		/// <summary>
		/// Reloads instance prices from a configuration file. Useful if the instance price list requires updating.
		/// </summary>
		public void Reload()
		{
			// The private constructor can leave the path unset, which is why this check exists.
			if (string.IsNullOrEmpty(_configFilePath))
				throw new InvalidOperationException("Path to the configuration file not set.");

			if (!File.Exists(_configFilePath))
				throw new FileNotFoundException(string.Format("{0}: {1}", "Configuration file not found:", _configFilePath));

			var doc = new XmlDocument();
			// Definitions load before providers. What an earlier load read is cleared first, so
			// the lists hold the file's content once.
			doc.Load(_configFilePath);

			_configuredDisplayNames.Clear();
			_locations.Clear();
			_providers.Clear();

			LoadDefinitions(doc);

			LoadProviders(doc);
		}

		/// <summary>
		/// Returns a pricelist provider based on a substring of its name. It's non case sensitive.
		/// </summary>
		/// <param name="substring">Provider name substring. For example to find Amazon you can use: amazon, AMAZON, maz, AmAzOn, etc.</param>
		/// <returns></returns>
		public Provider GetProvider(string substring)
		{
			// Returns the first provider in file order whose name contains the substring. Short
			// substrings may match more than one provider.
			return _providers.FirstOrDefault(provider => provider.Name.ToLowerInvariant().Contains(substring.ToLowerInvariant()));
		}

		/// <summary>
		/// Returns a nicer display name if configured in the pricelist. If not available, it will return the value that was passed in.
		/// </summary>
		/// <param name="value">Internal budget item name, or string value for nice display name.</param>
		/// <returns></returns>
		public string GetDisplayName(string value)
		{
			string displayName;
			// Falls back to the value itself, so callers always receive a non-null string when
			// given a non-null key.
			return _configuredDisplayNames.TryGetValue(value, out displayName) ? displayName : value;
		}

		/// <summary>
		/// Returns the lowest price for the desired instance specification.
		/// </summary>
		/// <param name="desired">
		/// Desired instance specifications. Require everything except provider and name to be set.
		/// </param>
		/// <returns>
		/// Returns the cheapest instance, with all required information for pricing.
		/// The ProviderName is set to the provider that has the cheapest price. The name
		/// of the instance is set to the name of the cheapest instance found.
		/// </returns>
		/// <exception cref="System.InvalidOperationException">
		/// If there aren't any providers to search in, or if there were no valid entries
		/// for the requested instance.
		/// </exception>
		public Instance GetInstancePricing(Instance desired)
		{
			// Despite the name, the first matched provider's instance becomes the carrier for
			// every provider's budget items. The instances are not compared by price here.
			Instance bestInstancePrice = null;

			var matchedInstances = new List<Instance>();

			foreach (var provider in Providers)
			{
				var partialInstance = provider.GetInstance(desired);

				// Providers that fail the search are skipped silently. Their failure reason is not
				// passed back to the caller.
				if (partialInstance.ProviderSearchFailure == FailureReason.NoError)
				{
					// Get the budget items for the partial instance for
					// apples to apples comparison.
					provider.LoadBudgetItems(partialInstance);

					matchedInstances.Add(partialInstance);
				}
			}

			if (matchedInstances.Count > 0)
			{
				bestInstancePrice = matchedInstances[0];

				// Make a budget item and pricing item for everything we have matched
				// from all the providers.
				for (var i = 1; i < matchedInstances.Count; i++)
				{
					foreach (var item in matchedInstances[i].BudgetItems.Keys)
					{
						// This merges by provider-name key. It assumes the first instance's
						// BudgetItems already has a list for every key the others contain.
						bestInstancePrice.BudgetItems[item].AddRange(matchedInstances[i].BudgetItems[item]);
					}
				}
			}

			if (bestInstancePrice == null)
				return desired;

			return bestInstancePrice;
		}

		/// <summary>
		/// Maps each budget item type to its display name across all providers. The first provider
		/// to list a type decides its display name.
		/// </summary>
		public Dictionary<string, string> GetBudgetItemsTypes(Instance instance)
		{
			var budgetItemsTypes = new Dictionary<string, string>();

			foreach (var provider in Providers)
			{
				// Expects the instance to have a budget list under every provider name, otherwise
				// the indexer throws.
				foreach (var budgetItem in instance.BudgetItems[provider.Name])
				{
					if (!budgetItemsTypes.ContainsKey(budgetItem.TypeName))
					{
						budgetItemsTypes.Add(budgetItem.TypeName, budgetItem.DisplayName);
					}
				}
			}

			return budgetItemsTypes;
		}

		/// <summary>
		/// Reads the pricelist definitions from the config document.
		/// </summary>
		/// <param name="document">XML document used to read the pricelist configuration.</param>
		private void LoadDefinitions(XmlDocument document)
		{
			if (document.DocumentElement == null)
			{
				throw new InvalidDataException("Pricelist is not valid. DocumentElement is missing.");
			}

			var definitionsNode = document.DocumentElement.SelectSingleNode("/talvotra/definitions");

			//Any definitions to load?
			if (definitionsNode != null)
			{
				//Iterate within the haystack and see what definitions we have
				foreach (XmlNode definition in definitionsNode.ChildNodes)
				{
					if (definition.Name == "displayNames")
					{
						LoadDisplayNames(definition);
					}
					else if (definition.Name == "locations")
					{
						string name;
						foreach (var navigator in definition.CreateNavigator().Select("location"))
						{
							var xPathNavigator = navigator as XPathNavigator;
							// Locations without a non-empty name attribute are skipped.
							if (xPathNavigator != null && xPathNavigator.HasAttributes && !string.IsNullOrEmpty((name = xPathNavigator.GetAttribute("name", string.Empty))))
							{
								_locations.Add(name);
							}
						}
					}
					else
					{
						_log.Warning(LogContext, "Unsupported tag in definitions: " + definition.Name);
					}
				}
			}
		}

		/// <summary>
		/// Reads the pricelist itself from the config document.
		/// </summary>
		/// <param name="document">XML document used to read the pricelist configuration.</param>
		private void LoadProviders(XmlDocument document)
		{
			if (document.DocumentElement == null)
			{
				throw new InvalidDataException("Pricelist is not valid. DocumentElement is missing.");
			}

			var pricelistNode = document.DocumentElement.SelectSingleNode("/talvotra/pricelist");

			// Any providers?
			if (pricelistNode != null)
			{
				//Iterate the providers
				foreach (XmlNode node in pricelistNode.ChildNodes)
				{
					//Deal with the haystack
					if (node.Name == "provider")
					{
						// Each provider parses its own instances while it is being constructed.
						var provider = new Provider(node);
						_providers.Add(provider);
					}
				}
			}
		}

		/// <summary>
		/// Parses all configured display names in the pricelist.
		/// </summary>
		/// <param name="displayNames">XML node.</param>
		private void LoadDisplayNames(XmlNode displayNames)
		{
			foreach (XmlNode displayName in displayNames)
			{
				if (displayName.Attributes != null && (displayName.Attributes["data"] != null && displayName.Attributes["value"] != null))
				{
					// Add throws on a duplicate data key.
					_configuredDisplayNames.Add(displayName.Attributes["data"].Value, displayName.Attributes["value"].Value);
				}
			}
		}

		/// <summary>
		/// Returns the average price for the instances defined for a specific provider.
		/// </summary>
		/// <param name="providerName">Provider name.</param>
		/// <returns>Average price for this provider, based on pricelist configuration</returns>
		public double GetAveragePrice(string providerName)
		{
			var provider = this.Providers.FirstOrDefault(p => p.Name == providerName);

			if (provider == null)
			{
				// An unknown provider name yields 0 and not an exception.
				return 0;
			}
			
			return provider.GetAveragePrice();
		}
	}
}
