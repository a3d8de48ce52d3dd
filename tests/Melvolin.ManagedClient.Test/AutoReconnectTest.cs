/*
 * Runs AutoReconnectMelvolinClient against the server shared through StandInCollection. One test
 * counts the ConnectionOpened and ConnectionClosed events on semaphores: first while the hub
 * breaks every session off, then while the client is disposed. The other test waits on
 * ConnectFailed after a wrong password.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Melvolin.ManagedClient.Test
{
    /// <summary>
    /// AutoReconnectMelvolinClient keeps a session up across a dropped hub connection,
    /// reports failed connects, and stops on Dispose.
    /// </summary>
    [Collection(StandInCollection.Name)]
    public class AutoReconnectTest
    {
        /// <summary>
        /// Upper bound for every wait. A wait that runs out returns false, so the Assert.True fails
        /// instead of the test hanging.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly StandInFixture _standIn;

        public AutoReconnectTest(StandInFixture standIn)
        {
            _standIn = standIn;
        }

        [Fact]
        public async Task ReconnectsAfterDropAndStopsOnDispose()
        {
            // Each event releases its semaphore once, so every WaitAsync below consumes exactly
            // one opened or closed event, in order.
            var opened = new SemaphoreSlim(0);
            var closed = new SemaphoreSlim(0);
            var client = new AutoReconnectMelvolinClient(_standIn.ServiceId, _standIn.User, _standIn.Password, "test")
            {
                ReconnectCycle = TimeSpan.FromMilliseconds(200),
            };
            client.ConnectionOpened += c => opened.Release();
            client.ConnectionClosed += () => closed.Release();

            client.Start();
            Assert.True(await opened.WaitAsync(Wait));
            // The first connected instance is kept so the test can check that a different
            // MelvolinClient takes its place after the drop.
            var first = client.MelvolinClient;

            // DropAllSessions breaks sessions without a close handshake, so the old instance is
            // expected to record ClientTcpFailure as its reason.
            _standIn.Server.DropAllSessions();
            Assert.True(await closed.WaitAsync(Wait));
            Assert.True(await opened.WaitAsync(Wait));
            Assert.True(client.MelvolinClient.IsConnected);
            Assert.NotSame(first, client.MelvolinClient);
            Assert.Equal(ClientDisconnectReason.ClientTcpFailure, first.LastDisconnectReason);

            client.Dispose();
            Assert.True(await closed.WaitAsync(Wait));
            // After Dispose the semaphore must stay at zero for another 500 ms, which shows that
            // no reconnect followed the final close.
            await Task.Delay(500);
            Assert.Equal(0, opened.CurrentCount);
        }

        [Fact]
        public async Task ReportsFailedConnect()
        {
            // TrySetResult is used because ConnectFailed can fire again on later attempts; only
            // the first result counts.
            var failed = new TaskCompletionSource<ClientConnectResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var client = new AutoReconnectMelvolinClient(_standIn.ServiceId, _standIn.User, "wrong password", "test");
            client.ConnectFailed += result => failed.TrySetResult(result);

            client.Start();

            Assert.Equal(ClientConnectResult.AuthenticationFailed, await failed.Task.WaitAsync(Wait));
        }
    }
}
