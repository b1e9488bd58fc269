/*
 * Main fixes the culture and trace level, prices sample requests against the price list, then
 * drives the static vCenterController through connection tests, a discovery and two performance
 * collections, and flushes the log last. Each retrieval goes through Run: its callback stores a
 * successful result in the shared _machines field while Run polls that field until the figures are
 * complete or 30 seconds pass. Each collection is followed by Cancel and then SaveDataToFile.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using PriceList;
using TalvoTra.Core;
using TalvoTra.VMware;

namespace Example
{
    /// <summary>
    /// Runs each job of the libraries once: pricing from the price list, then the vCenter jobs.
    /// Arguments: [price list] [vCenter host] [user] [password].
    /// </summary>
    public static class Program
    {
        private static VirtualMachine[] _machines;

        public static void Main(string[] args)
        {
            // GetLocalCurrency follows the current culture (the tests get de-DE under a German
            // culture), so prices print in the en-GB currency of the price list whatever the
            // machine's settings.
            CultureInfo.CurrentCulture = new CultureInfo("en-GB");
            Logging.SetTraceLevel(TraceLevel.Verbose);
            // Missing arguments take defaults; a price list path that does not exist is loaded
            // from the file of that name beside the assembly.
            var priceListPath = args.Length > 0 ? args[0] : "pricelist.xml";

            PricingJobs(priceListPath);
            VCenterJobs(new ConnectionSettings(args.Length > 1 ? args[1] : "localhost", args.Length > 2 ? args[2] : "administrator", args.Length > 3 ? args[3] : "vmware", null, null));

            // Entries reach the log file only on Flush, so this comes after every job.
            new Logging().Flush();
            Console.WriteLine("Log written to " + Path.GetFullPath(System.Configuration.ConfigurationManager.AppSettings["LogFilePathSeven"]));
        }

        private static void PricingJobs(string priceListPath)
        {
            var parser = new ConfigParser(priceListPath);
            var currencies = new CurrencyProvider(priceListPath);
            Console.WriteLine("Providers: " + string.Join(", ", parser.Providers.Select(p => parser.GetDisplayName(p.Name))));
            Console.WriteLine("Locations: " + string.Join(", ", parser.Locations.Select(parser.GetDisplayName)));
            Console.WriteLine("Prices in {0} ({1})", currencies.GetLocalCurrency().CultureName, currencies.GetCurrencySymbol(currencies.GetLocalCurrency().CultureName));

            PrintPricing(parser, currencies, "Compute: 2 GHz, 3 GB RAM, 100 GB disk, Windows, US East, 100 GB in, 200 GB out", new Instance
            {
                Type = InstanceType.Compute, Cpu = 2, Memory = 3, StorageSpace = 100, System = PriceList.OperatingSystem.Windows,
                Location = "US East", NetworkTrafficIn = 100, NetworkTrafficOut = 200
            });
            PrintPricing(parser, currencies, "Storage: 500 GB, 1000000 transactions, EU West, 10 GB in, 20 GB out", new Instance
            {
                Type = InstanceType.Storage, PerUnitStorage = 500, Transactions = 1000000, Location = "EU West", NetworkTrafficIn = 10, NetworkTrafficOut = 20
            });

            Console.WriteLine();
            Console.WriteLine("Compute: 2 GHz, 7.6 GB RAM, Windows");
            foreach (var provider in parser.Providers)
            {
                // Each provider is asked alone, so each prints its own FailureReason; with the
                // tests' price list Amazon gives BeyondLimits and Rackspace SystemNotSupported.
                var desired = new Instance { Type = InstanceType.Compute, Cpu = 2, Memory = 7.6, StorageSpace = 100, System = PriceList.OperatingSystem.Windows };
                Console.WriteLine("  {0}: {1}", provider.Name, provider.GetInstance(desired).ProviderSearchFailure);
            }

            Console.WriteLine();
            // GetProvider matches part of the name whatever its case, so "space" finds Rackspace;
            // a term matching nothing gives null.
            Console.WriteLine("Provider found by \"space\": " + parser.GetProvider("space").Name);
            foreach (var provider in parser.Providers)
            {
                Console.WriteLine("Average compute price of {0}: {1}", provider.Name, currencies.GetLocalPriceString(parser.GetAveragePrice(provider.Name)));
            }
        }

        private static void PrintPricing(ConfigParser parser, CurrencyProvider currencies, string request, Instance desired)
        {
            Console.WriteLine();
            Console.WriteLine(request);
            var result = parser.GetInstancePricing(desired);
            Console.WriteLine("  Budget item types: " + string.Join(", ", parser.GetBudgetItemsTypes(result).Values));
            foreach (var provider in parser.Providers.Where(p => result.BudgetItems[p.Name].Count > 0))
            {
                Console.WriteLine("  {0}:", parser.GetDisplayName(provider.Name));
                foreach (var item in result.BudgetItems[provider.Name])
                {
                    // A null PricePerMonth prints as a zero price.
                    Console.WriteLine("    {0,-18} {1,-12} {2}", item.DisplayName, item.Value, currencies.GetLocalPriceString(item.PricePerMonth ?? 0));
                }
                // 31 = 18 + 1 + 12, the widths of the name and value columns and the space between
                // them, so the total lines up under the prices.
                Console.WriteLine("    {0,-31} {1}", "Total per month", currencies.GetLocalPriceString(result.GetTotalPrice(provider.Name)));
            }
        }

        private static void VCenterJobs(ConnectionSettings settings)
        {
            Console.WriteLine();
            Exception error;
            var wrong = new ConnectionSettings(settings.Host, settings.Username, settings.Password + "-wrong", null, null);
            // The failed test fills error, whose message is printed after the result.
            Console.WriteLine("Test connection with a wrong password: {0} ({1})", vCenterController.TestConnection(wrong, 5000, out error), error.Message);
            Console.WriteLine("Test connection: {0}", vCenterController.TestConnection(settings, 5000, out error));

            Console.WriteLine("Discovered machines:");
            // With isDiscover true, Run returns as soon as any machine list arrives, without
            // waiting for figures.
            foreach (var vm in Run(settings, new PollingSettings(false, false, 5000, 1000), true))
            {
                Console.WriteLine("  " + vm);
            }

            vCenterController.StatistcDataMaxSize = 10;
            var polling = new PollingSettings(true, true, 5000, 500);
            PrintFigures("Collected figures:", Run(settings, polling, false));
            Console.WriteLine("Running host: " + vCenterController.GetRunningHost());
            // The running collection gets a shorter polling setting and then a second of work
            // before Cancel and SaveDataToFile.
            vCenterController.UpdateSettings(new PollingSettings(true, true, 5000, 250), null);
            Thread.Sleep(1000);
            vCenterController.Cancel();
            vCenterController.SaveDataToFile();
            var dataFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"ValteMex\TalvoTra\VMPerfData.xml");
            Console.WriteLine("Stored figures in {0}:", dataFile);
            // The file is read only if it exists, since nothing is stored when the folder is not
            // writable.
            Console.WriteLine(File.Exists(dataFile) ? File.ReadAllText(dataFile) : "  none: the folder is not writable");

            PrintFigures("Second collection, starting from the stored figures:", Run(settings, polling, false));
            vCenterController.Cancel();
            vCenterController.SaveDataToFile();
        }

        private static VirtualMachine[] Run(ConnectionSettings settings, PollingSettings polling, bool isDiscover)
        {
            // Cleared first so machines from the previous run are not taken as this run's result.
            _machines = null;
            var error = vCenterController.GetDataFromServer(settings, (machines, e, type) =>
            {
                if (type == ErrorMessageType.Success)
                {
                    _machines = machines;
                }
                else if (type == ErrorMessageType.Error)
                {
                    Console.WriteLine("  Error: " + e);
                }
            }, polling, isDiscover);
            // A non-null returned exception is thrown at once, without waiting for the callback.
            if (error != null)
            {
                throw error;
            }

            // Either worker may report Success first: the performance worker with no machines yet, the
            // property worker before the figures are added up.
            var until = DateTime.Now.AddSeconds(30);
            // Discovery stops at the first machine list; a collection waits for a non-empty list
            // in which every running machine has IOPS above zero, so two running machines with one
            // still at IOPS 0 keep it polling. After 30 seconds it stops with whatever it has.
            while ((_machines == null || !(isDiscover || _machines.Length > 0 && _machines.Where(m => m.IsRunning).All(m => m.IOPS > 0))) && DateTime.Now < until)
            {
                Thread.Sleep(50);
            }
            return _machines ?? new VirtualMachine[0];
        }

        private static void PrintFigures(string title, VirtualMachine[] machines)
        {
            Console.WriteLine(title);
            foreach (var vm in machines)
            {
                // The figures are rates over the seconds a sample covers: the tests read 600
                // operations over 300 s as IOPS 2; Seconds shows that span.
                Console.WriteLine("  {0,-8} {1,-34} IOPS {2:0.##}, in {3:0.##} KBps, out {4:0.##} KBps, over {5} s", vm.Name, vm.Description, vm.IOPS, vm.NetInTraffic, vm.NetOutTraffic, vm.PefData.IOPS.Seconds);
            }
        }
    }
}
