using System.Collections.Generic;
using System.Linq;

namespace Melvolin.ProtocolProxies.Settings
{
	/// <summary>
	/// A list of per-user settings; at most one entry per username only if entries are added
	/// through the indexer.
	/// </summary>
	public class UsernamesSettingsData : List<UsernameSettingsData>
	{
		/// <summary>
		/// Gets the setting for a particular user, adding a new one if none exists yet.
		/// </summary>
		/// <param name="username">Name of the user.</param>
		/// <returns>Setting object for this user.</returns>
		public UsernameSettingsData this[string username]
		{
			get
			{
				// Looked up by exact, case-sensitive username match.
				var result = this.FirstOrDefault(setting => setting.Username == username);
				if (result == null)
				{
					result = new UsernameSettingsData {Username = username};
					Add(result);
				}

				return result;
			}
		}

		public UsernameSettingsData GetSettings(string username)
		{
			// Unlike the indexer this never adds; null or empty names and unknown users give null.
			return string.IsNullOrEmpty(username) ? null : this.FirstOrDefault(setting=>setting.Username == username);
		}
	}

	/// <summary>
	/// The settings kept for one login username.
	/// </summary>
	public class UsernameSettingsData
	{
		public string Username { get; set; }
	}
}
