using System.Runtime.CompilerServices;

// The tests reach the proxies' internal parts (KNX/IP messages, the relay, the test mode of the
// discovery) as 001's tests reach its internals.
[assembly: InternalsVisibleTo("Melvolin.ManagedClient.Test")]
