using System;
using System.IO;
using System.Xml.Serialization;

using Melvolin.ManagedClient;

namespace Melvolin.ProtocolProxies.Settings {
	/// <summary>
	/// Settings that are service-id specific, i.e. TCP proxy, KNXIP proxy and external command settings
	/// </summary>
	[Serializable]
	public class ServiceIdSettings : IEquatable<ServiceIdSettings> {
		/// <summary>
		/// The service id for which a profile is configured.
		/// </summary>
		public ServiceId Id { get; set; }

		/// <summary>
		/// TCP proxy settings
		/// </summary>
		public TcpProxySettings TcpSettings { get; set; }

		/// <summary>
		/// KNXIP proxy settings
		/// </summary>
		public KnxIpProxySettings KnxIpSettings { get; set; }

		public ExternalCommandSettings ExternalCmdSettings { get; set; }

		private static readonly XmlSerializer _serializer = new XmlSerializer(typeof (ServiceIdSettings));
		private static ServiceIdSettings _cachedSettings;

		/// <summary>
		/// Gets the app-specific path to save settings configs in.
		/// </summary>
		public static string AppSpecificSettingsPath { get; set; }

		/// <summary>
		/// Gets the local app data path (created if missing) or null if not set.
		/// </summary>
		public static string LocalAppDataPath {
			// Reading this property creates the directory as a side effect.
			get {
				if (AppSpecificSettingsPath == null)
					return null;

				if (!Directory.Exists(AppSpecificSettingsPath))
					Directory.CreateDirectory(AppSpecificSettingsPath);

				return AppSpecificSettingsPath;
			}
		}

		/// <summary>
		/// Gets the local app data path for ServiceIdSettings (i.e. to store them in a particularly dedicated directory) or null if not set.
		/// </summary>
		internal static string ServiceConfigsPath {
			get {
				if (AppSpecificSettingsPath == null)
					return null;

				var configsPath = Path.Combine(AppSpecificSettingsPath, "ServiceConfigs");
				if (!Directory.Exists(configsPath))
					Directory.CreateDirectory(configsPath);

				return configsPath;
			}
		}

		/// <summary>
		/// Saves the object to file (filename: \&lt;serviceId without dashes&gt;.config) in the service configs path.
		/// </summary>
		internal void Save() {
			if (AppSpecificSettingsPath == null)
				return;

			using (var stream = new FileStream(GetConfigFileName(Id), FileMode.Create, FileAccess.Write))
				_serializer.Serialize(stream, this);
		}

		private static string GetConfigFileName(ServiceId id) {
			// Dashes are removed from the id text, so the file name is the id text without its
			// dashes plus ".config".
			return Path.Combine(ServiceConfigsPath, id.ToString().Replace("-", string.Empty) + ".config");
		}

		/// <summary>
		/// Gets the service id settings (possibly from cache).
		/// </summary>
		/// <param name="shortId">The service id for which settings are requested.</param>
		/// <returns>The cached or new ServiceIdSettings object.</returns>
		public static ServiceIdSettings GetSettingsWithCache(ServiceId shortId) {
			// The id is rebuilt from shortId.Id with the second argument false, so the same
			// service maps to one config file whatever state flag the caller's id carries.
			var fixedId = new ServiceId(shortId.Id, false); // Important to fix the ServiceId - otherwise configs get persisted with different identifiers (running/stopped etc.)
			// Each call builds a fresh default and replaces the cache, so changes made to an
			// earlier result are not seen by later calls.
			if (AppSpecificSettingsPath == null) {
				// if we don't know the path to store profiles, always return a default profile (without storing)
				CreateDefaultServiceSettings(fixedId);
				return _cachedSettings;
			}

			// checked cached profile for service id
			if (_cachedSettings != null && _cachedSettings.Id.Equals(fixedId))
				return _cachedSettings;

			// try to load the profile from file
			SaveCache();
			_cachedSettings = Load(fixedId);
			if (_cachedSettings == null) {
				// if no profile exists, create a new default one
				CreateDefaultServiceSettings(fixedId);
			}												
			else {
				// Files written before a section existed, or with an empty element, deserialize
				// with null sections; filling them keeps Equals and callers from hitting null.
				if (_cachedSettings.KnxIpSettings == null)
					_cachedSettings.KnxIpSettings = new KnxIpProxySettings();
				if (_cachedSettings.TcpSettings == null)
					_cachedSettings.TcpSettings = new TcpProxySettings();
				if (_cachedSettings.ExternalCmdSettings == null)
					_cachedSettings.ExternalCmdSettings = new ExternalCommandSettings();
			}

			return _cachedSettings;
		}

