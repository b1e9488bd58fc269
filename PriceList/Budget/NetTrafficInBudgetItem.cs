/*
 * Per-unit item for incoming traffic, with a unit label built from UnitGB and TimespanMonth;
 * TypeName must equal the Instance property that PerUnitItem reads by reflection.
 */
namespace PriceList.Budget
{
	public sealed class NetTrafficInBudgetItem : PerUnitItem
	{
		public NetTrafficInBudgetItem()
		{
			TypeName = "NetworkTrafficIn";
			DisplayName = Strings.NetworkTrafficInBudgetItemDisplayName;
			DisplayedDetailsFormatText = Strings.NetworkTrafficInBudgetItemDescription;
			UnitDisplayName = string.Format(Strings.UnitPerTimespanFormatString, Strings.UnitGB, Strings.TimespanMonth);
		}
	}
}
