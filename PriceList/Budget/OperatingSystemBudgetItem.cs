/*
 * Prices the chosen operating system as a flat monthly amount. The system child whose name matches
 * the desired system supplies a location-aware price; if no child matches,
 * SuitableInstanceNotFoundException is thrown with SystemNotSupported.
 */
using System;
using System.Xml.XPath;

namespace PriceList.Budget
{
	public sealed class OperatingSystemBudgetItem : BudgetItem
	{
		public OperatingSystemBudgetItem()
		{
			TypeName = "System";
		}

		public override void LoadFromXml(XPathNavigator navigator, Instance desired)
		{
			Value = Enum.GetName(typeof(OperatingSystem), desired.System);

			var systemNode = navigator.SelectSingleNode(string.Format("system[@name='{0}']", desired.System));
			if (systemNode == null)
				throw new SuitableInstanceNotFoundException(FailureReason.SystemNotSupported);

			bool _;
			// Whether the price came from a location entry is discarded, and a node with no usable
			// price leaves PricePerMonth null.
			PricePerMonth = Provider.GetLocationAwarePrice(systemNode, desired.Location, out _);

			DisplayName = Strings.OperatingSystemBudgetItemDisplayName;
			DisplayedDetails = string.Format(Strings.OperatingSystemBudgetItemDescription, desired.System);
		}
	}
}
