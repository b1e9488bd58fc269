/*
 * Per-unit item for storage transactions, with a unit label built from UnitIops and TimespanMonth;
 * TypeName must equal the Instance property that PerUnitItem reads by reflection.
 */
namespace PriceList.Budget
{
	public sealed class TransactionsBudgetItem : PerUnitItem
	{
		public TransactionsBudgetItem()
		{
			TypeName = "Transactions";
			DisplayName = Strings.StorageTransactionsBudgetItemDisplayName;
			DisplayedDetailsFormatText = Strings.StorageTransactionsBudgetItemDescription;
			UnitDisplayName = string.Format(Strings.UnitPerTimespanFormatString, Strings.UnitIops, Strings.TimespanMonth);
		}
	}
}
