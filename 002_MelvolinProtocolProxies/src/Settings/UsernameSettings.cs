using System;
using System.IO;
using System.Xml.Serialization;

namespace Melvolin.ProtocolProxies.Settings {
	/// <summary>
	/// Settings that are specific to a login username.
	/// They are stored in a single file in the local app data path.
	/// </summary>
	[Serializable]
	public class UsernameSettings {
		private static readonly XmlSerializer _serializer = new XmlSerializer(typeof (UsernamesSettingsData));
		private const string _settingsFilename = "usersettings.config";
		private static UsernamesSettingsData _settingsData;

		/// <summary>
		/// Gets the cached or new UsernamesSettingsData-object.
		/// If no cache exists, the file from the local app data path will be loaded.
		/// If that fails, a new UsernamesSettingsData object will be generated, i.e. default values filled.
		/// </summary>
		/// <returns></returns>
		public static UsernamesSettingsData Settings {
			// Lazy load: the file is read only on first access, or after Reset or Clear drops the
			// cache, so later file edits are not picked up until then.
			get {
				if (_settingsData != null)
					return _settingsData;

				_settingsData = Load();

				// A missing path, a missing file or an unreadable file all end here, so callers
				// never get null.
				if (_settingsData == null)
					_settingsData = new UsernamesSettingsData();

				return _settingsData;
			}
		}

		/// <summary>
		/// Saves the cached object to the local app data path (file: usersettings.config).
		/// </summary>
		public static void Save() {
			// Without a configured settings path nothing is written and the in-memory values are
			// kept only until exit.
			if (ServiceIdSettings.LocalAppDataPath == null)
				return;

			// FileMode.Create truncates an existing file, so the settings are read (loading the
			// file if nothing has read them yet) before it is opened.
			var settingsData = Settings;
			using (var stream = new FileStream(Path.Combine(ServiceIdSettings.LocalAppDataPath, _settingsFilename), FileMode.Create, FileAccess.Write))
				_serializer.Serialize(stream, settingsData);
		}

		private static UsernamesSettingsData Load() {
			if (ServiceIdSettings.LocalAppDataPath == null)
				return null;

			string filename = Path.Combine(ServiceIdSettings.LocalAppDataPath, _settingsFilename);

			try {
				if (!File.Exists(filename))
					return null;

				using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
					return (UsernamesSettingsData) _serializer.Deserialize(stream);
			}
			catch (Exception ex) {
				// A corrupt file is logged and treated like a missing one, so the next Save
				// overwrites it with defaults.
				Melvolin.ManagedClient.Logging.Logger.FatalFormat("exception when trying to load {0}: {1}", filename, ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Deletes the settings file on disk and resets the cache.
		/// </summary>
		internal static void Clear() {
			if (ServiceIdSettings.LocalAppDataPath == null)
				return;

			string filename = Path.Combine(ServiceIdSettings.LocalAppDataPath, _settingsFilename);
			if (File.Exists(filename))
				File.Delete(filename);
			Reset();
		}

		internal static void Reset() {
			_settingsData = null;
		}
	}
}
