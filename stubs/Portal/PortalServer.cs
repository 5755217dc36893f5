// Stand-in for the developer portal's web services that AppleDeveloperServices (013) calls, which
// this machine cannot reach: an HTTP server on 127.0.0.1 that answers the requests the client sends
// (the Foundation stand-in points them here through DEVELOPER_PORTAL_URL, keeping path and query):
// the sign-in with its two-step code and the service key script, the plist services
// (services/{version}/[{platform}/]{action}.action), the account's form and JSON services
// (services-account/{version}/account/{platform}/{area}/{action}.action) and the root certificates.
// It keeps one account with its teams in {state}/portal.plist, in the form the services answer;
// added devices, app ids, groups and merchants are listed afterwards, a certificate request comes back
// as a certificate signed by the stand-in's own CA (kept in the folder), and a provisioning profile is
// a property list signed as CMS by that CA, naming its app id, certificates and devices.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;
using Claunia.PropertyList;

namespace DeveloperPortalStandIn
{
    public class PortalServer : IDisposable
    {
        // The certificate types that the client asks for, by id: display name, platform.
        static readonly Dictionary<string, (string Name, string Platform)> CertificateTypes = new()
        {
            ["5QPB9NHCEI"] = ("iOS Development", "ios"),
            ["R58UK2EWSO"] = ("iOS Distribution", "ios"),
            ["749Y1QAGU7"] = ("Mac Development", "mac"),
            ["HXZEUKP0FP"] = ("Mac App Distribution", "mac"),
            ["2PQI8IDXNH"] = ("Mac Installer Distribution", "mac"),
            ["W0EURJRMC5"] = ("Developer ID Application", "mac"),
            ["OYVN2GW35E"] = ("Developer ID Installer", "mac"),
        };

        static readonly string[] RequestKeys = { "DTDK_Platform", "clientId", "protocolVersion", "requestId", "userLocale", "appIdId", "teamId" };

        readonly HttpListener listener = new HttpListener();
        readonly object gate = new object();
        readonly NSDictionary state;
        readonly X509Certificate2 wwdrCA, developerIdCA;
        readonly HashSet<string> sessions = new HashSet<string>();
        readonly Dictionary<string, (string Scnt, bool Verified)> twoStep = new Dictionary<string, (string, bool)>();
        readonly string csrf = NewId(32), csrfTs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();

        public string Url { get; }
        public string Folder { get; }
        public string UserName => Account.String("appleId");
        NSDictionary Account => (NSDictionary)state["account"];
        string StateFile => Path.Combine(Folder, "portal.plist");

        PortalServer(string folder, int port, NSDictionary state)
        {
            Folder = folder;
            Url = $"http://127.0.0.1:{port}/";
            this.state = state;
            wwdrCA = LoadCA("wwdr.pfx", "Developer Portal Stand-in WWDR CA");
            developerIdCA = LoadCA("developerid.pfx", "Developer Portal Stand-in Developer ID CA");
            Save();
            listener.Prefixes.Add(Url);
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        /// <summary>Starts the stand-in on the folder's account; the first start makes the account from user and password.</summary>
        public static PortalServer Start(string folder, int port, string user = null, string password = null, string code = null)
        {
            folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, "portal.plist");
            var state = File.Exists(file) ? (NSDictionary)PropertyListParser.Parse(File.ReadAllBytes(file)) : NewAccount(user, password, code);
            if (port == 0)
            {
                var free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
            }
            return new PortalServer(folder, port, state);
        }

