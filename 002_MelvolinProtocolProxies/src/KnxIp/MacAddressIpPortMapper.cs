/*
 * Maps each KNX server, keyed by MAC address and configuration port, to a local port, loading the
 * entries from and saving them to the per-service settings. MaxUsedPort tracks the highest port
 * seen, starting from 34999. Only AddOrUpdate writes changes back to the settings; Add changes
 * memory alone until Save is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Melvolin.ProtocolProxies.KnxIp.KnxIpMessages;

using Melvolin.ManagedClient;
using Melvolin.ProtocolProxies.Settings;

namespace Melvolin.ProtocolProxies.KnxIp
{
	internal class MacAddressIpPortMapper
	{
		readonly ServiceId _serviceId;

		// map of (MAC address, local port for KNXnet/IP) => local KNXnet/IP port
		SortedDictionary<KnxServerId, uint> Map { get; }
		public uint MaxUsedPort { get; private set; } = 34999;

		public MacAddressIpPortMapper(ServiceId id)
		{
			_serviceId = id;
			Map = new SortedDictionary<KnxServerId, uint>();
		}

		public static MacAddressIpPortMapper GetMap(ServiceId id)
		{
			try
			{
				var map = new MacAddressIpPortMapper(id);
				var settings = ServiceIdSettings.GetSettingsWithCache(id);
				foreach (var entry in settings.KnxIpSettings.KnxServerMapping)
				{
					// Map.Add throws on a duplicate server key; the catch below logs that error
					// and rethrows it.
					map.Map.Add(entry.KnxServer, entry.LocalIpPort);
					map.MaxUsedPort = Math.Max(map.MaxUsedPort, entry.LocalIpPort);
				}
				return map;
			}
			catch (Exception e)
			{
				Melvolin.ManagedClient.Logging.Logger.FatalFormat(e.Message);
				throw;
			}
		}

		public void Add(MacAddress address, uint knxipConfigPort, uint ipPort)
		{
			MaxUsedPort = Math.Max(MaxUsedPort, ipPort);
			Map.Add(new KnxServerId { MacAddress = address, ConfigIpPort = knxipConfigPort }, ipPort);
		}

		internal static void Save(MacAddressIpPortMapper map)
		{
			var settings = ServiceIdSettings.GetSettingsWithCache(map._serviceId);
			settings.KnxIpSettings.KnxServerMapping =
				map.Map.Select(e => new KnxServer2LocalPort { LocalIpPort = e.Value, KnxServer = e.Key }).ToArray();
			settings.Save();
		}

		internal uint TryGetValue(KnxServerId serverId)
		{
			// Returns 0 for a missing server, so a stored port of 0 cannot be told apart from a
			// missing entry.
			return Map.TryGetValue(serverId, out uint port) ? port : 0;
		}

		internal void AddOrUpdate(KnxServerId serverId, ushort ipPort)
		{
			// Saving is skipped when the stored port already equals ipPort; for example, a missing
			// key with ipPort 0 also compares equal, so it is added without being saved.
			var changed = TryGetValue(serverId) != ipPort;
			MaxUsedPort = Math.Max(MaxUsedPort, ipPort);
			Map[serverId] = ipPort;
			if (changed) Save(this);
		}
	}
}
