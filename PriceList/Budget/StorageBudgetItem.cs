/*
 * Sets up the storage budget item's type name and localized display texts.
 */
namespace PriceList.Budget
{
    public sealed class StorageBudgetItem : PerUnitItem
    {
        public StorageBudgetItem()
        {
            TypeName = "PerUnitStorage";

            DisplayName = Strings.PerUnitStorageInBudgetItemDisplayName;
            DisplayedDetailsFormatText = Strings.PerUnitStorageBudgetItemDescription;
            // The unit label joins the GB and month strings through the shared unit-per-timespan
            // format string.
            UnitDisplayName = string.Format(Strings.UnitPerTimespanFormatString, Strings.UnitGB, Strings.TimespanMonth);
        }
    }
}