		private static void CreateDefaultServiceSettings(ServiceId id) {
			_cachedSettings = new ServiceIdSettings {
				Id = id,
				KnxIpSettings = new KnxIpProxySettings(),
				TcpSettings = new TcpProxySettings(),
				ExternalCmdSettings = new ExternalCommandSettings()
			};
		}

		/// <summary>
		/// Returns null for a missing path, missing file or unreadable file, so the caller falls
		/// back to defaults.
		/// </summary>
		internal static ServiceIdSettings Load(ServiceId id) {
			if (AppSpecificSettingsPath == null)
				return null;

			string filename = GetConfigFileName(id);

			if (!File.Exists(filename))
				return null;

			try {
				using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read)) {
					return (ServiceIdSettings) _serializer.Deserialize(stream);
				}
			}
			catch (Exception) {
				return null;
			}
		}

		/// <summary>
		/// Saves the cache to file (i.e. persists profile data).
		/// </summary>
		public static void SaveCache() {
			if (_cachedSettings != null)
				_cachedSettings.Save();
		}

		public bool Equals(ServiceIdSettings other) {
			if (other == null) return false;
			if (ReferenceEquals(this, other)) return true;
			// Assumes all three sections are non-null on both sides, which GetSettingsWithCache
			// and CreateDefaultServiceSettings ensure.
			return other.Id.Equals(Id) && other.ExternalCmdSettings.Equals(ExternalCmdSettings) && other.KnxIpSettings.Equals(KnxIpSettings) && other.TcpSettings.Equals(TcpSettings);
		}

		/// <summary>
		/// Deletes the settings directory on disk and resets the cache.
		/// </summary>
		internal static void Clear() {
			if (AppSpecificSettingsPath == null)
				return;

			// Removes the whole settings folder recursively, including the username settings file
			// and the ServiceConfigs subfolder, not only service profiles.
			if (Directory.Exists(AppSpecificSettingsPath))
				Directory.Delete(AppSpecificSettingsPath, true);
			Reset();
		}

		internal static void Reset() {
			_cachedSettings = null;
		}
	}

	/// <summary>
	/// KNX/IP proxy settings of a service: the local port each KNX/IP server was last published on,
	/// so it gets the same port again.
	/// </summary>
	[Serializable]
	public class KnxIpProxySettings : IEquatable<KnxIpProxySettings> {
		/// <summary>
		/// The mapping from KNX/IP server to local port; never null.
		/// </summary>
		public KnxServer2LocalPort[] KnxServerMapping { get; set; } = new KnxServer2LocalPort[0];

		/// <summary>
		/// Order-sensitive, like TcpProxySettings: every entry must match at the same index.
		/// </summary>
		public bool Equals(KnxIpProxySettings other) {
			if (other == null) return false;
			if (KnxServerMapping.Length != other.KnxServerMapping.Length) return false;
			for (var index = 0; index < KnxServerMapping.Length; index++) {
				var mine = KnxServerMapping[index];
				var theirs = other.KnxServerMapping[index];
				if (mine.LocalIpPort != theirs.LocalIpPort || mine.KnxServer.CompareTo(theirs.KnxServer) != 0)
					return false;
			}
			return true;
		}
	}

	/// <summary>
	/// External command settings of a service; no setting is kept in them, so any two are equal.
	/// </summary>
	[Serializable]
	public class ExternalCommandSettings : IEquatable<ExternalCommandSettings> {
		public bool Equals(ExternalCommandSettings other) {
			return other != null;
		}
	}
}
