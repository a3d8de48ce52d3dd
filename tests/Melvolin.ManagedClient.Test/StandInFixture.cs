using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Melvolin.StandIn;
using Xunit;

namespace Melvolin.ManagedClient.Test
{
    /// <summary>
    /// The stand-in portal and hub (stubs/Melvolin.StandIn), started once for every test class in
    /// the collection <see cref="StandInCollection"/>. Use it as
    /// <c>[Collection(StandInCollection.Name)] class MyTest { MyTest(StandInFixture standIn) ... }</c>.
    ///
    /// Ports on 127.0.0.1: portal 44311 (server.config in this project points the client there),
    /// hub 44312, site web page 44313. Trust: test.runsettings gives the test process
    /// SSL_CERT_FILE=/tmp/melvolin-standin/ca.pem, and <see cref="StandInTrust"/> writes (or reuses)
    /// the stand-in's test CA there when the assembly loads, so run the tests through dotnet test.
    ///
    /// Members: <see cref="Server"/> (the running stand-in: Data, Certificates, SiteUri,
    /// DropAllSessions, DisconnectAllSessionsAsync), and from its data file a portal
    /// <see cref="User"/> / <see cref="Password"/>, the <see cref="ServiceId"/> of an online
    /// service that user may use, and an access key <see cref="AKey"/> of that service.
    /// </summary>
    public sealed class StandInFixture : IAsyncLifetime
    {
        public StandInServer Server { get; private set; }

        public string User { get; private set; }

        public string Password { get; private set; }

        /// <summary>Full id of the service.</summary>
        public ServiceId ServiceId { get; private set; }

        public string AKey { get; private set; }

        public async Task InitializeAsync()
        {
            var caFile = Environment.GetEnvironmentVariable("SSL_CERT_FILE")
                         ?? throw new InvalidOperationException("SSL_CERT_FILE is not set: run the tests with dotnet test (test.runsettings)");
            Server = await StandInServer.StartAsync(new StandInOptions
            {
                PortalPort = 44311,
                HubPort = 44312,
                SitePort = 44313,
                CaFile = caFile,
            });

            var service = Server.Data.Services.First(s => s.IsOnline && s.AKeys.Count > 0);
            var user = Server.Data.Users.First(u => u.Services.Contains(service.Id));
            User = user.User;
            Password = user.Password;
            ServiceId = new ServiceId(service.Id, false);
            AKey = service.AKeys[0].Key;
        }

        public async Task DisposeAsync()
        {
            await Server.DisposeAsync();
        }

        /// <summary>A client connected by access key to <see cref="ServiceId"/>.</summary>
        public async Task<MelvolinClient> ConnectAsync()
        {
            var client = new MelvolinClient(ServiceId, AKey, "test");
            await client.ConnectAsync();
            return client;
        }
    }

    /// <summary>
    /// Writes (or finds) the stand-in's test CA at SSL_CERT_FILE as soon as the test assembly loads:
    /// .NET reads that file on the process's first TLS use, which may come from a test running in
    /// parallel before <see cref="StandInFixture"/> starts.
    /// </summary>
    internal static class StandInTrust
    {
#pragma warning disable CA2255 // runs once per test process, before any test
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void WriteCaFile()
        {
            var caFile = Environment.GetEnvironmentVariable("SSL_CERT_FILE");
            if (caFile != null)
            {
                StandInCertificates.LoadOrCreate(caFile).Dispose();
            }
        }
    }

    /// <summary>
    /// The test classes that share <see cref="StandInFixture"/>; they run one after the other.
    /// </summary>
    [CollectionDefinition(Name)]
    public sealed class StandInCollection : ICollectionFixture<StandInFixture>
    {
        public const string Name = "stand-in";
    }
}
