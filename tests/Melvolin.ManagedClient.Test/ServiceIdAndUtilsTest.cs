/*
 * Unit tests that need no server. They cover ServiceId parsing and equality, the rejection of
 * malformed registration ids, the shutdown of AsyncTaskRunnerWithCounter, and URL conversion by
 * MelvolinHttpProxyUtils. The class has no collection attribute, so xUnit may run it in parallel
 * with the fixture's collection.
 */
using System;
using Xunit;

namespace Melvolin.ManagedClient.Test
{
    /// <summary>
    /// Service ids, registration id checksum, the web-proxy URL mapping and the client's action
    /// runner (no hub needed).
    /// </summary>
    public class ServiceIdAndUtilsTest
    {
        /// <summary>
        /// A valid id used by every test here; each invalid case below changes it in one way.
        /// </summary>
        private const string RegistrationId = "AB12CDEFGHJKLMNPQRZT";

        [Fact]
        public void LongServiceIdIsCheckedAndPrintsShort()
        {
            // The lowercase form with dashes must come out as the uppercase id without dashes.
            var id = new ServiceId("ab12-cdefgh-jklmnp-qrzt", false);

            Assert.Equal(RegistrationId, id.Id);
            Assert.Equal("AB-12CDEFGH", id.ShortId);
            Assert.Equal(new ServiceId(RegistrationId), id);
            // Looking up an id built another way in a HashSet checks that the hash codes agree
            // with Equals.
            Assert.Contains(new ServiceId(RegistrationId), new System.Collections.Generic.HashSet<ServiceId> { id });
            // The ten-character form is accepted as well.
            Assert.True(ServiceId.IsValidId("AB12CDEFGH"));
        }

        [Theory]
        [InlineData("AB12CDEFGHJKLMNPQRZU")] // checksum off by one
        [InlineData("AB12CDEFGHJKLMNPQ1ZT")] // '1' is only allowed in the first four positions
        [InlineData("AB12CDEFGHJKLMNPQ:ZT")] // not a letter or digit
        [InlineData("AB12CDEFGHJKLMNPQRZ")]  // too short
        public void InvalidRegistrationIdsAreRejected(string id)
        {
            Assert.False(MelvolinClient.CheckRegistrationId(id));
            // Setting an invalid Id throws, so a ServiceId cannot hold an id that
            // CheckRegistrationId rejects.
            Assert.Throws<ArgumentException>(() => new ServiceId(RegistrationId) { Id = id });
        }

        [Fact]
        public void RunnerStopRunsTheActionsStillQueued()
        {
            var runner = new Internal.AsyncTaskRunnerWithCounter(Logging.GetLogger(typeof(ServiceIdAndUtilsTest)), "test");
            var ran = 0;
            // The sleeping action keeps the runner busy, so the second action is still queued at
            // the stop; ran being 1 shows that stopping ran it rather than dropping it.
            runner.ProcessAsync(() => System.Threading.Thread.Sleep(200));
            runner.ProcessAsync(() => ran++);

            Assert.True(runner.StopAndWaitForAllFinished());
            Assert.Equal(1, ran);
        }

        [Fact]
        public void RemoteUrlIsMappedToProxyHost()
        {
            var utils = new MelvolinHttpProxyUtils();
            var serviceId = new ServiceId(RegistrationId);

            // The whole expected URL is compared, so any change to the host encoding, the short
            // id, the default domain or the query handling fails here.
            Assert.Equal("https://my--cam-lan-h8080-ab12cdefgh.webproxy.example/live?x=1",
                utils.ConvertRemoteUriToMelvolinHttpProxyUri(new Uri("http://my-cam.lan:8080/live?x=1"), serviceId).ToString());
            // With an access key, the key is added to the query string.
            Assert.Equal("https://nas-u-ab12cdefgh.webproxy.example/?melvolinPermanentAKey=KEY123",
                utils.ConvertRemoteUriToMelvolinHttpProxyUri(new Uri("https://nas/"), serviceId, new AKey("n", "KEY123")).ToString());

            // Set before the third call, which also passes its own domain; the expected host and
            // the query merged with the existing parameters change to match.
            utils.EnableCertificateValidationForRemoteSslConnection = true;
            Assert.Equal("https://nas-s444-ab12cdefgh.proxy.test/a?b=c&melvolinPermanentAKey=K",
                utils.ConvertRemoteUriToMelvolinHttpProxyUri(new Uri("https://nas:444/a?b=c"), serviceId, new AKey("n", "K"), "proxy.test").ToString());
        }
    }
}
