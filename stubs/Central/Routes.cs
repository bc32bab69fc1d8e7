// Stand-in for the central server, its auth (OAuth) server and the AMES loyalty API: the routes, each
// answering the request and answer shapes its caller in the store code uses (see README.md).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Central
{
    public sealed partial class CentralServer
    {
        private Reply Route(Request r)
        {
            if (r.Port == Settings.AmesPort) return Ames(r);
            var forced = DataReply(r, true);
            if (forced != null) return forced;
            var path = r.Path.ToLowerInvariant();
            var post = r.Method == "POST";
            // Auth server: anonymous calls.
            if (post && path == "connect/token") return Token(r);
            if (post && path == "api/clientregistration/register") return Register(r);
            if (path == "api/clientregistration/status") return RegistrationStatus(r);
            // Everything else needs a bearer token issued here.
            var client = TokenClient(r);
            if (client == null) return Reply.Json(new { error = "invalid_token" }, 401);
            if (post && path == "api/plugin/getplugindata") return PluginData(r, client);
            if (post && (path == "api/plugin/log" || path == "api/autoupdater/savelog")) return Reply.Of(204);
            if (r.Method == "GET" && path == "api/instruction") return Instructions(client);
            if (post && path == "api/instruction/updateinstructionstatus") return ConfirmInstructions(r, client);
            if (post && path == "api/instruction/uploadcompressedlogfiles") return r.Parts.Any(p => p["SavedAs"] != null) ? Reply.Of(200) : Reply.Json(new { error = "no files" }, 400);
            if (post && path == "api/product") return Reply.Json(Guid.NewGuid().ToString());
            if (r.Method == "GET" && path.StartsWith("api/product/")) return ProductZip(r.Path.Substring("api/product/".Length));
            if (r.Method == "GET" && path == "api/specialoffer")
                return File.Exists(Path.Combine(DataFolder, "SpecialOffer.xml")) ? new Reply { Status = 200, Body = File.ReadAllBytes(Path.Combine(DataFolder, "SpecialOffer.xml")), ContentType = "application/xml" } : Reply.Of(404);
            if (post && path.StartsWith("api/wholesaleandclientappdata"))
                return DataReply(r, false) ?? Reply.Json(new { Received = (Prop(r.Json, "list") as JArray)?.Count ?? 0 });
            if (post && path == "api/package/upload") return Package(r);
            // Generic: data/<METHOD>/<path>, else 404 (multipart uploads are kept whatever the path).
            return DataReply(r, false) ?? (r.Parts.Any(p => p["SavedAs"] != null) ? Reply.Of(200) : Reply.Json(new { error = "no data for " + r.Method + " /" + r.Path }, 404));
        }

        /// <summary>OAuthService.Login: form client_id, client_secret, grant_type=client_credentials, scope, client_ver, device_id.</summary>
        private Reply Token(Request r)
        {
            var id = r.Get("client_id");
            var client = id == null ? null : Client(id);
            // A client without ClientSecret in the data logs in with any secret.
            if (client == null || r.Get("grant_type") != "client_credentials"
                || (client["ClientSecret"] != null && (string)client["ClientSecret"] != r.Get("client_secret")))
                return Reply.Json(new { error = "invalid_client" }, 400);
            var token = Guid.NewGuid().ToString("N");
            var expiresIn = (int?)client["ExpiresIn"] ?? 3600;
            tokens[token] = ((string)client["ClientId"], DateTime.UtcNow.AddSeconds(expiresIn));
            // "parameters" is a string holding a JSON object of string values.
            var parameters = client["Parameters"] as JObject;
            return Reply.Json(new
            {
                access_token = token,
                expires_in = expiresIn,
                token_type = "Bearer",
                parameters = parameters == null ? (string)client["Parameters"] : JsonConvert.SerializeObject(parameters.Properties().ToDictionary(
                    p => p.Name, p => p.Value.Type == JTokenType.String ? (string)p.Value : p.Value.ToString(Formatting.None)))
            });
        }

        /// <summary>OAuthService.RegisterNewClient: {clientId, clientSecret, scopes, additionalInfo}.</summary>
        private Reply Register(Request r)
        {
            var id = (string)Prop(r.Json, "clientId");
            if (string.IsNullOrWhiteSpace(id)) return Reply.Json(new { error = "clientId missing" }, 400);
            registered[id] = 1;
            return Reply.Of(200);
        }

        /// <summary>OAuthService.CheckRegistrationStatus: ?clientId= gives {Status}: the data's Status, New (1) for a client registered here only.</summary>
        private Reply RegistrationStatus(Request r)
        {
            var id = r.Get("clientId") ?? "";
            var client = Client(id);
            if (client != null) return Reply.Json(new { Status = (int?)client["Status"] ?? 1 });
            return registered.TryGetValue(id, out var status) ? Reply.Json(new { Status = status }) : Reply.Json(new { error = "unknown client" }, 404);
        }

        /// <summary>OAuthService.GetPluginAuthorizationAsync: {requestDto:[{PluginName, AuthKey, ...}]} gives {List:[...]}.</summary>
        private Reply PluginData(Request r, string clientId)
        {
            var plugins = Client(clientId)?["Plugins"] as JObject ?? new JObject();
            var list = (Prop(r.Json, "requestDto") as JArray ?? new JArray()).Select(item =>
            {
                var name = (string)Prop(item, "PluginName");
                var p = name == null ? null : plugins[name] as JObject;
                // Authorized when the data names the plugin, does not say IsAuthorized false and its AuthKey (if given) matches.
                var ok = p != null && ((bool?)p["IsAuthorized"] ?? true)
                         && (p["AuthKey"] == null || (string)p["AuthKey"] == (string)Prop(item, "AuthKey"));
                var parameters = ok ? p["Parameters"] : null;
                return new
                {
                    PluginName = name,
                    IsAuthorized = ok,
                    CronExpression = ok ? (string)p["CronExpression"] : null,
                    ConnectionStringAllowed = ok && ((bool?)p["ConnectionStringAllowed"] ?? false),
                    Parameters = parameters == null || parameters.Type == JTokenType.Null ? null : parameters.Type == JTokenType.String ? (string)parameters : parameters.ToString(Formatting.None)
                };
            }).ToList();
            return Reply.Json(new { List = list });
        }

        /// <summary>OAuthService.GetInstructions: the queued instructions of data/instructions.json not yet confirmed, 204 when none.</summary>
        private Reply Instructions(string clientId)
        {
            var queued = (ReadData("instructions.json") as JArray ?? new JArray()).OfType<JObject>()
                .Where(i => (i["ClientId"] == null || string.Equals((string)i["ClientId"], clientId, StringComparison.OrdinalIgnoreCase))
                            && !instructionStatus.ContainsKey(clientId + "|" + (string)i["Id"]))
                .Select(i => new JObject(i.Properties().Where(p => p.Name != "ClientId")))
                .ToList();
            return queued.Count == 0 ? Reply.Of(204) : Reply.Json(queued);
        }

        /// <summary>OAuthService.UpdateInstructionStatus: {List:[{Id, Status, ErrorMessage}]}; a confirmed instruction is no longer handed out.</summary>
        private Reply ConfirmInstructions(Request r, string clientId)
        {
            var list = Prop(r.Json, "List") as JArray;
            if (list == null) return Reply.Json(new { error = "List missing" }, 400);
            foreach (var item in list) instructionStatus[clientId + "|" + (string)Prop(item, "Id")] = (int?)Prop(item, "Status") ?? 0;
            return Reply.Of(204);
        }

        /// <summary>GET api/Product/{id}: a zip of {id}.part1..3 from data/product/part1..3.*; 404 for the first N polls of an id (data/product/ready-after.txt).</summary>
        private Reply ProductZip(string id)
        {
            var folder = Path.Combine(DataFolder, "product");
            var readyAfter = File.Exists(Path.Combine(folder, "ready-after.txt")) ? int.Parse(File.ReadAllText(Path.Combine(folder, "ready-after.txt")).Trim()) : 0;
            if (productPolls.AddOrUpdate(id, 1, (_, n) => n + 1) <= readyAfter || !Directory.Exists(folder)) return Reply.Of(404);
            using (var ms = new MemoryStream())
            {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    for (var k = 1; k <= 3; k++)
                    {
                        var part = Directory.GetFiles(folder, $"part{k}.*").FirstOrDefault();
                        if (part == null) continue;
                        using (var s = zip.CreateEntry($"{id}.part{k}").Open())
                        {
                            var bytes = File.ReadAllBytes(part);
                            s.Write(bytes, 0, bytes.Length);
                        }
                    }
                }
                return new Reply { Status = 200, Body = ms.ToArray(), ContentType = "application/zip" };
            }
        }

        /// <summary>Zip package upload (SendPostZipToCentral): multipart file + ImportId, PackageNumber, TotalPackages.</summary>
        private Reply Package(Request r)
        {
            if (!r.Parts.Any(p => p["SavedAs"] != null)) return Reply.Json(new { error = "no file" }, 400);
            var importId = r.Get("ImportId") ?? "";
            int.TryParse(r.Get("PackageNumber"), out var number);
            int.TryParse(r.Get("TotalPackages"), out var total);
            var received = packages.GetOrAdd(importId, _ => new ConcurrentDictionary<int, bool>());
            received[number] = true;
            return Reply.Json(new { ImportId = importId, PackageNumber = number, TotalPackages = total, Complete = received.Count >= total });
        }

        /// <summary>AMES POST .../offers/sync: multipart file + storeId, headers ApiKey and Authorization: Bearer with the shop's key from data/ames/stores.json.</summary>
        private Reply Ames(Request r)
        {
            if (r.Method != "POST" || !r.Path.EndsWith("offers/sync", StringComparison.OrdinalIgnoreCase)) return Reply.Of(404);
            var storeId = r.Get("storeId");
            var key = storeId == null ? null : (string)(ReadData(Path.Combine("ames", "stores.json")) as JObject)?[storeId];
            if (key == null) return Reply.Json(new { error = "unknown storeId " + storeId }, 400);
            r.Headers.TryGetValue("ApiKey", out var apiKey);
            if (apiKey != key || r.Authorization != "Bearer " + key) return Reply.Json(new { error = "invalid key" }, 401);
            if (!r.Parts.Any(p => (string)p["Name"] == "file" && p["SavedAs"] != null)) return Reply.Json(new { error = "file missing" }, 400);
            return Reply.Json(new { storeId, status = "accepted" });
        }
    }
}
