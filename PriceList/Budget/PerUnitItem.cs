/*
 * Prices a metered service for one instance. The amount is read from the Instance property named
 * by TypeName. When the node has no overages element, the amount is charged at the flat
 * location-aware unit price. Otherwise the amount goes through ordered price tiers, which
 * GetTotalPriceWithOverages walks until the amount is used up.
 */
using System.Xml.XPath;
using System.Collections.Generic;
using System;
using System.Globalization;
using System.IO;

namespace PriceList.Budget
{
	/// <summary>
	/// Budget types representing services whose price is based on a certain unit/amount
	/// such as Traffic Out etc.
	/// </summary>
	public class PerUnitItem : BudgetItem
	{
		public override void LoadFromXml(XPathNavigator navigator, Instance desired)
		{
			bool _;
			var price = Provider.GetLocationAwarePrice(navigator, desired.Location, out _);

			if (price == null)
				throw new InvalidOperationException("Price not defined.");

			// The property must hold a double. Value uses invariant culture, while
			// DisplayedDetails formats with the current culture.
			var value = (double)desired.GetType().GetProperty(TypeName).GetValue(desired, null);
			Value = value.ToString(CultureInfo.InvariantCulture);
			DisplayedDetails = string.Format(DisplayedDetailsFormatText, value, UnitDisplayName);

			if (navigator.SelectSingleNode("overages") != null)
			{
				var overages = navigator.Select("overages/overage");

				if (overages.Count == 0)
				{
					//No data included,  but provider supports overages. 
					price = 0;
				}
				else
				{
					var overageDescriptors = new List<PerItemOverageDescriptor>();

					foreach (XPathNavigator overage in overages)
					{
						if (!overage.HasAttributes)
							throw new InvalidDataException("Overage limits not set.");

						var overagePrice = Provider.GetLocationAwarePrice(overage, desired.Location, out _);
						if (overagePrice == null)
							throw new InvalidOperationException("Price with overage not defined.");

						var min = overage.GetAttribute("min", string.Empty);
						var max = overage.GetAttribute("max", string.Empty);

						if (string.IsNullOrEmpty(min))
							throw new InvalidDataException("overage min not set");

						var minDouble = double.Parse(min, CultureInfo.InvariantCulture);

						double? maxDouble = null;
						if (!string.IsNullOrEmpty(max))
							maxDouble = double.Parse(max, CultureInfo.InvariantCulture);

						// A tier without max is open-ended and takes every remaining unit.
						overageDescriptors.Add(new PerItemOverageDescriptor
						{
							Max = maxDouble,
							Min = minDouble,
							Price = overagePrice.Value
						});
					}

					// sort it just to be safe.
					overageDescriptors.Sort((x, y) => x.Min.CompareTo(y.Min));

					// make sure that includes the "in overage quota" units
					if (overageDescriptors[0].Min > 0)
					{
						// Example: if the first overage has min 5, a tier 0–5 at the base price
						// goes in front. Its Max reads the old first Min before Insert runs.
						overageDescriptors.Insert(0, new PerItemOverageDescriptor
						{
							Min = 0,
							Max = overageDescriptors[0].Min,
							Price = price.Value
						});
					}

					price = GetTotalPriceWithOverages(overageDescriptors, value);
				}
			}
			else
			{
				price = value * price;
			}

			PricePerMonth = price;
		}

		/// <summary>
		/// Example: with tiers 0–10 at 0.5, 10–50 at 0.2 and 50+ at 0.1, 60 units cost 10×0.5 +
		/// 40×0.2 + 10×0.1 = 14. Each bounded tier takes at most Max−Min units.
		/// </summary>
		private static double GetTotalPriceWithOverages(IEnumerable<PerItemOverageDescriptor> overageDescriptors, double dataRemaining)
		{
			double totalOverage = 0;

			foreach (var overageDescriptor in overageDescriptors)
			{
				if (overageDescriptor.Max != null)
				{
					var overageAmount = overageDescriptor.Max.Value - overageDescriptor.Min;
					if (overageAmount > dataRemaining)
					{
						overageAmount = dataRemaining;
					}

					// multiple the remaining units with the overage
					// go to the next overage in next iteration
					totalOverage += overageAmount * overageDescriptor.Price;
					dataRemaining -= overageAmount;
				}
				else
				{
					totalOverage += dataRemaining * overageDescriptor.Price;
					break;
				}

				// The loop stops once the bounded tiers have used up every unit, so later tiers
				// add nothing.
				if (dataRemaining <= 0)
					break;
			}

			return totalOverage;
		}
	}
}
