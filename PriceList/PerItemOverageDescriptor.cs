namespace PriceList
{
	/// <summary>
	/// Specifies a single overage descriptor. Typically used on a quota enabled/transfer cost enabled services
	/// where the user is charged based on how many items he used outside of the quota limit.
	/// </summary>
	public class PerItemOverageDescriptor
	{
		/// <summary>
		/// Minimum number of units inside this overage descriptor. If no max specified, all units above this value and below max.
		/// </summary>
		public double Min { get; set; }

		/// <summary>
		/// Maximum number of units inside of this overage descriptor. If no max specified, all units above min apply to this descriptor.
		/// </summary>
		public double? Max { get; set; }

		/// <summary>
		/// Price of a single item for each unit between <see cref="Min"/> and <see cref="Max"/>.
		/// </summary>
		public double Price { get; set; }

		public override string ToString()
		{
			// A null Max marks an open-ended tier that covers every unit above Min.
			return string.Format("Overage {0} - {1}: {2}", Min, Max != null ? Max.ToString() : "<null>", Price);
		}
	}
}
