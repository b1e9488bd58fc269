/*
 * Per-unit item for outgoing traffic, with a unit label built from UnitGB and TimespanMonth;
 * TypeName must equal the Instance property that PerUnitItem reads by reflection.
 */
namespace PriceList.Budget
{
	public sealed class NetTrafficOutBudgetItem : PerUnitItem
	{
		public NetTrafficOutBudgetItem()
		{
			TypeName = "NetworkTrafficOut";
			DisplayName = Strings.NetworkTrafficOutBudgetItemDisplayName;
			DisplayedDetailsFormatText = Strings.NetworkTrafficOutBudgetItemDescription;
			UnitDisplayName = string.Format(Strings.UnitPerTimespanFormatString, Strings.UnitGB, Strings.TimespanMonth);
		}
	}
}
