/*
 * Raw packet communicator whose operations report results as network management error codes.
 */
using Torvitor;

namespace AlviZo.Online
{
	public interface IRawCommunicator
	{
		bool IsOpen { get; }

		bool IsRunning { get; }

		bool IsPCAP { get; }

		/// <summary>
		/// Open hands out the usage handle that Close expects back; by default SendRawRequest makes
		/// one attempt with no sleep.
		/// </summary>
		NetworkManagementErrorCode Open(out UsageHandle handle);

		NetworkManagementErrorCode Close(UsageHandle handle);

		NetworkManagementErrorCode SendRawRequest(RawRequest request, int iRetries = 1, int sleep = 0);

		void SignalStopReceiving();
	}
}
