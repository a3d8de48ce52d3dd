/*
 * Checks the management clients against the fixture's running portal. One test reads the user's
 * service list and one device's info. The other test takes an access key through create, list,
 * validate and delete. Both tests sign in with the fixture's user and password. A wrong or deleted
 * key must raise ClientConnectException with AuthenticationFailed.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Xunit;

namespace Melvolin.ManagedClient.Test
{
    /// <summary>
    /// The user's services and a device's info from the portal, and access keys
    /// created, listed, validated and deleted.
    /// </summary>
    [Collection(StandInCollection.Name)]
    public class PortalManagementTest
    {
        /// <summary>
        /// Set once through the constructor; the same fixture instance is shared by every class in
        /// the collection.
        /// </summary>
        private readonly StandInFixture _standIn;

        public PortalManagementTest(StandInFixture standIn)
        {
            _standIn = standIn;
        }

        [Fact]
        public async Task ListsServicesAndDeviceInfo()
        {
            using var management = new MelvolinManagementClient(_standIn.User, _standIn.Password);
            // The list comes from the signed-in user, while the static call below needs only the
            // service id and access key, so the two results come from two separate sign-ins.
            var services = await management.GetServicesAsync();
            var device = await MelvolinManagementClient.GetServiceInfoAsync(_standIn.ServiceId, _standIn.AKey);

            // This fixes the count and the order of the services, which is why services[0] below
            // is the online site and services[1] the offline one.
            Assert.Equal(new[] { "Stand-in site", "Offline site" }, services.Select(s => s.DisplayName));
            var site = services[0];
            Assert.Equal(_standIn.ServiceId.Id, site.Id.Id);
            Assert.True(site.IsOnline);
            Assert.False(services[1].IsOnline);
            Assert.Equal(IPAddress.Loopback, site.LocalIp);
            Assert.Equal(PhysicalAddress.Parse("02-00-00-00-00-01"), site.MacAddress);
            Assert.Equal(new DateTime(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc), site.LastConnected?.ToUniversalTime());
            // Compares the printed forms, so the info read by access key must print exactly like
            // the entry from the user's list.
            Assert.Equal(site.ToString(), device.ToString());
            var refused = await Assert.ThrowsAsync<ClientConnectException>(
                () => MelvolinManagementClient.GetServiceInfoAsync(_standIn.ServiceId, "wrong key"));
            Assert.Equal(ClientConnectResult.AuthenticationFailed, refused.Result);
        }

        [Fact]
        public async Task AccessKeysAreCreatedListedValidatedAndDeleted()
        {
            // This client is bound to one service id, and its AKeyManager works on that service's
            // keys only.
            using var management = new MelvolinServiceManagementClient(_standIn.User, _standIn.Password, _standIn.ServiceId);
            var keys = management.AKeyManager;

            var created = await keys.CreateAKeyAsync("installer laptop");
            Assert.Equal("installer laptop", created.Name);
            // The new key must appear in the listing straight after creation, and validating its
            // key string must return an equal key.
            Assert.Contains(created, await keys.GetAKeysAsync());
            var validated = await MelvolinServiceManagementClient.ValidateAKeyAsync(_standIn.ServiceId, created.Key);
            Assert.Equal(created, validated);

            await keys.DeleteAKeyAsync(created.Key);

            // After deletion the key must leave the listing, and the same static validation that
            // passed above must now fail.
            Assert.DoesNotContain(created, await keys.GetAKeysAsync());
            var refused = await Assert.ThrowsAsync<ClientConnectException>(
                () => MelvolinServiceManagementClient.ValidateAKeyAsync(_standIn.ServiceId, created.Key));
            Assert.Equal(ClientConnectResult.AuthenticationFailed, refused.Result);
        }
    }
}
