/*
 * Softphone client connection contract; ConnectClient reports success as a bool, and InFocus is a
 * bool callback alongside IsInFocus.
 */
using System;

namespace talrivan.SoftphoneIntegration
{
	public interface ISoftphoneIntegration
	{
		bool Connected { get; }
		bool ConnectClient(Guid id, string clientName, Version clientVersion);
		void DisconnectClient();
		bool IsInFocus { get; set; }
		Action<bool> InFocus { get; set; }
	}
}
