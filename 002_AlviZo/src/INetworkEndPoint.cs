using System.Net;
using System.Net.NetworkInformation;


namespace AlviZo
{
    /// <summary>
    /// A module address that holds both the MAC and the IP, so a request can go out either way.
    /// </summary>
    public interface INetworkEndPoint
    {
        PhysicalAddress MACAddr { get; }

        IPAddress IPAddr { get; }
    }
}
