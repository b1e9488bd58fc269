/*
 * Checks ConfigParser and CurrencyProvider against the pricelist.xml beside the test assembly:
 * loading and reloading, lookups of providers and display names, pricing of compute and storage
 * requests with location and tiered traffic prices, reasons a provider cannot serve, average
 * prices, and currency conversion and formatting. Expected totals are written as sums of list
 * prices so each term can be traced. The assembly attribute runs all test classes one after
 * another, so tests that change the current culture or static state such as the trace level do not
 * overlap.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using PriceList;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalvoTra.Tests
{
    public class PriceListTests
    {
        private static readonly string PriceListPath = Path.Combine(AppContext.BaseDirectory, "pricelist.xml");

        private static Instance Compute(double cpu, double memory, PriceList.OperatingSystem system)
        {
            // Same request shape as the example's first one: 100 GB disk in US East with 100 GB in
            // and 200 GB out; only CPU, memory and system vary.
            return new Instance { Type = InstanceType.Compute, Cpu = cpu, Memory = memory, StorageSpace = 100, System = system, Location = "US East", NetworkTrafficIn = 100, NetworkTrafficOut = 200 };
        }

        [Fact]
        public void LoadsProvidersLocationsAndDisplayNamesAndReloadsOnce()
        {
            // A temporary copy is edited so the shared price list stays unchanged for the other
            // tests.
            var path = Path.GetTempFileName();
            File.Copy(PriceListPath, path, true);
            var parser = new ConfigParser(path);

            Assert.Equal(new[] { "Amazon", "Azure", "Rackspace" }, parser.Providers.Select(p => p.Name));
            Assert.Equal(new[] { "Small", "Large", "S3" }, parser.Providers[0].Instances.Select(i => i.Name));
            Assert.Equal(new[] { "US East", "EU West" }, parser.Locations);

            File.WriteAllText(path, File.ReadAllText(path).Replace("price=\"61.2\"", "price=\"70\""));
            parser.Reload();

            // Reload replaces the lists rather than adding to them, so the counts stay 3 and 2.
            Assert.Equal(3, parser.Providers.Count);
            Assert.Equal(2, parser.Locations.Count);
            // Each Amazon compute instance averages its two location prices, (70 + 87.84) / 2 =
            // 78.92 for the edited one and 297.6 for Large, and these average to 188.26; the S3
            // storage instance is left out, hence the division by 2.
            Assert.Equal(((70 + 87.84) / 2 + (244.8 + 350.4) / 2) / 2, parser.GetAveragePrice("Amazon"), 6);
            File.Delete(path);
        }

        [Fact]
        public void FindsProviderByPartOfItsNameAndDisplayNames()
        {
            var parser = new ConfigParser(PriceListPath);

            // Matching ignores case and takes part of the name; no match gives null, and an
            // unknown name is its own display name.
            Assert.Equal("Rackspace", parser.GetProvider("SPACE").Name);
            Assert.Null(parser.GetProvider("google"));
            Assert.Equal("Amazon Web Services", parser.GetDisplayName("Amazon"));
            Assert.Equal("EU West (Ireland)", parser.GetDisplayName("EU West"));
            Assert.Equal("Unknown", parser.GetDisplayName("Unknown"));
        }

        [Fact]
        public void LoadsAMissingPathFromTheFileOfThatNameBesideTheAssembly()
        {
            var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "pricelist.xml");

            Assert.Equal(3, new ConfigParser(missing).Providers.Count);
            Assert.Equal(3, new CurrencyProvider(missing).PriceListCurrencies.Count);
        }

        [Fact]
        public void PricesComputeServerAcrossProviders()
        {
            var parser = new ConfigParser(PriceListPath);

            var result = parser.GetInstancePricing(Compute(2, 3, PriceList.OperatingSystem.Windows));

            Assert.Equal(FailureReason.NoError, result.ProviderSearchFailure);
            Assert.Equal("Large", result.Name);
            // Amazon: Large Windows in US East, the first GB out free, 199 GB at 0.12.
            Assert.Equal(350.4 + 199 * 0.12, result.GetTotalPrice("Amazon"), 6);
            // Azure: Medium; below its first tier (5 GB) traffic out costs the base price.
            Assert.Equal(175.2 + 5 * 0.15 + 195 * 0.12, result.GetTotalPrice("Azure"), 6);
            // Rackspace: 4GB Server, traffic in and out at flat and per-location prices.
            Assert.Equal(233.6 + 100 * 0.08 + 200 * 0.18, result.GetTotalPrice("Rackspace"), 6);
            // Items come in the order traffic in, traffic out, system; traffic in adds nothing to
            // the Amazon and Azure totals above, while Rackspace charges 100 × 0.08.
            Assert.Equal(new[] { "NetworkTrafficIn", "NetworkTrafficOut", "System" }, result.BudgetItems["Azure"].Select(b => b.TypeName));
            Assert.Equal("Windows", result.BudgetItems["Azure"][2].Value);
        }

        [Fact]
        public void PricesStorageAcrossProviders()
        {
            var parser = new ConfigParser(PriceListPath);
            var desired = new Instance { Type = InstanceType.Storage, Location = "EU West", PerUnitStorage = 500, Transactions = 1000000, NetworkTrafficIn = 10, NetworkTrafficOut = 20 };

            var result = parser.GetInstancePricing(desired);

            // Traffic out follows the compute case: 19 of Amazon's 20 GB are charged, Azure's
            // first 5 GB cost 0.15 and the rest 0.12, and Rackspace's EU West price is 0.2 against
            // 0.18 in US East.
            Assert.Equal(500 * 0.14 + 1 + 19 * 0.12, result.GetTotalPrice("Amazon"), 6);
            Assert.Equal(500 * 0.15 + 1 + 5 * 0.15 + 15 * 0.12, result.GetTotalPrice("Azure"), 6);
            Assert.Equal(500 * 0.16 + 10 * 0.08 + 20 * 0.2, result.GetTotalPrice("Rackspace"), 6);
        }

        [Fact]
        public void TellsWhyProviderCannotServe()
        {
            var parser = new ConfigParser(PriceListPath);

            // 16 GB is beyond every provider, so the combined result reports BeyondLimits; per
            // provider, 7.6 GB is too large for Amazon, and Rackspace has room but not for
            // Windows.
            Assert.Equal(FailureReason.BeyondLimits, parser.GetInstancePricing(Compute(2, 16, PriceList.OperatingSystem.Linux)).ProviderSearchFailure);
            Assert.Equal(FailureReason.BeyondLimits, parser.GetProvider("Amazon").GetInstance(Compute(2, 7.6, PriceList.OperatingSystem.Windows)).ProviderSearchFailure);
            Assert.Equal(FailureReason.SystemNotSupported, parser.GetProvider("Rackspace").GetInstance(Compute(2, 7.6, PriceList.OperatingSystem.Windows)).ProviderSearchFailure);
            Assert.Equal(FailureReason.NoError, parser.GetProvider("Rackspace").GetInstance(Compute(2, 7.6, PriceList.OperatingSystem.Linux)).ProviderSearchFailure);
        }

        [Fact]
        public void ListsBudgetItemTypes()
        {
            var parser = new ConfigParser(PriceListPath);

            var types = parser.GetBudgetItemsTypes(parser.GetInstancePricing(Compute(1, 1, PriceList.OperatingSystem.Linux)));

            Assert.Equal(new[] { "NetworkTrafficIn", "NetworkTrafficOut", "System" }, types.Keys);
            Assert.Equal(new[] { "Net traffic - In", "Net traffic - Out", "System" }, types.Values);
        }

        [Fact]
        public void AveragesProviderComputePrices()
        {
            var parser = new ConfigParser(PriceListPath);

            // The lowest location price stands for Windows; the 8GB Server runs Linux only.
            Assert.Equal(((61.2 + 87.84) / 2 + (244.8 + 350.4) / 2) / 2, parser.GetAveragePrice("Amazon"), 6);
            // (65.7 + 116.8) / 2 = 91.25, (131.4 + 233.6) / 2 = 182.5 and the 8GB Server's single
            // price 262.8 give 536.55 / 3 = 178.85; an unknown provider averages 0.
            Assert.Equal(((65.7 + 116.8) / 2 + (131.4 + 233.6) / 2 + 262.8) / 3, parser.GetAveragePrice("Rackspace"), 6);
            Assert.Equal(0, parser.GetAveragePrice("Nobody"));
        }

        [Fact]
        public void PricesFollowTheLocationUnlessFlat()
        {
            var parser = new ConfigParser(PriceListPath);
            var desired = Compute(1, 1, PriceList.OperatingSystem.Windows);
            desired.Location = "EU West";

            var result = parser.GetInstancePricing(desired);

            Assert.Equal(95.04, result.BudgetItems["Amazon"].Single(b => b.TypeName == "System").PricePerMonth);
            Assert.Equal(87.6, result.BudgetItems["Azure"].Single(b => b.TypeName == "System").PricePerMonth);
            Assert.Equal(200 * 0.2, result.BudgetItems["Rackspace"].Single(b => b.TypeName == "NetworkTrafficOut").PricePerMonth);
        }

        [Fact]
        public void OverageTiersPriceEveryUnitWhateverTheCulture()
        {
            var path = Path.GetTempFileName();
            // Traffic in has an empty overages list and traffic out two tiers, 0 to 10.5 at 0.1
            // and above that at 0.05; under de-DE, whose decimal separator is a comma, these must
            // still read as 10.5 and 0.1.
            File.WriteAllText(path, @"<talvotra><pricelist><provider name=""Amazon""><common>
                <perunit type=""NetworkTrafficIn"" price=""1""><overages /></perunit>
                <perunit type=""NetworkTrafficOut"" price=""1""><overages><overage min=""0"" max=""10.5"" price=""0.1"" /><overage min=""10.5"" price=""0.05"" /></overages></perunit>
                </common><instances><instance name=""Only"" type=""Compute""><selections><selection type=""System""><system name=""Linux"" price=""0"" /></selection></selections></instance></instances>
                </provider></pricelist></talvotra>");
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var desired = Compute(1, 1, PriceList.OperatingSystem.Linux);
                desired.NetworkTrafficOut = 10.75;

                var items = new ConfigParser(path).GetInstancePricing(desired).BudgetItems["Amazon"];

                // An empty overages list makes traffic in cost nothing despite its price of 1.
                Assert.Equal(0, items[0].PricePerMonth);
                // 10.75 GB splits into 10.5 GB at 0.1 and 0.25 GB at 0.05: 1.05 + 0.0125 = 1.0625,
                // so the fraction is priced too.
                Assert.Equal(10.5 * 0.1 + 0.25 * 0.05, items[1].PricePerMonth.Value, 9);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
                File.Delete(path);
            }
        }

        [Fact]
        public void ConvertsAndFormatsCurrencies()
        {
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var currencies = new CurrencyProvider(PriceListPath);
                Assert.Equal(new[] { "en-US", "de-DE", "en-GB" }, currencies.PriceListCurrencies.Select(c => c.CultureName));
                Assert.Equal("de-DE", currencies.GetLocalCurrency().CultureName);
                // The de-DE rate in the list turns 100 into 92.
                Assert.Equal(92, currencies.GetLocalPrice(100), 6);
                // 100.54347826 × 0.92 is just under 92.5 and is formatted to two decimals,
                // matching 92.5 in de-DE currency format.
                Assert.Equal(92.5.ToString("c", CultureInfo.CurrentCulture), currencies.GetLocalPriceString(100.54347826));

                CultureInfo.CurrentCulture = new CultureInfo("en-US");
                currencies.SetSelectedCurrency("de-DE");
                // With en-US current and de-DE selected, the number keeps en-US separators while
                // the symbol and its place come from de-DE; en-GB then converts 100 to 79.
                Assert.Equal("92.00 €", currencies.GetLocalPriceString(100));
                currencies.SetSelectedCurrency("en-GB");
                Assert.Equal("£79.00", currencies.GetLocalPriceString(100));
                Assert.Throws<InvalidOperationException>(() => currencies.SetSelectedCurrency("fr-FR"));

                Assert.Equal("€", currencies.GetCurrencySymbol("de"));
                Assert.Equal("GBP", currencies.GetIsoCurrencySymbol("en-GB"));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
