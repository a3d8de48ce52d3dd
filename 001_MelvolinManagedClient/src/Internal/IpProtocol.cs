/*
 * Transport of a socket association, with UDP as 0 and TCP as 1.
 */
namespace Melvolin.ManagedClient.Internal
{
    internal enum IpProtocol
    {
        Udp = 0,
        Tcp = 1,
    }
}
