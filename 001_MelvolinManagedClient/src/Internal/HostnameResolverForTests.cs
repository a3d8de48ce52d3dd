using System;
using System.Net;
using System.Net.Sockets;

namespace Melvolin.ManagedClient.Internal
{
    /// <summary>
    /// Redirects hub hostnames to loopback so tests can run against a local backend.
    /// </summary>
    internal static class HostnameResolverForTests
    {
        /// <summary>
        /// provides a delegate to change host name to ip: force loopback as backend
        /// </summary>
        internal static HostnameHook StandardTestResolverHookIpV4 => host =>
        {
            // Matches by suffix, so any subdomain of the test hub name goes to loopback; returning
            // null keeps normal resolution.
            if (host.EndsWith("hub.testbackend.example"))
            {
                return IPAddress.Loopback;
            }

            return null;
        };

        /// <summary>
        /// provides a delegate to change host name to ip: force loopback as backend
        /// </summary>
        internal static HostnameHook StandardTestResolverHookIpV6 => host =>
        {
            if (host.EndsWith("hub.testbackend.example"))
            {
                return IPAddress.IPv6Loopback;
            }

            return null;
        };

        /// <summary>
        /// Returns the URI unchanged when there is no hook or the hook returns null.
        /// </summary>
        public static Uri ApplyHostnameHook(HostnameHook dnsHook, Uri originalUri)
        {
            if (dnsHook == null)
            {
                return originalUri;
            }

            var ipOfHost = dnsHook(originalUri.Host);
            if (ipOfHost == null)
            {
                return originalUri;
            }

            var hostReplacementTarget = ipOfHost.ToString();
            if (ipOfHost.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // IPv6 literals need brackets in a URI, so "::1" becomes "[::1]".
                hostReplacementTarget = "[" + hostReplacementTarget + "]";
            }

            // Replaces the host in the authority part only; path and query stay as they are.
            return new UriBuilder(originalUri) { Host = hostReplacementTarget }.Uri;
        }

        internal delegate IPAddress HostnameHook(string host);
    }
}
