using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

using Print.Events.UI.ErrorNotifyer;



namespace Print.Events.Network.Services
{
	public class LocalNetworkScaner : ILocalNetworkScaner
	{
		public LocalNetworkScaner()
		{
        }


        public List<IPAddress> GetApiAddress()
		{
		    var ipList = new List<IPAddress>();
			
			var hostAddres = Dns.GetHostAddresses(Dns.GetHostName());
            foreach (var address in hostAddres)
			{
                // Keeps only IPv4 addresses and drops IPv6 ones.
                if (address.AddressFamily == AddressFamily.InterNetwork)
				{
                    ipList.Add(address);
                }
            }
			return ipList;
		}

		public int FindAvailablePort(int startPort, int endPort)
		{
			// The range is inclusive at both ends; if startPort exceeds endPort, nothing is probed
			// and the exception follows.
			for (int port = startPort; port <= endPort; port++)
			{
				if (IsPortAvailable(port))
					return port;
			}

			throw new Exception("Couldn't find accessible port");
		}

		private bool IsPortAvailable(int port)
		{
			try
			{
				// Probes only the loopback interface, so a port held on another address may still
				// be reported free. Stopping the listener releases the port, so another process
				// can take it before the caller binds.
				var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, port);
				listener.Start();
				listener.Stop();
				return true;
			}
			catch (SocketException ex)
			{
				var message = $"Printer status update error: {ex.Message}";
				// Every busy port in the range is reported, so a long run of taken ports produces
				// one notification each.
				ErrorNotifyer.Log(message);	
				return false;
			}         
		}
	}

}
