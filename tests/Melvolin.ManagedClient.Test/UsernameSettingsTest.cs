using System;
using System.IO;
using System.Linq;
using Melvolin.ProtocolProxies.Settings;
using Xunit;

namespace Melvolin.ManagedClient.Test
{
    /// <summary>
    /// In the stand-in collection because the settings path is process-wide, as in
    /// <see cref="KnxIpExposeTest"/>.
    /// </summary>
    [Collection(StandInCollection.Name)]
    public sealed class UsernameSettingsTest
    {
        [Fact]
        public void UserNamesRoundTripThroughUserSettingsFile()
        {
            var path = Path.Combine(Path.GetTempPath(), "melvolin-users-" + Guid.NewGuid().ToString("N"));
            ServiceIdSettings.AppSpecificSettingsPath = path;
            try
            {
                UsernameSettings.Reset();
                Assert.Equal("alice", UsernameSettings.Settings["alice"].Username);
                Assert.Equal("bob", UsernameSettings.Settings["bob"].Username);
                UsernameSettings.Save();
                UsernameSettings.Reset();

                Assert.True(File.Exists(Path.Combine(path, "usersettings.config")));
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
