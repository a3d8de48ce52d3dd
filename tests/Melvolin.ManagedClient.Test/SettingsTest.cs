/*
 * Saves settings to a new temporary folder and loads them back. One test covers ServiceIdSettings
 * with one TCP proxy entry, the other UsernameSettings with two user names.
 * AppSpecificSettingsPath and the caches are static. Each test therefore points the path at its
 * own folder and calls Reset to drop cached state. In finally it resets again, clears the path and
 * deletes the folder, so later tests find the default location and no stale cache.
 */
using System;
using System.IO;
using System.Linq;
using Melvolin.ProtocolProxies.Settings;
using Melvolin.ProtocolProxies.TcpUdpProxies;
using Xunit;

namespace Melvolin.ManagedClient.Test
{
    /// <summary>
    /// Settings saved and loaded as XML (the KNX/IP port mapping is in
    /// <see cref="KnxIpExposeTest"/>). In the stand-in collection because the settings path is
    /// process-wide, as in <see cref="KnxIpExposeTest"/>.
    /// </summary>
    [Collection(StandInCollection.Name)]
    public sealed class SettingsTest
    {
        [Fact]
        public void TcpProxySettingsRoundTripThroughServiceConfig()
        {
            // A GUID in the folder name keeps runs and tests from sharing files.
            var path = Path.Combine(Path.GetTempPath(), "melvolin-settings-" + Guid.NewGuid().ToString("N"));
            ServiceIdSettings.AppSpecificSettingsPath = path;
            try
            {
                var id = new ServiceId("AB12CDEFGHJKLMNPQRZT", false);
                // Reset before the first read, so a cache from another test cannot serve settings
                // from another path.
                ServiceIdSettings.Reset();
                var settings = ServiceIdSettings.GetSettingsWithCache(id);
                settings.TcpSettings.IsEnabled = true;
                settings.TcpSettings.TcpProxyList.Add(new TcpProxySetting { RemoteIpOrDns = "webserver.lan", RemotePort = 80, LocalPort = 8080, Comment = "web" });
                // SaveCache writes to disk, and the Reset that follows drops the cache, so the
                // next GetSettingsWithCache must read the file; NotSame below confirms it.
                ServiceIdSettings.SaveCache();
                ServiceIdSettings.Reset();

                // The file is named after the short id, inside a ServiceConfigs folder.
                Assert.True(File.Exists(Path.Combine(path, "ServiceConfigs", "AB12CDEFGH.config")));
                var loaded = ServiceIdSettings.GetSettingsWithCache(id);
                Assert.NotSame(settings, loaded);
                Assert.True(loaded.Equals(settings));
                // The cast gives access to ProxyConfigurations; the single entry must carry the
                // saved host and both ports.
                var proxy = Assert.Single(((ProxiesConfiguration)loaded.TcpSettings).ProxyConfigurations);
                Assert.Equal(("webserver.lan", (ushort)80, (ushort)8080), (proxy.RemoteIpOrDns, proxy.RemotePort, proxy.LocalPort));
            }
            finally
            {
                ServiceIdSettings.Reset();
                ServiceIdSettings.AppSpecificSettingsPath = null;
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
        }

        [Fact]
        public void UserNamesRoundTripThroughUserSettingsFile()
        {
            var path = Path.Combine(Path.GetTempPath(), "melvolin-users-" + Guid.NewGuid().ToString("N"));
            ServiceIdSettings.AppSpecificSettingsPath = path;
            try
            {
                UsernameSettings.Reset();
                // On the empty folder the indexer must still return entries with the requested
                // names, which the first Save then writes.
                Assert.Equal("alice", UsernameSettings.Settings["alice"].Username);
                Assert.Equal("bob", UsernameSettings.Settings["bob"].Username);
                UsernameSettings.Save();
                // a new start saves before anything has read the settings
                UsernameSettings.Reset();
                // This Save runs with nothing read since Reset and must not wipe the file: the
                // names checked below still have to be there.
                UsernameSettings.Save();
                UsernameSettings.Reset();

                Assert.True(File.Exists(Path.Combine(path, "usersettings.config")));
                // Both names must load back, in this order.
                Assert.Equal(new[] {"alice", "bob"}, UsernameSettings.Settings.Select(s => s.Username));
            }
            finally
            {
                UsernameSettings.Reset();
                ServiceIdSettings.AppSpecificSettingsPath = null;
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
        }
    }
}
