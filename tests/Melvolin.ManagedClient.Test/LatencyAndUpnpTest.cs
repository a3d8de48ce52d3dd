using System;
using System.Threading.Tasks;
using Melvolin.ProtocolProxies.ProxyHandlers;
using Melvolin.ProtocolProxies.Ssdp;
using Melvolin.StandIn;
using Xunit;

namespace Melvolin.ManagedClient.Test
{
    /// <summary>
    /// The UDP latency test and UPnP discovery, both at the remote site through the
    /// hub. UPnP uses 239.255.255.250:1900 through 127.0.0.1 (shared, ReuseAddress).
    /// </summary>
    [Collection(StandInCollection.Name)]
    public class LatencyAndUpnpTest
    {
        /// <summary>
        /// Shared by all tests of the collection; each test takes only a new client from it.
        /// </summary>
        private readonly StandInFixture _standIn;

        public LatencyAndUpnpTest(StandInFixture standIn)
        {
            _standIn = standIn;
        }

        [Fact]
        public async Task LatencyTestMeasuresEchoes()
        {
            using var client = await _standIn.ConnectAsync();
            var tester = new UdpLatencyTester(client);

            // Sends five telegrams of 64 bytes each, and Run reports success with true.
            Assert.True(await tester.Run(5, 64));

            Assert.Equal(5u, tester.ActualTelegramCount);
            // The fastest echo takes at least one tick and cannot take longer than the slowest.
            Assert.InRange(tester.MinDuration, TimeSpan.FromTicks(1), tester.MaxDuration);
            Assert.InRange(tester.AverageDuration, TimeSpan.Zero, tester.MaxDuration);
        }

        [Fact]
        public async Task LatencyTestFailsWhenNoEchoComes()
        {
            using var client = await _standIn.ConnectAsync();
            // A one-second timeout keeps the failing run short.
            client.Timeout = TimeSpan.FromSeconds(1);
            var tester = new UdpLatencyTester(client);

            // 65508 bytes do not fit in one UDP datagram: the site cannot send it, so no echo.
            Assert.False(await tester.Run(1, 65508));
            // No echo arrived, so no telegram is counted.
            Assert.Equal(0u, tester.ActualTelegramCount);
        }

        [Fact]
        public async Task DiscoversUpnpDeviceAndReadsDescription()
        {
            using var device = new UpnpDeviceStandIn("Stand-in media box");
            // The device must be answering before discovery is sent.
            device.Start();
            using var client = await _standIn.ConnectAsync();

            // Collects answers for one second.
            var devices = await new SsdpDiscoveryClient(client).Discover(TimeSpan.FromSeconds(1));

            var found = Assert.Single(devices, d => d.UniqueId == device.Udn);
            Assert.Equal("Stand-in media box", found.FriendlyName);
            Assert.Equal("urn:schemas-upnp-org:device:Basic:1", found.DeviceType);
            Assert.Equal("StandIn Device", found.ModelName);
            // The presentation URL is resolved against the device's Location.
            Assert.Equal(new Uri(device.Location, "/index.html"), found.PresentationUri);
            Assert.Equal(new Uri("http://127.0.0.1/model.html"), found.ModelUri);
        }
    }
}
