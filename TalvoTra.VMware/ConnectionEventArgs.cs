/*
 * Event data type with no values of its own, deriving from EventArgs.
 */
#region Using

using System;


#endregion

namespace TalvoTra.VMware
{
	public class ConnectionEventArgs : EventArgs
	{
		#region Constructors

		public ConnectionEventArgs()
		{
		}

		#endregion
	}
}
