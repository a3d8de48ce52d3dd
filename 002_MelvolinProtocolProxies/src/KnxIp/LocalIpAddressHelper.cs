/*
 * Finds this machine's IP addresses and caches each answer in static fields for five seconds. The
 * LAN address is taken from the local end of a connected UDP socket. The address list is built
 * from every network interface, with an optional filter on the interface name.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Melvolin.ProtocolProxies.KnxIp
{
	public class LocalIpAddressHelper
	{
		private static IPAddress _localIp;
		private static IPAddress[] _allLocalAddresses;
		private static DateTime _lastLocalIpUpdate = DateTime.MinValue;
		private static DateTime _lastLocalAddressesUpdate = DateTime.MinValue;

		public static IPAddress GetLanIpAddress()
		{
			// A cached value older than five seconds is dropped, so later address changes are
			// picked up.
			if (DateTime.UtcNow - _lastLocalIpUpdate > TimeSpan.FromSeconds(5)) _localIp = null;
			if (_localIp != null) return _localIp;

			using (var socket = new UdpClient())
			{
				// Connecting a UDP socket sends no datagram; it only makes the OS choose the local
				// address that routes toward the remote one.
				socket.Connect(IPAddress.Parse("8.8.8.8"), 53);
				_localIp = ((IPEndPoint)socket.Client.LocalEndPoint).Address;
				_lastLocalIpUpdate = DateTime.UtcNow;
				return _localIp;
			}
		}

		public static bool IsLocalIp(IPAddress address)
		{
			if (IPAddress.Loopback.Equals(address)) return true;
			if (GetAllLocalAddresses().Contains(address)) return true;
			return false;
		}

		internal static IPAddress[] GetAllLocalAddresses(string nicNameFilter = null)
		{
			if (DateTime.UtcNow - _lastLocalAddressesUpdate > TimeSpan.FromSeconds(5)) _allLocalAddresses = null;
			// Filtered calls always rebuild the list and never store it; only unfiltered calls
			// read and refresh the cache.
			if (_allLocalAddresses != null && string.IsNullOrEmpty(nicNameFilter)) return _allLocalAddresses;
			var addresses = new System.Collections.Generic.List<IPAddress>();

			foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
			{
				// The match is a case-insensitive substring test on the interface name; for
				// example, the filter "eth" selects "Eth0".
				if (string.IsNullOrEmpty(nicNameFilter) || networkInterface.Name.ToLowerInvariant().Contains(nicNameFilter.ToLowerInvariant()))
				{
					foreach (UnicastIPAddressInformation ip in networkInterface.GetIPProperties().UnicastAddresses)
						addresses.Add(ip.Address);
				}
			}
			var ret = addresses.ToArray();
			if (string.IsNullOrEmpty(nicNameFilter))
			{
				_allLocalAddresses = addresses.ToArray();
				_lastLocalAddressesUpdate = DateTime.UtcNow;
			}
			return ret;
		}

		/// <summary>
		/// Unlike IsLocalIp, this has no separate loopback check and relies on the interface list
		/// alone.
		/// </summary>
		internal static bool IsLocalAddress(IPAddress ipAddress)
		{
			return GetAllLocalAddresses().Any(ip => ip.Equals(ipAddress));
		}
	}
}
