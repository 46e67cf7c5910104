// Stand-in for the map web service (EnvironmentSettings' API and app servers), which cannot be had here.
// It answers the calls WebAPI.cs makes from its own data store (a JSON document, see README.md),
// on an HttpListener prefix such as http://127.0.0.1:5080/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MapServiceApi
{
    public class MapService
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, JObject> _sessions = new Dictionary<string, JObject>();

        /// <summary>
        /// The service's data: Version, Installer (base64), Users and Features. Lock it to change it
        /// while the service runs.
        /// </summary>
        public JObject Store { get; }

        public MapService(JObject store)
        {
            Store = store;
        }

        public void Start(string prefix)
        {
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    var handling = Task.Run(() => Handle(context));
                }
            });
        }

        private void Handle(HttpListenerContext context)
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            byte[] answer;
            var response = context.Response;
            try
            {
                lock (Store)
                    answer = Route(context.Request, response, body);
            }
            catch (Refusal e)
            {
                answer = Json(new JArray(new JObject { ["Code"] = e.Message }), false);
            }
            catch (Exception e)
            {
                response.StatusCode = 500;
                answer = Encoding.UTF8.GetBytes(e.Message);
            }
            if (answer == null)
            {
                response.StatusCode = 404;
                answer = new byte[0];
            }
            response.ContentLength64 = answer.Length;
            response.OutputStream.Write(answer, 0, answer.Length);
            response.Close();
        }

        private byte[] Route(HttpListenerRequest request, HttpListenerResponse response, string body)
        {
            var path = request.Url.AbsolutePath.Trim('/');
            var query = request.QueryString;
            switch (path)
            {
                case "v6/api/Misc/AppVersion/sync":
                    response.ContentType = "text/plain";
                    return Encoding.UTF8.GetBytes((string)Store["Version"]);
                case "sync/NorrevanSyncInstall.exe":
                    response.ContentType = "application/octet-stream";
                    return Convert.FromBase64String((string)Store["Installer"]);
                case "v6/api/Authentication/Login":
                    var login = JObject.Parse(body);
                    var found = Store["Users"].Children<JObject>().FirstOrDefault(u =>
                        string.Equals((string)u["Login"], (string)login["Login"], StringComparison.OrdinalIgnoreCase) &&
                        (string)u["Password"] == (string)login["Password"]);
                    if (found == null)
                        throw new Refusal("Login ou senha inválidos!");
                    var sessionId = Guid.NewGuid().ToString("N");
                    _sessions[sessionId] = found;
                    return Json(sessionId);
                case "v6/api/Authentication/Logoff":
                    _sessions.Remove(query["session"] ?? "");
                    return Json(null);
            }

            var session = query["session"];
            if (session == null || !_sessions.TryGetValue(session, out var user))
                throw new Refusal("Sessão inválida!");
            var clientId = (int)user["ClientId"];
            var features = Store["Features"].Children<JObject>().Where(f => (int)f["ClientId"] == clientId).ToList();
            Match match;

            switch (path)
            {
                case "v6/api/Session/Get":
                    return Json(new JObject
                    {
                        ["SessionId"] = session,
                        ["User"] = new JObject { ["Role"] = user["Role"] },
                        ["Client"] = new JObject { ["Id"] = clientId }
                    });
                case "v6/api/Feature/Get":
                    if (query["id"] == null)
                        return Json(new JArray(features.Select(f => new JObject { ["Id"] = f["Id"], ["Name"] = f["Name"] })));
                    var feature = Feature(features, query["id"]);
                    return Json(new JObject
                    {
                        ["Id"] = feature["Id"], ["Name"] = feature["Name"], ["GeomType"] = feature["GeomType"], ["Columns"] = feature["Columns"]
                    });
                case "v6/api/File/DownloadFile":
                case "v6/api/Photo/DownloadPhoto":
                    var kind = path.Contains("/File/") ? "File" : "Photo";
                    Item(features, kind, query["id"]);
                    return Json(request.Url.GetLeftPart(UriPartial.Authority) + "/v6/content/" + kind + "/" + query["id"] + "?session=" + session);
                case "v6/api/Sync/GetData":
                    return Json(Items(new[] { Feature(features, query["feature"]) }, "Data", body));
            }

            if ((match = Regex.Match(path, "^v6/content/(File|Photo)/(\\d+)$")).Success)
            {
                response.ContentType = "application/octet-stream";
                return Convert.FromBase64String((string)Item(features, match.Groups[1].Value, match.Groups[2].Value)["Content"]);
            }
            if ((match = Regex.Match(path, "^v6/api/Sync/Get(Data|Link|FileFolder|File|PhotoFolder|Photo)Changes$")).Success)
            {
                var feature = Feature(features, query["feature"]);
                var since = long.Parse(query["epochstamp"]);
                var changes = bool.Parse(query["deleted"])
                    ? (feature["Deleted"]?[match.Groups[1].Value] ?? new JArray()).Select(d => new JArray(d[0], d[1]))
                    : (feature[match.Groups[1].Value] ?? new JArray()).Select(i => new JArray(Value(i, "id"), Value(i, "epochstamp")));
                return Json(new JArray(changes.Where(c => (long)c[1] > since)));
            }
            if ((match = Regex.Match(path, "^v6/api/Sync/Get(Link|FileFolder|File|PhotoFolder|Photo)s$")).Success)
            {
                return Json(Items(features, match.Groups[1].Value, body));
            }
            return null;
        }

        /// <summary>
        /// A feature of the session's client; one marked Unavailable is refused with that text.
        /// </summary>
        private static JObject Feature(List<JObject> features, string id)
        {
            var feature = features.FirstOrDefault(f => (string)f["Id"] == id);
            if (feature == null)
                throw new Refusal("Feição não encontrada!");
            if (feature["Unavailable"] != null)
                throw new Refusal((string)feature["Unavailable"]);
            return feature;
        }

        private static JObject Item(List<JObject> features, string kind, string id)
        {
            var item = features.SelectMany(f => f[kind] ?? new JArray()).FirstOrDefault(i => (string)Value(i, "id") == id);
            if (item == null)
                throw new Refusal("Item não encontrado!");
            return (JObject)item;
        }

        /// <summary>
        /// The items of the kind whose ids the body lists, without their contents.
        /// </summary>
        private static JArray Items(IEnumerable<JObject> features, string kind, string body)
        {
            var ids = JsonConvert.DeserializeObject<List<long>>(body);
            var items = new JArray();
            foreach (var item in features.SelectMany(f => f[kind] ?? new JArray()).Where(i => ids.Contains((long)Value(i, "id"))))
            {
                var copy = (JObject)item.DeepClone();
                copy.Remove("Content");
                items.Add(copy);
            }
            return items;
        }

        private static JToken Value(JToken item, string name)
        {
            return ((JObject)item).GetValue(name, StringComparison.OrdinalIgnoreCase);
        }

        private static byte[] Json(JToken content, bool success = true)
        {
            var answer = new JObject { ["Content"] = content ?? JValue.CreateNull(), ["Success"] = success };
            return Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
        }

        private class Refusal : Exception
        {
            public Refusal(string message) : base(message)
            {
            }
        }
    }
}
