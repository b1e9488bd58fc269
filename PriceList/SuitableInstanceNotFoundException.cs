using System;

namespace PriceList
{
	/// <summary>
	/// Thrown when an instance with the desired rquirements couldn't be found.
	/// </summary>
	public class SuitableInstanceNotFoundException : Exception
	{
		/// <summary>
		/// Tells callers which rule ruled out the instance, such as an unsupported system.
		/// </summary>
		public FailureReason Reason { get; private set; }

		public SuitableInstanceNotFoundException(FailureReason reason)
		{
			Reason = reason;
		}
	}
}