        // A new account: the developer, and one team of which the developer is the admin for iOS and
        // Mac, holding one pass type id (no call of the client adds one).
        static NSDictionary NewAccount(string user, string password, string code)
        {
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password))
                throw new ArgumentException("A new portal account needs -user and -password.");
            var teamId = NewId(10);
            var name = user.Split('@')[0];
            // The first name is the part of the Apple ID before @, with its first letter raised,
            // and the last name is always Developer. The real service keeps the name the developer
            // registered.
            var account = Dict(("appleId", user), ("password", password), ("personId", new NSNumber(RandomNumberGenerator.GetInt32(1000000, 9999999))),
                ("developerId", NewId(10)), ("developerStatus", "active"), ("firstName", char.ToUpper(name[0]) + name.Substring(1)), ("lastName", "Developer"), ("email", user));
            // The real service sends a fresh code to a trusted device for each sign-in. Here the
            // code is fixed when the account is made, and every two-step sign-in takes that same
            // code.
            if (!string.IsNullOrEmpty(code))
                account.Add("twoStepCode", code);
            var team = Dict(("teamId", teamId), ("name", account.String("firstName") + " Developer Team"), ("status", "active"), ("type", "Company/Organization"),
                ("memberships", new NSArray(Dict(("membershipId", NewId(10)), ("membershipProductId", "ds1"), ("name", "Apple Developer Program"), ("status", "active"), ("platform", "ios")))),
                ("currentTeamMember", Dict(("teamMemberId", NewId(10)), ("personId", account["personId"]), ("roles", new NSArray(new NSString("TEAM_ADMIN"), new NSString("MAC_PROGRAM_TEAM_ADMIN"))))),
                ("devices", new NSArray()), ("appIds", new NSArray()), ("applicationGroups", new NSArray()), ("merchants", new NSArray()),
                ("shoeboxes", new NSArray(Dict(("shoeboxId", NewId(10)), ("identifier", $"pass.{teamId.ToLowerInvariant()}.card"), ("name", "Card")))),
                ("certificates", new NSArray()), ("profiles", new NSArray()));
            return Dict(("account", account), ("serviceKey", NewId(32)), ("teams", new NSArray(team)));
        }

        X509Certificate2 LoadCA(string file, string name)
        {
            var path = Path.Combine(Folder, file);
            if (!File.Exists(path))
            {
                using var key = RSA.Create(2048);
                var request = new CertificateRequest($"CN={name}, OU=stubs/Portal, O=Apple Inc. (stand-in), C=US", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature, true));
                using var ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
                File.WriteAllBytes(path, ca.Export(X509ContentType.Pkcs12));
            }
            return X509CertificateLoader.LoadPkcs12FromFile(path, null, X509KeyStorageFlags.Exportable);
        }

        void Save() => File.WriteAllText(StateFile, state.ToXmlPropertyList());

        public void Dispose()
        {
            listener.Close();
            wwdrCA.Dispose();
            developerIdCA.Dispose();
        }

        void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception ex) when (ex is ObjectDisposedException || ex is HttpListenerException)
            {
                return;
            }

            var response = context.Response;
            try
            {
                byte[] body;
                using (var memory = new MemoryStream())
                {
                    context.Request.InputStream.CopyTo(memory);
                    body = memory.ToArray();
                }
                Answer answer;
                lock (gate)
                    answer = Handle(context.Request, body);
                response.StatusCode = answer.Status;
                response.ContentType = answer.ContentType;
                foreach (var (name, value) in answer.Headers)
                {
                    if (name == "Location")
                        response.RedirectLocation = value;
                    else
                        response.AppendHeader(name, value);
                }
                response.ContentLength64 = answer.Body.Length;
                response.OutputStream.Write(answer.Body);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"{context.Request.Url}: {ex}");
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }

        class Answer
        {
            public int Status = 200;
            public string ContentType = "application/json";
            public byte[] Body = new byte[0];
            public List<(string, string)> Headers = new List<(string, string)>();

            public static Answer Json(JsonNode json, int status = 200) =>
                new Answer { Status = status, Body = Encoding.UTF8.GetBytes(json.ToJsonString()) };

            public static Answer Plist(NSDictionary plist) =>
                new Answer { ContentType = "text/x-xml-plist", Body = Encoding.UTF8.GetBytes(plist.ToXmlPropertyList()) };
        }

        Answer Handle(HttpListenerRequest request, byte[] body)
        {
            var path = request.Url.AbsolutePath;
            var parts = path.Trim('/').Split('/');
            switch (path)
            {
                case "/itc/static-resources/controllers/login_cntrl.js":
                    return new Answer { ContentType = "application/javascript", Body = Encoding.UTF8.GetBytes($"var itcServiceKey = '{state.String("serviceKey")}';\n") };
                case "/WebObjects/iTunesConnect.woa/wa":
                    return new Answer { ContentType = "text/html" };
                case "/appleauth/auth/signin":
                    return SignIn(request, JsonNode.Parse(body));
                case "/appleauth/auth":
                case "/appleauth/auth/verify/trusteddevice/securitycode":
                case "/appleauth/auth/2sv/trust":
                    return TwoStep(request, path, body);
            }

            // Only these two file names are served from this folder, and any other name gets 404.
            // The real certificate authority folder holds further CA files.
            if (parts[0] == "certificationauthority")
                return parts[1] == "DeveloperIDCA.cer" || parts[1] == "AppleWWDRCA.cer"
                    ? new Answer { ContentType = "application/x-x509-ca-cert", Body = (parts[1] == "DeveloperIDCA.cer" ? developerIdCA : wwdrCA).Export(X509ContentType.Cert) }
                    : new Answer { Status = 404 };

            // Sessions live only in memory, never in portal.plist. Unlike the real service's
            // sessions, they never expire while the server runs, and they are all forgotten when
            // it restarts, so every client must sign in again.
            var signedIn = request.Cookies["myacinfo"] is Cookie cookie && sessions.Contains(cookie.Value);
            if (parts[0] == "services" && (parts.Length == 3 || parts.Length == 4))
            {
                var plist = (NSDictionary)PropertyListParser.Parse(body);
                var action = Path.GetFileNameWithoutExtension(parts[parts.Length - 1]);
                var platform = parts.Length == 4 ? parts[2].ToLowerInvariant() : null;
                NSDictionary answer;
                try
                {
                    answer = signedIn ? PlistService(action, platform, plist) : throw new PortalException(1100, "Your session has expired. Please log in.");
                }
                catch (PortalException ex)
                {
                    answer = Dict(("userString", ex.Message));
                    answer.Add("resultCode", new NSNumber(ex.Code));
                }
                if (!answer.ContainsKey("resultCode"))
                    answer.Add("resultCode", new NSNumber(0));
                answer.Add("requestId", plist.String("requestId") ?? "");
                return Answer.Plist(answer);
            }

            if (parts[0] == "services-account" && parts.Length == 6)
            {
                var form = request.HttpMethod == "POST" ? HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body)) : request.QueryString;
                try
                {
                    if (!signedIn)
                        throw new PortalException(1100, "Your session has expired. Please log in.");
                    return AccountService(parts[4] + "/" + Path.GetFileNameWithoutExtension(parts[5]), parts[3].ToLowerInvariant(), form, request.Headers["csrf"]);
                }
                catch (PortalException ex)
                {
                    return Answer.Json(new JsonObject { ["resultCode"] = ex.Code, ["userString"] = ex.Message }, ex.Code == 1100 ? 403 : 200);
                }
            }

            return new Answer { Status = 404 };
        }

        // The sign-in form posts the account name and password as JSON, with the service key of the
        // login script as widgetKey. With a two-step code the answer names the session that asks for it.
        Answer SignIn(HttpListenerRequest request, JsonNode body)
        {
            if (request.QueryString["widgetKey"] != state.String("serviceKey"))
                return Answer.Json(new JsonObject { ["serviceErrors"] = new JsonArray(new JsonObject { ["code"] = "-20001", ["message"] = "Unknown widget key." }) }, 401);
            if ((string)body["accountName"] != UserName || (string)body["password"] != Account.String("password"))
                return Answer.Json(new JsonObject { ["serviceErrors"] = new JsonArray(new JsonObject { ["code"] = "-20101", ["message"] = "Your Apple ID or password was incorrect." }) }, 401);
            if (Account.String("twoStepCode") == null)
                return SignedIn(new Answer());

            var sessionId = NewId(32);
            var scnt = NewId(32);
            twoStep[sessionId] = (scnt, false);
            var answer = Answer.Json(new JsonObject { ["authType"] = "hsa2" }, 409);
            answer.Headers.Add(("Location", "https://idmsa.apple.com/appleauth/auth"));
            answer.Headers.Add(("X-Apple-ID-Session-Id", sessionId));
            answer.Headers.Add(("scnt", scnt));
            return answer;
        }

        Answer SignedIn(Answer answer)
        {
            var session = NewId(48);
            sessions.Add(session);
            answer.Headers.Add(("Set-Cookie", $"myacinfo={session}; Path=/; HttpOnly"));
            return answer;
        }

        Answer TwoStep(HttpListenerRequest request, string path, byte[] body)
        {
            var sessionId = request.Headers["X-Apple-Id-Session-Id"] ?? "";
            if (!twoStep.TryGetValue(sessionId, out var pending) || pending.Scnt != request.Headers["scnt"])
                return Answer.Json(new JsonObject { ["serviceErrors"] = new JsonArray(new JsonObject { ["code"] = "-20528", ["message"] = "The session is not known." }) }, 401);
            var code = Account.String("twoStepCode");
            switch (path)
            {
                case "/appleauth/auth":
                    // The answer lists one made-up phone number, and this request sends no code
                    // anywhere. The real service lists the account's own trusted numbers and
                    // pushes a code to its devices.
                    return Answer.Json(new JsonObject
                    {
                        ["authenticationType"] = "hsa2",
                        ["hsa2Account"] = true,
                        ["trustedPhoneNumbers"] = new JsonArray(new JsonObject { ["id"] = 1, ["lastTwoDigits"] = "00", ["obfuscatedNumber"] = "(•••) •••-••00", ["pushMode"] = "sms" }),
                        ["securityCode"] = new JsonObject { ["length"] = code.Length, ["tooManyCodesSent"] = false, ["tooManyCodesValidated"] = false, ["securityCodeLocked"] = false },
                    });
                case "/appleauth/auth/verify/trusteddevice/securitycode":
                    if ((string)JsonNode.Parse(body)["securityCode"]?["code"] == code)
                    {
                        twoStep[sessionId] = (pending.Scnt, true);
                        return new Answer { Status = 204 };
                    }
                    return Answer.Json(new JsonObject
                    {
                        ["data"] = new JsonObject { ["sectionErrorKeys"] = new JsonArray(), ["sectionWarningKeys"] = new JsonArray(), ["sectionInfoKeys"] = new JsonArray(), ["validationErrors"] = new JsonArray("Incorrect verification code.") },
                        ["messages"] = new JsonObject { ["error"] = new JsonArray(), ["warn"] = new JsonArray(), ["info"] = new JsonArray() },
                        ["statusCode"] = "ERROR",
                    }, 400);
                default:
                    if (!pending.Verified)
                        return new Answer { Status = 401 };
                    twoStep.Remove(sessionId);
                    return SignedIn(new Answer { Status = 204 });
            }
        }

        class PortalException : Exception
        {
            public int Code { get; }

            public PortalException(int code, string message) : base(message)
            {
                Code = code;
            }
        }

        NSDictionary Team(string teamId) =>
            ((NSArray)state["teams"]).OfType<NSDictionary>().FirstOrDefault(t => t.String("teamId") == teamId)
            ?? throw new PortalException(1200, $"There is no team with the id '{teamId}' in your account.");

        static NSArray List(NSDictionary team, string key) => (NSArray)team[key];

        static NSDictionary Find(NSDictionary team, string key, string idKey, string id) =>
            List(team, key).OfType<NSDictionary>().FirstOrDefault(d => d.String(idKey) == id)
            ?? throw new PortalException(35, $"There is no item with the id '{id}' on this team.");

        NSDictionary PlistService(string action, string platform, NSDictionary request)
        {
            if (action == "viewDeveloper")
                return Dict(("developer", Copy(Account, "appleId", "password", "twoStepCode")));
            if (action == "listTeams")
                return Dict(("teams", new NSArray(((NSArray)state["teams"]).OfType<NSDictionary>()
                    .Select(t => Copy(t, "devices", "appIds", "applicationGroups", "merchants", "shoeboxes", "certificates", "profiles")).ToArray())));

            var team = Team(request.String("teamId"));
            NSDictionary app = request.ContainsKey("appIdId") ? Find(team, "appIds", "appIdId", request.String("appIdId")) : null;
            switch (action)
            {
                case "listShoeboxIds":
                    return Dict(("shoeboxIdList", List(team, "shoeboxes")));
                case "listAppIds":
                    return Dict(("appIds", new NSArray(List(team, "appIds").OfType<NSDictionary>().Where(a => a.String("appIdPlatform") == platform).Select(PublicApp).ToArray())));
                case "listApplicationGroups":
                    return Dict(("applicationGroupList", List(team, "applicationGroups")));
                case "listOMCs":
                    return Dict(("identifierList", List(team, "merchants")));
                case "listProvisioningProfiles":
                    return Dict(("provisioningProfiles", new NSArray(List(team, "profiles").OfType<NSDictionary>()
                        .Where(p => p.String("proProPlatform") == platform).Select(p => PublicProfile(team, p, false)).ToArray())));
                case "downloadProvisioningProfile":
                    return Dict(("provisioningProfile", PublicProfile(team, Find(team, "profiles", "provisioningProfileId", request.String("provisioningProfileId")), true)));
                case "downloadTeamProvisioningProfile":
                    return Dict(("provisioningProfile", PublicProfile(team, TeamProfile(team, app), true)));
                case "addAppId":
                    return Dict(("appId", PublicApp(AddAppId(team, platform, request))));
                case "updateAppId":
                    var features = (NSDictionary)app["features"];
                    var changes = request.Where(pair => !RequestKeys.Contains(pair.Key)).ToList();
                    if (changes.All(pair => features.ContainsKey(pair.Key) && features[pair.Key].Equals(pair.Value)))
                        throw new PortalException(9310, "The App ID already has these features.");
                    foreach (var pair in changes)
                        features[pair.Key] = pair.Value;
                    Save();
                    return Dict(("appId", PublicApp(app)));
                case "addApplicationGroup":
                    return Dict(("omcId", Add(team, "applicationGroups", "applicationGroup", "group.", request)));
                case "addOMC":
                    return Dict(("omcId", Add(team, "merchants", "omcId", "merchant.", request)));
                case "assignApplicationGroupsToAppId":
                    return Assign(team, app, "applicationGroups", request.String("applicationGroups"), "applicationGroup", "APG3427HIY");
                case "addOMCsForAppId":
                    return Assign(team, app, "merchants", request.String("omcIds"), "omcId", "OM633U5T5G");
                default:
                    throw new PortalException(404, $"Unknown action '{action}'.");
            }
        }

        static NSDictionary PublicApp(NSDictionary app) => Copy(app, "applicationGroups", "merchants");

        NSDictionary AddAppId(NSDictionary team, string platform, NSDictionary request)
        {
            var identifier = request.String("identifier") ?? "";
            if (!Regex.IsMatch(identifier, @"^([A-Za-z0-9-]+\.)*([A-Za-z0-9-]+|\*)$"))
                throw new PortalException(9400, $"'{identifier}' is not a valid identifier: use letters, digits, hyphens and periods.");
            if (List(team, "appIds").OfType<NSDictionary>().Any(a => a.String("identifier") == identifier && a.String("appIdPlatform") == platform))
                throw new PortalException(9401, $"An App ID with Identifier '{identifier}' is not available. Please enter a different string.");
            var app = Dict(("appIdId", NewId(10)), ("identifier", identifier), ("name", request.String("appIdName") ?? request.String("name")),
                ("prefix", team.String("teamId")), ("appIdPlatform", platform),
                ("features", Dict(("inAppPurchase", new NSNumber(true)), ("gameCenter", new NSNumber(platform == "ios")), ("push", new NSNumber(false)),
                    ("APG3427HIY", new NSNumber(false)), ("OM633U5T5G", new NSNumber(false)))),
                ("applicationGroups", new NSArray()), ("merchants", new NSArray()));
            List(team, "appIds").Add(app);
            Save();
            return app;
        }

        // An application group or a merchant id: its identifier starts with its kind's prefix and is new on the team.
        NSDictionary Add(NSDictionary team, string key, string idKey, string prefix, NSDictionary request)
        {
            var identifier = request.String("identifier") ?? "";
            if (!identifier.StartsWith(prefix) || identifier.Length == prefix.Length)
                throw new PortalException(9120, $"The identifier '{identifier}' is not valid: it must start with '{prefix}'.");
            if (List(team, key).OfType<NSDictionary>().Any(d => d.String("identifier") == identifier))
                throw new PortalException(9401, $"The identifier '{identifier}' is not available.");
            var item = Dict((idKey, NewId(10)), ("identifier", identifier), ("name", request.String("name") ?? identifier), ("prefix", team.String("teamId")), ("status", "current"));
            List(team, key).Add(item);
            Save();
            return item;
        }

        NSDictionary Assign(NSDictionary team, NSDictionary app, string key, string ids, string idKey, string feature)
        {
            var items = (ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(id => Find(team, key, idKey, id)).ToList();
            var assigned = (NSArray)app[key];
            foreach (var id in items.Select(i => i.String(idKey)).Where(id => !assigned.OfType<NSString>().Any(s => s.Content == id)))
                assigned.Add(new NSString(id));
            ((NSDictionary)app["features"])[feature] = new NSNumber(assigned.Count > 0);
            Save();
            return new NSDictionary();
        }

        Answer AccountService(string action, string platform, NameValueCollection form, string csrfHeader)
        {
            var team = Team(form["teamId"]);
            if ((action is "device/addDevices" or "certificate/submitCertificateRequest" or "profile/createProvisioningProfile" or "profile/regenProvisioningProfile") && csrfHeader != csrf)
                throw new PortalException(1100, "The request is missing its CSRF token.");
            switch (action)
            {
                case "device/listDevices":
                    return WithCsrf(Answer.Json(new JsonObject
                    {
                        ["devices"] = JsonList(List(team, "devices").OfType<NSDictionary>().Where(d => string.Equals(d.String("deviceClass"), form["deviceClasses"], StringComparison.OrdinalIgnoreCase))),
                        ["resultCode"] = 0,
                    }));
                case "device/addDevices":
                    return AddDevice(team, form);
                case "certificate/listCertRequests":
                    var types = (form["types"] ?? "").Split(',');
                    return WithCsrf(Answer.Json(new JsonObject
                    {
                        ["certRequests"] = JsonList(List(team, "certificates").OfType<NSDictionary>().Where(c => types.Contains(c.String("certificateTypeDisplayId")))),
                        ["resultCode"] = 0,
                    }));
                case "certificate/submitCertificateRequest":
                    return Answer.Json(new JsonObject { ["certRequest"] = Json(IssueCertificate(team, form["type"], form["csrContent"], form["machineName"])), ["resultCode"] = 0 });
                case "certificate/downloadCertificateContent":
                    var certificate = List(team, "certificates").OfType<NSDictionary>().FirstOrDefault(c => c.String("certificateId") == form["certificateId"]);
                    return certificate == null ? new Answer { Status = 404 }
                        : new Answer { ContentType = "application/x-x509-user-cert", Body = ((NSData)certificate["certContent"]).Bytes };
                case "profile/listProvisioningProfiles":
                    return WithCsrf(Answer.Json(new JsonObject
                    {
                        ["provisioningProfiles"] = JsonList(List(team, "profiles").OfType<NSDictionary>().Where(p => p.String("proProPlatform") == platform).Select(p => JsonProfile(team, p))),
                        ["resultCode"] = 0,
                    }));
                case "profile/getProvisioningProfile":
                    return Answer.Json(new JsonObject { ["provisioningProfile"] = Json(JsonProfile(team, Find(team, "profiles", "provisioningProfileId", form["provisioningProfileId"]))), ["resultCode"] = 0 });
                case "profile/createProvisioningProfile":
                case "profile/regenProvisioningProfile":
                    var profile = action == "profile/createProvisioningProfile" ? null : Find(team, "profiles", "provisioningProfileId", form["provisioningProfileId"]);
                    profile = SaveProfile(team, profile, Find(team, "appIds", "appIdId", form["appIdId"]), form["provisioningProfileName"], form["distributionType"], form["subPlatform"],
                        Ids(form["certificateIds"]), Ids(form["deviceIds"]), null);
                    return Answer.Json(new JsonObject { ["provisioningProfile"] = Json(JsonProfile(team, profile)), ["resultCode"] = 0 });
                default:
                    throw new PortalException(404, $"Unknown action '{action}'.");
            }
        }

        static string[] Ids(string ids) => (ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);

        Answer WithCsrf(Answer answer)
        {
            answer.Headers.Add(("csrf", csrf));
            answer.Headers.Add(("csrf_ts", csrfTs));
            return answer;
        }

        // A device is named, and its number is a UDID (40 hex digits, or 8 and 16 with a hyphen) new on the team.
        Answer AddDevice(NSDictionary team, NameValueCollection form)
        {
            var number = form["deviceNumbers"] ?? "";
            var name = form["deviceNames"] ?? "";
            string problem = null;
            if (!Regex.IsMatch(number, "^([0-9a-fA-F]{40}|[0-9A-Fa-f]{8}-[0-9A-Fa-f]{16})$"))
                problem = $"Device ID '{number}' is not a valid UDID.";
            else if (List(team, "devices").OfType<NSDictionary>().Any(d => string.Equals(d.String("deviceNumber"), number, StringComparison.OrdinalIgnoreCase)))
                problem = $"A device with number '{number}' already exists on this team.";
            else if (name.Trim().Length == 0)
                problem = "A device needs a name.";
            if (problem != null)
                return Answer.Json(new JsonObject
                {
                    ["devices"] = new JsonArray(),
                    ["validationMessages"] = new JsonArray(new JsonObject { ["validationKey"] = "deviceNumber", ["validationUserMessage"] = problem }),
                    ["resultCode"] = 0,
                });

            var deviceClass = form["deviceClasses"] ?? "iphone";
            var device = Dict(("deviceId", NewId(10)), ("name", name), ("deviceNumber", number), ("devicePlatform", "ios"), ("status", "c"),
                ("deviceClass", deviceClass), ("model", deviceClass));
            List(team, "devices").Add(device);
            Save();
            return Answer.Json(new JsonObject { ["devices"] = new JsonArray(Json(device)), ["resultCode"] = 0 });
        }

        // The request's public key in a certificate of the asked type, named after the request's subject,
        // for the team's member and signed by the stand-in's CA (Developer ID types by its Developer ID CA).
        NSDictionary IssueCertificate(NSDictionary team, string type, string csrPem, string machineName)
        {
            if (type == null || !CertificateTypes.TryGetValue(type, out var kind))
                throw new PortalException(35, $"Unknown certificate type '{type}'.");
            X500DistinguishedName csrSubject;
            PublicKey publicKey;
            try
            {
                (csrSubject, publicKey) = ReadSigningRequest(csrPem ?? "");
            }
            catch (Exception ex) when (ex is CryptographicException || ex is AsnContentException || ex is ArgumentException || ex is FormatException)
            {
                throw new PortalException(7400, $"The certificate signing request is not valid: {ex.Message}");
            }

            var subject = csrSubject.EnumerateRelativeDistinguishedNames().FirstOrDefault(n => n.GetSingleElementType().Value == "2.5.4.3")?.GetSingleElementValue() ?? UserName;
            var member = ((NSDictionary)team["currentTeamMember"]).String("teamMemberId");
            var name = new X500DistinguishedNameBuilder();
            name.AddCommonName($"{kind.Name}: {subject} ({member})");
            name.AddOrganizationalUnitName(team.String("teamId"));
            name.AddOrganizationName(team.String("name"));
            name.AddCountryOrRegion("US");
            var request = new CertificateRequest(name.Build(), publicKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.3") }, true));
            var serial = RandomNumberGenerator.GetBytes(8);
            serial[0] &= 0x7f;
            var created = DateTime.UtcNow;
            using var certificate = request.Create(type.StartsWith("W0EU") || type.StartsWith("OYVN") ? developerIdCA : wwdrCA, created.AddMinutes(-5), created.AddYears(1), serial);
            var entry = Dict(("certificateId", NewId(10)), ("name", $"{kind.Name}: {subject}"), ("csrPlatform", kind.Platform), ("serialNum", certificate.SerialNumber),
                ("dateCreated", new NSDate(created)), ("expirationDate", new NSDate(certificate.NotAfter.ToUniversalTime())), ("canDownload", new NSNumber(true)),
                ("ownerType", "teamMember"), ("ownerName", $"{Account.String("firstName")} {Account.String("lastName")}"), ("ownerId", member),
                ("certificateTypeDisplayId", type), ("machineName", machineName ?? ""), ("statusString", "Issued"), ("certContent", new NSData(certificate.Export(X509ContentType.Cert))));
            List(team, "certificates").Add(entry);
            Save();
            return entry;
        }

        // A PKCS#10 request in PEM, read field by field (a request without attributes is accepted), its
        // signature checked against its own key.
        static (X500DistinguishedName, PublicKey) ReadSigningRequest(string pem)
        {
            var fields = PemEncoding.Find(pem);
            var request = new AsnReader(Convert.FromBase64String(pem[fields.Base64Data]), AsnEncodingRules.DER).ReadSequence();
            var info = request.PeekEncodedValue().ToArray();
            var infoReader = request.ReadSequence();
            infoReader.ReadInteger();
            var subject = new X500DistinguishedName(infoReader.ReadEncodedValue().Span);
            var keyInfo = infoReader.ReadEncodedValue().ToArray();
            var algorithm = request.ReadSequence().ReadObjectIdentifier();
            var signature = request.ReadBitString(out _);
            var hash = algorithm switch
            {
                "1.2.840.113549.1.1.5" => HashAlgorithmName.SHA1,
                "1.2.840.113549.1.1.11" => HashAlgorithmName.SHA256,
                _ => throw new CryptographicException($"The signature algorithm {algorithm} is not supported."),
            };
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(keyInfo, out _);
            if (!rsa.VerifyData(info, signature, hash, RSASignaturePadding.Pkcs1))
                throw new CryptographicException("The request's signature does not match its key.");
            return (subject, PublicKey.CreateFromSubjectPublicKeyInfo(keyInfo, out _));
        }

        // The team profile of an app id is the one the portal manages for Xcode: every development
        // certificate and device of the team, made again each time it is asked for.
        NSDictionary TeamProfile(NSDictionary team, NSDictionary app)
        {
            var platform = app.String("appIdPlatform");
            var profile = List(team, "profiles").OfType<NSDictionary>().FirstOrDefault(p => p.String("managingApp") == "Xcode" && p.String("appIdId") == app.String("appIdId"));
            var certificates = List(team, "certificates").OfType<NSDictionary>()
                .Where(c => c.String("csrPlatform") == platform && c.String("certificateTypeDisplayId") is "5QPB9NHCEI" or "749Y1QAGU7").Select(c => c.String("certificateId"));
            return SaveProfile(team, profile, app, $"{(platform == "mac" ? "Mac" : "iOS")} Team Provisioning Profile: {app.String("identifier")}", "limited", null,
                certificates.ToArray(), List(team, "devices").OfType<NSDictionary>().Select(d => d.String("deviceId")).ToArray(), "Xcode");
        }

        // Makes a new profile (profile null) or a new version of one, with a new UUID and its signed content.
        NSDictionary SaveProfile(NSDictionary team, NSDictionary profile, NSDictionary app, string name, string distributionType, string subPlatform,
            string[] certificateIds, string[] deviceIds, string managingApp)
        {
            var development = distributionType == "limited";
            if (!development && distributionType != "store")
                throw new PortalException(35, $"Unknown distribution type '{distributionType}'.");
            if (string.IsNullOrWhiteSpace(name))
                throw new PortalException(35, "A provisioning profile needs a name.");
            var certificates = certificateIds.Select(id => Find(team, "certificates", "certificateId", id)).ToList();
            var devices = deviceIds.Select(id => Find(team, "devices", "deviceId", id)).ToList();
            if (managingApp == null && certificates.Count == 0)
                throw new PortalException(35, "A provisioning profile needs at least one certificate.");
            if (certificates.Any(c => CertificateTypes[c.String("certificateTypeDisplayId")].Name.Contains("Development") != development))
                throw new PortalException(35, $"A {(development ? "development" : "distribution")} profile takes {(development ? "development" : "distribution")} certificates only.");

            var platform = app.String("appIdPlatform");
            var platformName = subPlatform == "tvOS" ? "tvOS" : platform == "mac" ? "Mac" : "iOS";
            var created = DateTime.UtcNow;
            var expires = certificates.Select(c => ((NSDate)c["expirationDate"]).Date).Append(created.AddYears(1)).Min();
            if (profile == null)
            {
                profile = Dict(("provisioningProfileId", NewId(10)));
                List(team, "profiles").Add(profile);
            }
            var uuid = Guid.NewGuid().ToString().ToUpperInvariant();
            var teamId = team.String("teamId");
            // Only these four keys go into the entitlements. The app id's features and its
            // assigned groups and merchants never reach them, whereas the real service adds an
            // entitlement for each enabled capability, such as aps-environment for push or the
            // list of application groups.
            var entitlements = Dict(("application-identifier", $"{teamId}.{app.String("identifier")}"), ("com.apple.developer.team-identifier", teamId),
                ("get-task-allow", new NSNumber(development)), ("keychain-access-groups", new NSArray(new NSString(teamId + ".*"))));
            var content = Dict(("AppIDName", app.String("name")), ("ApplicationIdentifierPrefix", new NSArray(new NSString(teamId))), ("CreationDate", new NSDate(created)),
                ("Platform", new NSArray(new NSString(platform == "mac" ? "OSX" : platformName))),
                ("DeveloperCertificates", new NSArray(certificates.Select(c => (NSObject)c["certContent"]).ToArray())), ("Entitlements", entitlements),
                ("ExpirationDate", new NSDate(expires)), ("Name", name), ("TeamIdentifier", new NSArray(new NSString(teamId))),
                ("TeamIdentifierPrefix", new NSArray(new NSString(teamId))), ("TeamName", team.String("name")),
                ("TimeToLive", new NSNumber((int)(expires - created).TotalDays)), ("UUID", uuid), ("Version", new NSNumber(1)));
            // Any devices passed are listed, for a store profile too. Real App Store profiles list
            // no devices.
            if (devices.Count > 0)
                content.Add("ProvisionedDevices", new NSArray(devices.Select(d => (NSObject)new NSString(d.String("deviceNumber"))).ToArray()));
            var signed = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(content.ToXmlPropertyList())), false);
            signed.ComputeSignature(new CmsSigner(wwdrCA));

            foreach (var (key, value) in new (string, NSObject)[] {
                ("name", new NSString(name)), ("status", new NSString("Active")), ("type", new NSString(platformName + (development ? " Development" : " Distribution"))),
                ("proProPlatform", new NSString(platform)), ("UUID", new NSString(uuid)), ("version", new NSString("2")), ("dateExpire", new NSDate(expires)),
                ("appIdId", new NSString(app.String("appIdId"))), ("distributionType", new NSString(distributionType)),
                ("certificateIds", new NSArray(certificateIds.Select(id => (NSObject)new NSString(id)).ToArray())),
                ("deviceIds", new NSArray(deviceIds.Select(id => (NSObject)new NSString(id)).ToArray())), ("encodedProfile", new NSData(signed.Encode())) })
                profile[key] = value;
            if (subPlatform != null)
                profile["proProSubPlatform"] = new NSString(subPlatform);
            if (managingApp != null)
                profile["managingApp"] = new NSString(managingApp);
            Save();
            return profile;
        }

        // A profile as the plist services answer it: with its app id, and its content when downloaded.
        NSDictionary PublicProfile(NSDictionary team, NSDictionary profile, bool withContent)
        {
            var answer = Copy(profile, "appIdId", "distributionType", "certificateIds", "deviceIds", "encodedProfile");
            answer.Add("appId", PublicApp(Find(team, "appIds", "appIdId", profile.String("appIdId"))));
            if (withContent)
                answer.Add("encodedProfile", profile["encodedProfile"]);
            return answer;
        }

        // A profile as the JSON services answer it: with its certificates and devices.
        NSDictionary JsonProfile(NSDictionary team, NSDictionary profile)
        {
            var answer = Copy(profile, "appIdId", "distributionType", "certificateIds", "deviceIds", "encodedProfile");
            answer.Add("certificates", new NSArray(((NSArray)profile["certificateIds"]).OfType<NSString>().Select(id => (NSObject)Find(team, "certificates", "certificateId", id.Content)).ToArray()));
            answer.Add("devices", new NSArray(((NSArray)profile["deviceIds"]).OfType<NSString>().Select(id => (NSObject)Find(team, "devices", "deviceId", id.Content)).ToArray()));
            return answer;
        }

        static JsonArray JsonList(IEnumerable<NSDictionary> items) => new JsonArray(items.Select(i => (JsonNode)Json(i)).ToArray());

        // The JSON form of a stored entry; binary content stays out.
        static JsonNode Json(NSObject value) => value switch
        {
            NSDictionary dict => new JsonObject(dict.Where(p => !(p.Value is NSData)).Select(p => KeyValuePair.Create(p.Key, Json(p.Value)))),
            NSArray array => new JsonArray(array.Select(Json).ToArray()),
            NSNumber n when n.isBoolean() => JsonValue.Create(n.ToBool()),
            NSNumber n => JsonValue.Create(n.ToLong()),
            NSDate d => JsonValue.Create(d.Date.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")),
            _ => JsonValue.Create(value.ToString()),
        };

        static NSDictionary Copy(NSDictionary dict, params string[] without)
        {
            var copy = new NSDictionary();
            foreach (var pair in dict.Where(p => !without.Contains(p.Key)))
                copy.Add(pair.Key, pair.Value);
            return copy;
        }

        static NSDictionary Dict(params (string Key, object Value)[] items)
        {
            var dict = new NSDictionary();
            foreach (var (key, value) in items)
                dict.Add(key, value is string s ? new NSString(s) : (NSObject)value);
            return dict;
        }

        static string NewId(int length) =>
            new string(Enumerable.Range(0, length).Select(_ => "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789"[RandomNumberGenerator.GetInt32(36)]).ToArray());
    }

    static class NSDictionaryExtensions
    {
        public static string String(this NSDictionary dict, string key) => dict.TryGetValue(key, out var value) && value is NSString s ? s.Content : null;
    }
}
