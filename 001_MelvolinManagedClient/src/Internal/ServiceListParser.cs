/*
 * Turns the Services array of a JSON object into ServiceInfo objects, one per element and in the
 * same order.
 */
using System.Collections.Generic;

using Newtonsoft.Json.Linq;


namespace Melvolin.ManagedClient.Internal
{
    internal class ServiceListParser
    {
        public ServiceListParser(JObject json)
        {
            Services = new List<ServiceInfo>();

            foreach (var serviceJson in json["Services"])
            {
                Services.Add(new ServiceInfo(serviceJson));
            }
        }

        public List<ServiceInfo> Services { get; }
    }
}
