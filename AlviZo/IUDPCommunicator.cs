/*
 * Declares a UDP channel that is opened, sends requests to an endpoint with a retry count, and is
 * closed, with results reported as NetworkManagementErrorCode.
 */
namespace AlviZo
{
    public interface IUDPCommunicator
    {
        NetworkManagementErrorCode Open();

        NetworkManagementErrorCode Close();

        NetworkManagementErrorCode SendUDPRequest(
          INetworkEndPoint ep,
          UdpRequest request,
          int retries = 1);

        void SignalStopReceiving();

        bool IsOpen { get; }

        bool IsRunning { get; }

        bool IsPCAP { get; }
    }
}
