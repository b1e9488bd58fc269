using System.Globalization;

namespace PriceList
{
	/// <summary>
	/// Represents a single currency in price list.
	/// </summary>
	public class PriceListCurrency
	{
		/// <summary>
		/// Specific formatting for the current currency.
		/// </summary>
		public string CultureName { get; set; }

		/// <summary>
		/// Ratio of the current currency compared to default <see cref="PriceListCurrency.Default"/>
		/// </summary>
		public double Ratio { get; set; }

		/// <summary>
		/// Returns the default price list currency (US).
		/// </summary>
		public static PriceListCurrency Default
		{
			get
			{
				// A new object is built on every access, so callers can change it without
				// affecting later defaults. Ratio 1 is the baseline that other currencies are
				// measured against.
				return new PriceListCurrency { CultureName = "en-US", Ratio = 1 };
			}
		}

		/// <summary>
		/// Specific localization for the current currency.
		/// </summary>
		private CultureInfo _cultureInfo;

		/// <summary>
		/// Returns a <see cref="System.Globalization.CultureInfo"/> object for the specific culture name.
		/// </summary>
		/// <returns>Specific <see cref="System.Globalization.CultureInfo"/> for <see cref="CultureName"/></returns>
		public CultureInfo GetCulture()
		{
			// The culture is created once on first use and cached. Changing CultureName afterwards
			// does not refresh it.
			if (_cultureInfo == null)
			{
				_cultureInfo = CultureInfo.CreateSpecificCulture(CultureName);
			}
			return _cultureInfo;
		}
	}
}
