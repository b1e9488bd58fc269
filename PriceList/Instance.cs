/*
 * Models a priceable cloud instance built from an XML config node, and converts USD prices into a
 * configured local currency. The Instance constructor reads the name and type attributes, then
 * hands each child element to the limit or selection loader. It keeps RootNode so GetBasePrice can
 * later query it by XPath, preferring a direct price attribute and otherwise taking the cheapest
 * location price. Budget items are kept per provider in lists that GetTotalPrice sums.
 * CurrencyProvider loads currency ratios from a separate XML file when it is built, selects the
 * one matching the current culture, and uses that ratio and culture to compute and format local
 * prices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using PriceList.Budget;
using TalvoTra.Core;

namespace PriceList
{
    public enum InstanceType : int
    {
        Compute = 0,
        Storage = 1
    }

    public enum OperatingSystem : int
    {
        Linux = 0,
        Windows = 1
    }

    public enum FailureReason : int
    {
        NoError = 0,
        BeyondLimits = 1,
        SystemNotSupported = 2
    }

    /// <summary>
    /// Holds both limits read from the config and usage values set from outside (traffic, storage,
    /// transactions, location); Clone copies all of them so a copy can be edited separately.
    /// </summary>
    public class Instance : ICloneable
    {
        private const string LogContext = "Instance";
        private readonly Logging _log = new Logging();

        /// <summary>
        /// Defaults to NoError, the zero value, and is carried over by Clone.
        /// </summary>
        public FailureReason ProviderSearchFailure { get; set; }

        public List<OperatingSystem> SupportedSystems
        {
            get { return _supportedSystems; }
        }

        public Dictionary<string, List<BudgetItem>> BudgetItems
        {
            get { return _budgetItems; }
        }

        public string Name
        {
            get; set;
        }

        public double? Memory
        {
            get; set;
        }

        public double? StorageSpace
        {
            get; set;
        }

        public double? Cpu
        {
            get; set;
        }

        public OperatingSystem System
        {
            get; set;
        }

        public InstanceType Type
        {
            get; set;
        }

        public double NetworkTrafficIn
        {
            get; set;
        }

        public double NetworkTrafficOut
        {
            get; set;
        }

        public string Location
        {
            get; set;
        }

        public double PerUnitStorage
        {
            get; set;
        }

        public double Transactions
        {
            get; set;
        }

        /// <summary>
        /// Set only by the XmlNode constructor and by Clone; GetBasePrice throws while it is null.
        /// </summary>
        public XmlNode RootNode
        {
            get; private set;
        }

        public bool DefaultInstance
        {
            get; set;
        }

        private readonly List<OperatingSystem> _supportedSystems = new List<OperatingSystem>();
        private readonly Dictionary<string, List<BudgetItem>> _budgetItems = new Dictionary<string, List<BudgetItem>>();

        /// <summary>
        /// Seeds one empty list for each of the three provider keys, so those keys can be indexed
        /// without a missing-key check; any other key given to the BudgetItems indexer throws
        /// KeyNotFoundException.
        /// </summary>
        public Instance()
        {
            BudgetItems.Add(Provider.Amazon, new List<BudgetItem>());
            BudgetItems.Add(Provider.Azure, new List<BudgetItem>());
            BudgetItems.Add(Provider.Rackspace, new List<BudgetItem>());
        }

        /// <summary>
        /// Attributes are read first, then children in document order. RootNode is kept because
        /// GetBasePrice queries it later, so instances made with the parameterless constructor have
        /// no base price.
        /// </summary>
        public Instance(XmlNode node) : this()
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }

            RootNode = node;
            _log.Debug(LogContext, "Creating a new instance");

            if (node.Attributes != null)
            {
                if (node.Attributes["name"] != null)
                {
                    Name = node.Attributes["name"].Value.Trim();
                }

                if (node.Attributes["type"] != null)
                {
                    // Parsing ignores case, so "storage" yields Storage, and a value matching no
                    // member makes Enum.Parse throw ArgumentException. Without the attribute, Type
                    // stays Compute, the zero value.
                    Type = (InstanceType)Enum.Parse(typeof(InstanceType), node.Attributes["type"].Value.Trim(), true);
                }
            }
            
            _log.Debug(LogContext, string.Format("{0} ({1})", Name, Type));

            // Unknown children only log a warning; non-element children such as XML comments also
            // reach the default branch.
            foreach (XmlNode childNode in node.ChildNodes)
            {
                switch (childNode.Name)
                {
                    case "limits":
                        LoadLimits(childNode);
                        break;
                    case "selections":
                        LoadSelections(childNode);
                        break;

                    case "perunit":
                        LoadPerUnit(childNode);
                        break;
                    default:
                        _log.Warning(LogContext, "Configuration error: child Node " + childNode.Name + " not recognized.");
                        break;
                }
            }
        }

        /// <summary>
        /// Sums PricePerMonth over the provider's items and counts unpriced items as 0, e.g. items
        /// priced 10, null and 2.5 give 12.5.
        /// </summary>
        public double GetTotalPrice(string providerName)
        {
            if (BudgetItems[providerName].Count == 0)
            {
                return 0;
            }

            return BudgetItems[providerName].Sum(bi => bi.PricePerMonth ?? 0);
        }

        /// <summary>
        /// Dispatches on Type: Compute looks up the price for the current System value, and any
        /// other type is priced as storage.
        /// </summary>
        public double GetBasePrice()
        {
            if (RootNode == null)
            {
                throw new InvalidOperationException("Instance not loaded from config.");
            }

            var nav = RootNode.CreateNavigator();

            if (Type == InstanceType.Compute)
            {
                return GetComputeBasePrice(nav);
            }

            return GetStorageBasePrice(nav);
        }

        private double GetStorageBasePrice(XPathNavigator nav)
        {
            // Only the first perunit child whose type attribute is exactly "Storage" is used.
            var selectedNode = nav.SelectSingleNode("perunit[@type='Storage']");

            if (selectedNode == null)
            {
                throw new InvalidOperationException("perunit, type=Storage item is missing.");
            }

            if (selectedNode.HasAttributes)
            {
                // A non-empty price attribute on the node wins over any per-location price. It is
                // parsed with invariant culture, so the config must use a dot separator such as
                // "0.15".
                var priceString = selectedNode.GetAttribute("price", string.Empty);

                if (!string.IsNullOrEmpty(priceString))
                {
                    return double.Parse(priceString, CultureInfo.InvariantCulture);
                }
            }

            // The navigator is moved onto the selected node so the relative locations/location
            // path in GetBasePriceLocation resolves beneath it.
            nav = selectedNode.CreateNavigator();

            var price = GetBasePriceLocation(nav);

            if (!price.HasValue)
            {
                throw new InvalidDataException("Configuration file does not contain prices for the selected instance.");
            }

            return price.Value;
        }

        private double GetComputeBasePrice(XPathNavigator nav)
        {
            // The enum formats as its member name, e.g. Windows gives system[@name='Windows'].
            // XPath matching is case-sensitive, unlike the Enum.Parse in LoadSelections, so the
            // config name must use the member's casing.
            var selectedNode = nav.SelectSingleNode(string.Format("selections/selection[@type='System']/system[@name='{0}']", this.System));

            if (selectedNode == null)
            {
                throw new NotSupportedException("The selected system is not supported");
            }

            // Same precedence as the storage lookup: the node's price attribute first, then the
            // cheapest location.
            if (selectedNode.HasAttributes)
            {
                var priceString = selectedNode.GetAttribute("price", string.Empty);

                if (!string.IsNullOrEmpty(priceString))
                {
                    return double.Parse(priceString, CultureInfo.InvariantCulture);
                }
            }

            nav = selectedNode.CreateNavigator();

            var price = GetBasePriceLocation(nav);

            if (!price.HasValue)
            {
                throw new InvalidDataException("Configuration file does not contain prices for the selected instance.");
            }

            return price.Value;
        }

        /// <summary>
        /// Returns the lowest price among location children that have a non-empty price attribute,
        /// or null when none do; e.g. prices 0.12, 0.10 and 0.15 give 0.10, and locations without a
        /// price are skipped.
        /// </summary>
        private static double? GetBasePriceLocation(XPathNavigator nav)
        {
            var locationNodes = nav.Select("locations/location");

            double? value = null;

            foreach (XPathNavigator location in locationNodes)
            {
                var priceString = location.GetAttribute("price", string.Empty);
                if (!string.IsNullOrEmpty(priceString))
                {
                    var price = double.Parse(priceString, CultureInfo.InvariantCulture);

                    // The first parsed price seeds the minimum, and later prices replace it only
                    // when lower.
                    if (!value.HasValue)
                    {
                        value = price;
                    }
                    else
                    {
                        if (value > price)
                        {
                            value = price;
                        }
                    }

                }
            }

            return value;
        }

        /// <summary>
        /// Iterating an XmlNode walks its child nodes. Each recognized element's text is parsed as
        /// an invariant-culture double, so "2.5" sets 2.5 and a malformed value throws
        /// FormatException; a repeated element overwrites the earlier value.
        /// </summary>
        private void LoadLimits(XmlNode node)
        {
            foreach (XmlNode limitNode in node)
            {
                switch (limitNode.Name.Trim())
                {
                    case "cpu":
                        Cpu = double.Parse(limitNode.InnerText.Trim(), CultureInfo.InvariantCulture);
                        break;
                    case "memory":
                        Memory = double.Parse(limitNode.InnerText.Trim(), CultureInfo.InvariantCulture);
                        break;
                    case "hdd":
                        StorageSpace = double.Parse(limitNode.InnerText.Trim(), CultureInfo.InvariantCulture);
                        break;
                    default:
                        _log.Warning(LogContext, "Configuration error: child Node " + limitNode.Name + " not recognized.");
                        break;
                }
            }
        }

        private void LoadSelections(XmlNode node)
        {
            foreach (XmlNode selectionsNode in node.ChildNodes)
            {
                // Only selection elements with type "System" are read, and every other child is
                // logged as a warning.
                if (selectionsNode.Name == "selection" && selectionsNode.Attributes != null)
                {
                    if (selectionsNode.Attributes["type"].Value == "System")
                    {
                        foreach (XmlNode systemNode in selectionsNode.ChildNodes)
                        {
                            if (systemNode.Attributes != null)
                            {
                                // Names are parsed ignoring case; a name matching no
                                // OperatingSystem member throws ArgumentException, and a repeated
                                // name is added again.
                                var os = (OperatingSystem)Enum.Parse(typeof(OperatingSystem), systemNode.Attributes["name"].Value.Trim(), true);
                                _supportedSystems.Add(os);
                            }
                        }
                    }
                    else
                    {
                        _log.Warning(LogContext, "Invalid tag in selection: " + selectionsNode.Name);
                    }
                }
                else
                {
                    _log.Warning(LogContext, "Invalid tag in selections: " + selectionsNode.Name);
                }
            }
        }

        private void LoadPerUnit(XmlNode node)
        {
        }
        
        /// <summary>
        /// Null limits format as empty text, e.g. "Small (Compute,  GHz,  GB RAM,  GB Storage)"
        /// when no limits were loaded.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} ({1}, {2} GHz, {3} GB RAM, {4} GB Storage)", Name, Type, Cpu, Memory, StorageSpace);
        }

        /// <summary>
        /// Builds a new Instance field by field. The budget lists and supported systems are new
        /// lists holding the same elements, so adding or removing entries on the clone leaves the
        /// original untouched, but the BudgetItem objects and RootNode are shared.
        /// </summary>
        public object Clone()
        {
            var clone = new Instance();

            // Clearing drops the three seeded provider lists, so the clone gets exactly the
            // source's keys, including any added later.
            clone.BudgetItems.Clear();
            foreach (var key in BudgetItems.Keys)
            {
                clone.BudgetItems.Add(key, BudgetItems[key].ToList());
            }

            clone.Cpu = Cpu;
            clone.DefaultInstance = DefaultInstance;
            clone.Location = Location;
            clone.Memory = Memory;
            clone.Name = Name;
            clone.NetworkTrafficIn = NetworkTrafficIn;
            clone.NetworkTrafficOut = NetworkTrafficOut;
            clone.PerUnitStorage = PerUnitStorage;
            clone.ProviderSearchFailure = ProviderSearchFailure;
            clone.RootNode = RootNode;
            clone.StorageSpace = StorageSpace;
            // SupportedSystems has no setter, so its contents are replaced in place.
            clone.SupportedSystems.Clear();
            clone.SupportedSystems.AddRange(SupportedSystems);
            clone.System = System;
            clone.Transactions = Transactions;
            clone.Type = Type;

            return clone;
        }
    }

    /// <summary>
    /// Holds the currencies read when it is built and one selected currency. The selection starts
    /// as the current culture's match and changes only through SetSelectedCurrency.
    /// </summary>
    public class CurrencyProvider
    {
        private readonly string _configFilePath;
        private PriceListCurrency _selectedCurrency;

        public List<PriceListCurrency> PriceListCurrencies
        {
            get { return _priceListCurrencies; }
        }
        private readonly List<PriceListCurrency> _priceListCurrencies = new List<PriceListCurrency>();

        /// <summary>
        /// Keeps outside code from creating a provider without loading a config file.
        /// </summary>
        private CurrencyProvider()
        {
        }

        public CurrencyProvider(string path)
        {
            // A whitespace-only path is rejected with ArgumentNullException.
            if (string.IsNullOrEmpty(path.Trim()))
            {
                throw new ArgumentNullException("path");
            }

            // if file does not exist, assume relative path
            if (!File.Exists(path))
            {
                // Only the file name is kept and looked up next to the executing assembly, so
                // "cfg\prices.xml" becomes prices.xml in the assembly's directory.
                _configFilePath = Path.Combine(
                Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), //<-- Location of executing assembly 
                Path.GetFileName(path));
            }
            else
            {
                _configFilePath = path;
            }

            if (!File.Exists(_configFilePath))
            {
                throw new FileNotFoundException(string.Format("{0}: {1}", "Configuration file not found:", _configFilePath));
            }

            var document = new XmlDocument();
            // With no resolver, the document loads without fetching external DTDs or entities.
            document.XmlResolver = null;
            document.Load(_configFilePath);
            LoadCurrencies(document);
            // The currencies must be loaded before this call, since the selection searches
            // _priceListCurrencies.
            _selectedCurrency = GetCultureLocalCurrency();
        }

        public PriceListCurrency GetCultureLocalCurrency()
        {
            // Matches on the current culture's IETF tag such as "de-DE", and falls back to
            // PriceListCurrency.Default instead of returning null.
            return _priceListCurrencies.FirstOrDefault(cur => cur.CultureName == CultureInfo.CurrentCulture.IetfLanguageTag) 
                ?? PriceListCurrency.Default;
        }

        public void SetSelectedCurrency(string cultureName)
        {
            try
            {
                // First throws InvalidOperationException when nothing matches. It is rethrown with
                // a config-specific message and the original as inner exception, and the previous
                // selection stays unchanged.
                _selectedCurrency = _priceListCurrencies.First(cur => cur.CultureName == cultureName);
            }
            catch (InvalidOperationException e)
            {
                throw new InvalidOperationException("Required culture does not have any defined currency in the configuration.", e);
            }
        }

        public PriceListCurrency GetLocalCurrency()
        {
            return _selectedCurrency;
        }

        private void LoadCurrencies(XmlDocument document)
        {
            if (document.DocumentElement == null)
            {
                throw new InvalidDataException("Pricelist is not valid. DocumentElement is missing.");
            }

            // The absolute path expects a talvotra root with currencies/currency entries; if there
            // are none, nothing is loaded.
            var curencyNodes = document.DocumentElement.SelectNodes("/talvotra/currencies/currency");

            if (curencyNodes != null)
                foreach (XmlNode node in curencyNodes)
                {
                    // Entries lacking the culture or the ratio attribute are skipped silently. The
                    // ratio is parsed with invariant culture, so "0.92" means 0.92 and a malformed
                    // value throws.
                    if (node.Attributes != null && node.Attributes["culture"] != null &&
                        node.Attributes["ratio"] != null)
                    {
                        var currency = new PriceListCurrency
                        {
                            CultureName = node.Attributes["culture"].Value.Trim(), 
                            Ratio = double.Parse(
                                node.Attributes["ratio"].Value.Trim(), 
                                CultureInfo.InvariantCulture)
                        };

                        _priceListCurrencies.Add(currency);
                    }

                }
        }

        /// <summary>
        /// Multiplies by the selected currency's ratio, e.g. ratio 0.9 turns 10 USD into 9.
        /// </summary>
        public double GetLocalPrice(double priceInUsd)
        {
            var currency = GetLocalCurrency();
            return currency.Ratio * priceInUsd;
        }

        public string GetLocalPriceString(double priceInUsd)
        {
            var currency = GetLocalCurrency();
            var localPrice = currency.Ratio * priceInUsd;

            // When the current culture differs from the currency's culture, the number keeps the
            // current culture's style but takes the currency's own symbol. That symbol goes before
            // the amount if the currency culture puts it first, and after it with a space
            // otherwise.
            if (!CultureInfo.CurrentCulture.Name.Equals(currency.GetCulture().Name))
            {
                // The UI culture has a different currency then the one in the price config

                var r = new RegionInfo(CultureInfo.CurrentCulture.Name);

                // E.g. showing 9 in en-US for a de-DE currency: "$9.00" loses its "$" to give
                // "9.00". De-DE formats "9,00 €" with the symbol not at index 0, so the result is
                // "9.00 €".
                var amount = localPrice.ToString("c", CultureInfo.CurrentCulture).Replace(r.CurrencySymbol, "").Trim();
                
                r = new RegionInfo(currency.GetCulture().Name);

                var currencyFormatted = localPrice.ToString("c", currency.GetCulture());

                var symbolIndex = currencyFormatted.IndexOf(r.CurrencySymbol);

                if (symbolIndex == 0)
                {
                    return string.Format("{0}{1}", r.CurrencySymbol, amount);
                }
                else
                {
                    return string.Format("{0} {1}", amount, r.CurrencySymbol);
                }
            }

            // With matching cultures, the price is plainly currency-formatted in the currency's
            // culture.
            return localPrice.ToString("c", currency.GetCulture());
        }

        /// <summary>
        /// The culture is made specific first because RegionInfo needs a region, e.g. "de" becomes
        /// "de-DE" and yields "EUR".
        /// </summary>
        public string GetIsoCurrencySymbol(string cultureName)
        {
            var culture = CultureInfo.CreateSpecificCulture(cultureName);
            var regionInfo = new RegionInfo(culture.Name);
            return regionInfo.ISOCurrencySymbol;
        }

        /// <summary>
        /// Same lookup as GetIsoCurrencySymbol but returns the display symbol, e.g. "€" for
        /// "de-DE".
        /// </summary>
        public string GetCurrencySymbol(string cultureName)
        {
            var culture = CultureInfo.CreateSpecificCulture(cultureName);
            var regionInfo = new RegionInfo(culture.Name);
            return regionInfo.CurrencySymbol;
        }
    }
}
