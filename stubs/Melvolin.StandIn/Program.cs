// Stand-in for the service's web portal and hub, and for the devices at the remote site, on
// 127.0.0.1 only. It is not the real service: see README.md.
namespace Melvolin.StandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
        }
    }
}
