using TalvoTra.Core;

namespace TalvoTra.VMware
{
	/// <summary>
	/// Receives the valid virtual machines, or the error, of a data retrieval started by
	/// vCenterController.GetDataFromServer.
	/// </summary>
	public delegate void VMResponceHandler(VirtualMachine[] machines, object error, ErrorMessageType type);
}
