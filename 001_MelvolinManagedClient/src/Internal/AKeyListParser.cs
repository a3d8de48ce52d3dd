/*
 * Builds a list of AKey entries from the array under the "AKeys" property of a JSON object, taking
 * each item's "Name" and "Key" values as strings.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Melvolin.ManagedClient.Internal
{
    internal class AKeyListParser
    {
        public List<AKey> AKeys { get; }

        public AKeyListParser(JObject json)
        {
            AKeys = new List<AKey>();
            foreach (var item in json["AKeys"])
            {
                AKeys.Add(new AKey(item["Name"].ToString(), item["Key"].ToString()));
            }
        }
    }
}
