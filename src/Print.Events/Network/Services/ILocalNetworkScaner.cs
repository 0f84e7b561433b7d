/*
 * Contract for finding this host's API addresses and a free port.
 */
using System.Net;

namespace Print.Events.Network.Services;

public interface ILocalNetworkScaner
{
    List<IPAddress> GetApiAddress();

    int FindAvailablePort(int startPort, int endPort);
}
