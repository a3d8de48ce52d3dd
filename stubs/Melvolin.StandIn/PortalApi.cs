// Stand-in for the service's web portal (not the real service): the JSON calls under
// api/melvolin-client/ that the client makes (001 WebServiceCaller.cs and its callers), answered
// from StandInData and from what earlier calls changed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Melvolin.StandIn
{
    /// <summary>
    /// The portal's calls. Every answer carries "ResponseCode": 0 for success, otherwise the code
    /// the client maps (001 Internal/PortalClientApiResponseCode.cs). Connection infos issue session
    /// tickets, which the hub redeems once.
    /// </summary>
    internal sealed class PortalApi
    {
        private const int Success = 0;
        private const int AuthenticationError = 1;
        private const int UnknownServiceId = 2;
        private const int MisformattedServiceId = 3;
        private const int ServiceNotConnected = 4;
        private const int NotAuthorizedForService = 6;
        private const int AlreadyExists = 12;
        private const int ParameterError = 13;

        private readonly StandInData _data;
        private readonly Uri _hubUri;
        private readonly Dictionary<string, string> _tickets = new Dictionary<string, string>();

        public PortalApi(StandInData data, Uri hubUri)
        {
            _data = data;
            _hubUri = hubUri;
        }

        /// <summary>
        /// Answers the call <paramref name="name"/>, or returns null for a name the portal does not
        /// have.
        /// </summary>
        public JsonObject Call(string name, JsonObject request)
        {
            lock (_data)
            {
                try
                {
                    switch (name)
                    {
                        case "get_connection_info":
                            return IssueConnectionInfo(UserService(request, "serviceId"));
                        case "get_connection_info_akey":
                            return IssueConnectionInfo(KeyOf(request, "AKey", "shortServiceId").Service);
                        case "get_user_services":
                            var user = Authenticate(request);
                            var services = new JsonArray(_data.Services
                                .Where(s => user.Services.Any(id => SameId(id, s.Id)))
                                .Select(s => (JsonNode)s.ToServiceInfoJson()).ToArray());
                            return Ok("Services", services);
                        case "get_device_infos":
                            return Ok("DeviceInfos", KeyOf(request, "AKey", "shortServiceId").Service.ToServiceInfoJson());
                        case "get_akeys":
                            return Ok("AKeys", KeyList(UserService(request, "serviceId").AKeys));
                        case "create_akey":
                            return CreateKey(UserService(request, "serviceId"), Text(request, "keyName"));
                        case "delete_akey":
                            var owner = UserService(request, "serviceId");
                            if (owner.AKeys.RemoveAll(k => k.Key == Text(request, "aKey")) == 0)
                            {
                                throw new PortalRefusal(ParameterError);
                            }

                            return Ok(null, null);
                        case "validate_akey":
                            var key = KeyOf(request, "Key", "ServiceId").Key;
                            var answer = Ok("DisplayName", key.Name);
                            answer["Key"] = key.Key;
                            return answer;
                        default:
                            return null;
                    }
                }
                catch (PortalRefusal refusal)
                {
                    return new JsonObject { ["ResponseCode"] = refusal.Code };
                }
            }
        }

        /// <summary>
        /// Returns the service a ticket was issued for and forgets the ticket, or null when the
        /// ticket is unknown or was issued for another service.
        /// </summary>
        public StandInService RedeemTicket(string ticket, string fullServiceId)
        {
            lock (_data)
            {
                if (ticket == null || !_tickets.Remove(ticket, out var serviceId) || Normalize(fullServiceId) != serviceId)
                {
                    return null;
                }

                return _data.Services.First(s => s.Id == serviceId);
            }
        }

        private JsonObject IssueConnectionInfo(StandInService service)
        {
            if (!service.IsOnline)
            {
                throw new PortalRefusal(ServiceNotConnected);
            }

            var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            _tickets[ticket] = service.Id;
            var answer = Ok("HubUrl", _hubUri.ToString());
            answer["ServiceId"] = service.Id;
            answer["SessionTicket"] = ticket;
            return answer;
        }

        private JsonObject CreateKey(StandInService service, string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new PortalRefusal(ParameterError);
            }

            if (service.AKeys.Any(k => k.Name == name))
            {
                throw new PortalRefusal(AlreadyExists);
            }

            var key = new StandInAKey { Name = name, Key = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant() };
            service.AKeys.Add(key);
            return Ok("AKeys", KeyList(new[] { key }));
        }

        private StandInUser Authenticate(JsonObject request)
        {
            var name = Text(request, "User");
            var user = _data.Users.FirstOrDefault(u => string.Equals(u.User, name, StringComparison.OrdinalIgnoreCase));
            if (user == null || user.Password != Text(request, "Password"))
            {
                throw new PortalRefusal(AuthenticationError);
            }

            return user;
        }

        /// <summary>
        /// The service named in the request, which the authenticated user must be allowed to use.
        /// </summary>
        private StandInService UserService(JsonObject request, string idField)
        {
            var user = Authenticate(request);
            var service = FindService(Text(request, idField));
            if (!user.Services.Any(id => SameId(id, service.Id)))
            {
                throw new PortalRefusal(NotAuthorizedForService);
            }

            return service;
        }

        private (StandInService Service, StandInAKey Key) KeyOf(JsonObject request, string keyField, string idField)
        {
            var service = FindService(Text(request, idField));
            var key = service.AKeys.FirstOrDefault(k => k.Key == Text(request, keyField));
            if (key == null)
            {
                throw new PortalRefusal(AuthenticationError);
            }

            return (service, key);
        }

        /// <summary>
        /// Finds a service by its short or full id, in any of the written forms ("AB-CDEFGHIJ").
        /// </summary>
        private StandInService FindService(string id)
        {
            if (id == null)
            {
                throw new PortalRefusal(ParameterError);
            }

            id = Normalize(id);
            if (id.Length != 10 && id.Length != 20)
            {
                throw new PortalRefusal(MisformattedServiceId);
            }

            return _data.Services.FirstOrDefault(s => SameId(s.Id, id))
                   ?? throw new PortalRefusal(UnknownServiceId);
        }

        private static bool SameId(string a, string b)
        {
            a = Normalize(a);
            b = Normalize(b);
            return a.Length == b.Length ? a == b : a.Substring(0, 10) == b.Substring(0, 10);
        }

        private static string Normalize(string id)
        {
            return new string((id ?? string.Empty).ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());
        }

        private static string Text(JsonObject request, string field)
        {
            return request[field] is JsonValue value && value.TryGetValue(out string text) ? text : null;
        }

        private static JsonArray KeyList(IEnumerable<StandInAKey> keys)
        {
            return new JsonArray(keys.Select(k => (JsonNode)new JsonObject { ["Name"] = k.Name, ["Key"] = k.Key }).ToArray());
        }

        private static JsonObject Ok(string field, JsonNode value)
        {
            var answer = new JsonObject { ["ResponseCode"] = Success };
            if (field != null)
            {
                answer[field] = value;
            }

            return answer;
        }

        /// <summary>
        /// Ends a call with a non-zero response code.
        /// </summary>
        private sealed class PortalRefusal : Exception
        {
            public PortalRefusal(int code)
            {
                Code = code;
            }

            public int Code { get; }
        }
    }
}
