// Stand-in for the AyaNova 8 server: keeps every record in memory and answers the api/v8/ routes
// the move calls, over an HttpListener on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace V8StandIn {
    public sealed class V8Server {
        const string StartingPassword = "l3tm3in";
        const string SuperUserLogin = "superuser";
        const long SuperUserId = 1;
        const long HostedFileLimit = 26214400;
        const int WrongPinsAllowed = 5;
        // String fields that may be longer than 255 characters.
        static readonly string[] LongFields = { "notes", "wiki", "description", "customFields", "template" };
        // The util.AyaType values of the records the move attaches files to or creates.
        static readonly Dictionary<int, string> AyaTypes = new Dictionary<int, string> {
            { 3, "User" }, { 16, "LoanUnit" }, { 20, "Part" }, { 62, "ServiceRate" }, { 63, "TravelRate" }, { 66, "PartWarehouse" }, { 67, "PartInventory" } };
        static readonly string[] FixedRoutes = { "notify/hello", "auth", "auth/tfa-authenticate", "auth/change-password", "user/amsu",
            "server-info", "erase-all-data", "global-biz-setting", "attachment" };

        readonly bool _hosted, _lcr;
        readonly string _tfaCode;
        string _password = StartingPassword;
        public string ServerDbId { get; } = NewToken().Substring(0, 16);

        readonly object _gate = new object();
        readonly Dictionary<string, SortedDictionary<long, JObject>> _records = new Dictionary<string, SortedDictionary<long, JObject>>();
        readonly Dictionary<string, long> _lastId = new Dictionary<string, long>();
        readonly Dictionary<string, JObject> _forms = new Dictionary<string, JObject>();
        readonly List<Attachment> _files = new List<Attachment>();
        long _lastFileId;
        JObject _settings;
        uint _concurrency = (uint)new Random().Next(1000, 1000000);
        readonly Dictionary<string, long> _tokens = new Dictionary<string, long>();
        readonly HashSet<string> _signedOut = new HashSet<string>();
        readonly Dictionary<string, int> _tempTokens = new Dictionary<string, int>();

        HttpListener _listener;
        Thread _loop;

        sealed class Attachment {
            public long Id, ObjectId;
            public int AyaType;
            public string Name;
            public byte[] Content;
        }

        // An answer other than 200/204, thrown from anywhere in a route.
        sealed class Fail : Exception {
            public readonly int Status;
            public readonly string Code, Target;
            public Fail(int status, string code, string message, string target = null) : base(message) { Status = status; Code = code; Target = target; }
        }

        public V8Server(string[] options) {
            for (var i = 0; i < options.Length; i++) {
                switch (options[i]) {
                    case "--hosted": _hosted = true; break;
                    case "--lcr": _lcr = true; break;
                    case "--tfa": _tfaCode = options[++i]; break;
                    case "--password": _password = options[++i]; break;
                    default: throw new ArgumentException("unknown option " + options[i]);
                }
            }
            Store("user")[SuperUserId] = Stamp(new JObject { ["name"] = "SuperUser", ["login"] = SuperUserLogin, ["active"] = true }, SuperUserId);
            _lastId["user"] = SuperUserId;
            Store("part-warehouse")[1] = Stamp(new JObject { ["name"] = "Default", ["active"] = true }, 1);
            _lastId["part-warehouse"] = 1;
            ResetSettings();
        }

        public void Start(int port) {
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            var listener = _listener;
            _loop = new Thread(() => {
                while (true) {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
                }
            }) { IsBackground = true };
            _loop.Start();
        }

        public void Stop() {
            if (_listener == null) return;
            _listener.Close();
            _loop.Join();
            _listener = null;
        }

        void Handle(HttpListenerContext ctx) {
            int status = 200;
            JObject answer;
            try {
                var input = new MemoryStream();
                ctx.Request.InputStream.CopyTo(input);
                var path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).TrimEnd('/');
                if (!path.StartsWith("/api/v8/")) throw new Fail(404, "E2010", "no such route");
                lock (_gate) {
                    var data = Route(ctx.Request.HttpMethod, path.Substring(8), ctx.Request.Headers["Authorization"], ctx.Request.ContentType, input.ToArray());
                    answer = data == null ? null : new JObject { ["data"] = data };
                    if (answer == null) status = 204;
                }
            } catch (Fail f) {
                status = f.Status;
                var error = new JObject { ["code"] = f.Code, ["message"] = f.Message };
                if (f.Target != null) error["target"] = f.Target;
                answer = new JObject { ["error"] = error };
            } catch (JsonException ex) {
                status = 400;
                answer = new JObject { ["error"] = new JObject { ["code"] = "E2200", ["message"] = "body is not JSON: " + ex.Message } };
            } catch (Exception ex) {
                status = 500;
                answer = new JObject { ["error"] = new JObject { ["code"] = "E2500", ["message"] = ex.ToString() } };
            }
            try {
                ctx.Response.StatusCode = status;
                if (answer != null) {
                    var bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                    ctx.Response.ContentType = "application/json; charset=utf-8";
                    ctx.Response.ContentLength64 = bytes.Length;
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                ctx.Response.Close();
            } catch (Exception) {
                // The client went away.
            }
        }

        // The data of the answer, or null for 204.
        JToken Route(string method, string route, string authorization, string contentType, byte[] input) {
            if (route == "notify/hello" && method == "GET") return new JObject { ["lcr"] = _lcr, ["sudf"] = _password == StartingPassword };
            if (route == "auth" && method == "POST") return SignIn(Json(input));
            if (route == "auth/tfa-authenticate" && method == "POST") return EnterPin(Json(input));
            var user = Caller(authorization);
            if (route == "auth/change-password" && method == "POST") return ChangePassword(Json(input));
            if (route == "user/amsu" && method == "GET") return user == SuperUserId;
            if (route == "server-info" && method == "GET") {
                return new JObject { ["serverVersion"] = "8.0.0", ["serverDbId"] = ServerDbId, ["build"] = _hosted ? "Subscription" : "Perpetual" };
            }
            if (route == "erase-all-data" && method == "POST") {
                if (user != SuperUserId) throw new Fail(403, "E2001", "only the superuser can erase");
                EraseAll();
                return null;
            }
            if (route == "global-biz-setting" && method == "GET") return _settings;
            if (route == "global-biz-setting" && method == "PUT") {
                var body = Json(input);
                CheckConcurrency(body, _settings);
                Check(body, null, 1);
                return _settings = Stamp(body, 1);
            }
            if (route.StartsWith("form-custom/") && (method == "GET" || method == "PUT")) {
                var key = route.Substring("form-custom/".Length);
                JObject form;
                if (!_forms.TryGetValue(key, out form)) form = _forms[key] = new JObject { ["formKey"] = key, ["template"] = "[]", ["concurrency"] = ++_concurrency };
                if (method == "GET") return form;
                var body = Json(input);
                CheckConcurrency(body, form);
                body["formKey"] = key;
                body["concurrency"] = ++_concurrency;
                return _forms[key] = body;
            }
            if (route.StartsWith("name/") && method == "GET") {
                var bits = route.Split('/');
                long id;
                JObject record;
                if (bits.Length != 3 || !long.TryParse(bits[2], out id) || !Store(RouteOf(bits[1])).TryGetValue(id, out record)) throw new Fail(404, "E2010", "no such record");
                return (string)record["name"] ?? "";
            }
            if (route == "attachment" && method == "POST") return Attach(contentType, input);
            if (route.StartsWith("attachment/list/") && method == "GET") {
                var bits = route.Split('/');
                if (bits.Length != 4) throw new Fail(404, "E2010", "no such route");
                return new JArray(_files.Where(f => f.AyaType.ToString() == bits[2] && f.ObjectId.ToString() == bits[3]).Select(Describe));
            }
            if (FixedRoutes.Contains(route) || route.StartsWith("form-custom/") || route.StartsWith("name/") || route.StartsWith("attachment/")) {
                throw new Fail(405, "E2200", method + " is not answered on " + route);
            }
            return Records(method, route, input);
        }

        // Generic records: POST type, GET type, GET type/id, PUT type (id in the body) or PUT type/id.
        JToken Records(string method, string route, byte[] input) {
            var type = route;
            long id = 0;
            var slash = route.LastIndexOf('/');
            var hasId = slash > 0 && long.TryParse(route.Substring(slash + 1), out id);
            if (hasId) type = route.Substring(0, slash);
            var store = Store(type);
            if (method == "GET") {
                if (!hasId) return new JArray(store.Values);
                return Find(store, id);
            }
            if (method == "POST" && !hasId) {
                var body = Json(input);
                body.Remove("id");
                body.Remove("concurrency");
                if (type == "user") body.Remove("password");
                Check(body, store, 0);
                long last;
                _lastId.TryGetValue(type, out last);
                _lastId[type] = ++last;
                return store[last] = Stamp(body, last);
            }
            if (method == "PUT") {
                var body = Json(input);
                if (!hasId) {
                    var given = body.Value<long?>("id");
                    if (given == null) throw new Fail(400, "E2200", "id is missing", "id");
                    id = given.Value;
                }
                CheckConcurrency(body, Find(store, id));
                if (type == "user") body.Remove("password");
                Check(body, store, id);
                return store[id] = Stamp(body, id);
            }
            throw new Fail(405, "E2200", method + " is not answered on " + route);
        }

        JToken SignIn(JObject body) {
            if ((string)body["login"] != SuperUserLogin || (string)body["password"] != _password) throw new Fail(401, "E2003", "login or password not accepted");
            if (_tfaCode == null) return Issue(SuperUserId);
            var temp = NewToken();
            _tempTokens[temp] = WrongPinsAllowed;
            return new JObject { ["tfa"] = true, ["tt"] = temp };
        }

        JToken EnterPin(JObject body) {
            var temp = (string)body["tempToken"] ?? "";
            int left;
            if (!_tempTokens.TryGetValue(temp, out left)) throw new Fail(401, "E2003", "sign in with the password again");
            if ((string)body["pin"] != _tfaCode) {
                // After the last wrong pin the temporary token is gone.
                if (left <= 1) _tempTokens.Remove(temp); else _tempTokens[temp] = left - 1;
                throw new Fail(401, "E2003", "wrong code");
            }
            _tempTokens.Remove(temp);
            return Issue(SuperUserId);
        }

        // A new token signs out every older token of that user.
        JObject Issue(long userId) {
            foreach (var old in _tokens.Where(t => t.Value == userId).Select(t => t.Key).ToList()) {
                _tokens.Remove(old);
                _signedOut.Add(old);
            }
            var token = NewToken();
            _tokens[token] = userId;
            return new JObject { ["token"] = token, ["name"] = (string)Store("user")[userId]["name"] };
        }

        long Caller(string authorization) {
            var token = authorization != null && authorization.StartsWith("Bearer ") ? authorization.Substring(7).Trim() : "";
            long userId;
            if (_tokens.TryGetValue(token, out userId)) return userId;
            if (_signedOut.Contains(token)) throw new Fail(401, "E2004", "signed out by a newer sign-in");
            throw new Fail(401, "E2000", "not signed in");
        }

        JToken ChangePassword(JObject body) {
            if ((string)body["loginName"] != SuperUserLogin || (string)body["oldPassword"] != _password) throw new Fail(401, "E2003", "login or old password not accepted");
            var newPassword = (string)body["newPassword"];
            if (string.IsNullOrEmpty(newPassword) || newPassword != (string)body["confirmPassword"]) {
                throw new Fail(400, "E2200", "the new password is empty or differs from its confirmation", "newPassword");
            }
            _password = newPassword;
            return null;
        }

        void EraseAll() {
            foreach (var store in _records) {
                foreach (var id in store.Value.Keys.ToList()) {
                    if ((store.Key == "user" || store.Key == "part-warehouse") && id == 1) continue;
                    store.Value.Remove(id);
                }
            }
            _forms.Clear();
            _files.Clear();
            ResetSettings();
        }

        void ResetSettings() {
            _settings = Stamp(new JObject { ["useInventory"] = false }, 1);
        }

        JToken Attach(string contentType, byte[] input) {
            var parts = ReadForm(contentType, input);
            var fields = parts.Where(p => p.FileName == null).ToDictionary(p => p.Name, p => Encoding.UTF8.GetString(p.Data));
            var files = parts.Where(p => p.FileName != null).ToList();
            int ayaType;
            long objectId;
            string field;
            if (!fields.TryGetValue("ayaType", out field) || !int.TryParse(field, out ayaType)) throw new Fail(400, "E2200", "ayaType is missing", "ayaType");
            if (!fields.TryGetValue("objectId", out field) || !long.TryParse(field, out objectId)) throw new Fail(400, "E2200", "objectId is missing", "objectId");
            if (files.Count == 0) throw new Fail(400, "E2200", "no file", "file");
            string typeName;
            if (!AyaTypes.TryGetValue(ayaType, out typeName) || !Store(RouteOf(typeName)).ContainsKey(objectId)) throw new Fail(404, "E2010", "no such record");
            if (_hosted && files.Any(f => f.Data.Length > HostedFileLimit)) throw new Fail(413, "E2203", "file too large");
            var added = new JArray();
            foreach (var f in files) {
                var a = new Attachment { Id = ++_lastFileId, AyaType = ayaType, ObjectId = objectId, Name = f.FileName, Content = f.Data };
                _files.Add(a);
                added.Add(Describe(a));
            }
            return added;
        }

        static JObject Describe(Attachment a) {
            return new JObject { ["id"] = a.Id, ["name"] = a.Name, ["size"] = a.Content.Length };
        }

        // Validation: over-long strings, and a name another record of the type already has.
        static void Check(JObject body, SortedDictionary<long, JObject> store, long selfId) {
            foreach (var p in body.Properties()) {
                if (p.Value.Type == JTokenType.String && ((string)p.Value).Length > 255 && !LongFields.Contains(p.Name)) {
                    throw new Fail(400, "E2200", p.Name + " is longer than 255 characters", p.Name);
                }
            }
            var name = body["name"];
            if (store == null || name == null || name.Type != JTokenType.String) return;
            if (store.Any(r => r.Key != selfId && (string)r.Value["name"] == (string)name)) throw new Fail(400, "E2200", "the name is already in use", "name");
        }

        static void CheckConcurrency(JObject body, JObject current) {
            var given = body["concurrency"];
            if (given == null || given.Type != JTokenType.Integer || (long)given != (long)current["concurrency"]) {
                throw new Fail(409, "E2005", "the record was changed since it was read");
            }
        }

        // The record with its id and a new concurrency token first.
        JObject Stamp(JObject body, long id) {
            var record = new JObject { ["id"] = id, ["concurrency"] = ++_concurrency };
            foreach (var p in body.Properties()) {
                if (p.Name != "id" && p.Name != "concurrency") record[p.Name] = p.Value;
            }
            return record;
        }

        static JObject Find(SortedDictionary<long, JObject> store, long id) {
            JObject record;
            if (!store.TryGetValue(id, out record)) throw new Fail(404, "E2010", "no such record");
            return record;
        }

        SortedDictionary<long, JObject> Store(string type) {
            SortedDictionary<long, JObject> store;
            if (!_records.TryGetValue(type, out store)) store = _records[type] = new SortedDictionary<long, JObject>();
            return store;
        }

        // util.AyaType name to route: LoanUnit -> loan-unit.
        static string RouteOf(string ayaTypeName) {
            return Regex.Replace(ayaTypeName, "(?<=[a-z0-9])([A-Z])", "-$1").ToLowerInvariant();
        }

        static JObject Json(byte[] input) {
            var reader = new JsonTextReader(new StringReader(Encoding.UTF8.GetString(input))) {
                DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal };
            var body = JToken.ReadFrom(reader) as JObject;
            if (body == null) throw new Fail(400, "E2200", "the body must be a JSON object");
            return body;
        }

        static string NewToken() {
            var bytes = new byte[24];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }

        sealed class FormPart {
            public string Name, FileName;
            public byte[] Data;
        }

        // multipart/form-data: parts between "--boundary" lines, each headers, a blank line, then its bytes.
        static List<FormPart> ReadForm(string contentType, byte[] body) {
            var m = Regex.Match(contentType ?? "", "multipart/form-data;.*boundary=\"?([^\";]+)\"?", RegexOptions.IgnoreCase);
            if (!m.Success) throw new Fail(400, "E2200", "the body must be multipart/form-data");
            var first = Encoding.ASCII.GetBytes("--" + m.Groups[1].Value);
            var next = Encoding.ASCII.GetBytes("\r\n--" + m.Groups[1].Value);
            var blankLine = Encoding.ASCII.GetBytes("\r\n\r\n");
            var parts = new List<FormPart>();
            var at = IndexOf(body, first, 0);
            if (at < 0) throw new Fail(400, "E2200", "no form parts");
            at += first.Length;
            // "--" after a boundary closes the form.
            while (at + 2 <= body.Length && !(body[at] == '-' && body[at + 1] == '-')) {
                var headStart = at + 2;
                var headEnd = IndexOf(body, blankLine, headStart);
                var end = headEnd < 0 ? -1 : IndexOf(body, next, headEnd + 4);
                if (end < 0) throw new Fail(400, "E2200", "a form part is cut short");
                var part = new FormPart { Data = new byte[end - headEnd - 4] };
                Buffer.BlockCopy(body, headEnd + 4, part.Data, 0, part.Data.Length);
                ReadDisposition(Encoding.UTF8.GetString(body, headStart, headEnd - headStart), part);
                parts.Add(part);
                at = end + next.Length;
            }
            return parts;
        }

        // Content-Disposition: form-data; name="file"; filename="a.txt"; filename*=utf-8''a.txt
        static void ReadDisposition(string headers, FormPart part) {
            foreach (var line in headers.Split(new[] { "\r\n" }, StringSplitOptions.None)) {
                if (!line.StartsWith("content-disposition:", StringComparison.OrdinalIgnoreCase)) continue;
                string plain = null, star = null;
                foreach (var piece in line.Split(';')) {
                    var kv = piece.Split(new[] { '=' }, 2);
                    if (kv.Length != 2) continue;
                    var key = kv[0].Trim().ToLowerInvariant();
                    var value = kv[1].Trim().Trim('"');
                    if (key == "name") part.Name = value;
                    else if (key == "filename") plain = value;
                    else if (key == "filename*") star = value;
                }
                if (star != null && star.IndexOf("''") > 0) part.FileName = Uri.UnescapeDataString(star.Substring(star.IndexOf("''") + 2));
                else if (plain != null) part.FileName = plain;
            }
        }

        static int IndexOf(byte[] haystack, byte[] needle, int from) {
            for (var i = from; i <= haystack.Length - needle.Length; i++) {
                if (haystack[i] != needle[0]) continue;
                var j = 1;
                while (j < needle.Length && haystack[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }
    }
}
