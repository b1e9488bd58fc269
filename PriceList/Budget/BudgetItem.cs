using System.Xml.XPath;

namespace PriceList.Budget
{
	/// <summary>
	/// Budget item for a selected <see cref="PriceList.Instance"/>
	/// </summary>
	public abstract class BudgetItem
	{
		/// <summary>
		/// Price of the budget item per month.
		/// </summary>
		public virtual double? PricePerMonth { get; set; }

		/// <summary>
		/// Nice name of this budget item.
		/// </summary>
		public string DisplayName { get; set; }

		/// <summary>
		/// Detailed nice description of this budget item.
		/// </summary>
		public string DisplayedDetails { get; set; }

		/// <summary>
		/// Unit name for the budget item.
		/// </summary>
		public string UnitDisplayName { get; set; }

		/// <summary>
		/// Type name of this item.
		/// </summary>
		public string TypeName { get; set; }

		/// <summary>
		/// String value for the current item type.
		/// </summary>
		public string Value { get; set; }

		/// <summary>
		/// Nice and detailed price description format string for the current item type.
		/// </summary>
		protected virtual string DisplayedDetailsFormatText { get; set; }

		/// <summary>
		/// Shows the type name and the monthly price, or "&lt;null&gt;" when no price has been set
		/// yet.
		/// </summary>
		public override string ToString()
		{
			return string.Format("{0}: {1}", TypeName, PricePerMonth.HasValue ? PricePerMonth.Value.ToString() : "<null>");
		}

		/// <summary>
		/// Fills price, value and display text from a price list node for the requested instance.
		/// Implementations throw when the node lacks the data they need.
		/// </summary>
		public abstract void LoadFromXml(XPathNavigator navigator, Instance desired);
	}
}
