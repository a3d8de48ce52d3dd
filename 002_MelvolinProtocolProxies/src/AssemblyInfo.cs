using System.Runtime.CompilerServices;

// The tests reach the proxies' internal parts (KNX/IP messages, the relay, the test mode of the
// discovery) as 001's tests reach its internals.
[assembly: InternalsVisibleTo("Melvolin.ManagedClient.Test")]
// The example program sets the discovery's local-device mode when its remote site is this
// machine (the stand-ins).
[assembly: InternalsVisibleTo("Melvolin.Example")]
