using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;
using AyaNova.PlugIn.V8;
using V8 = AyaNova.PlugIn.V8;

namespace AyaNovaMove {
    /// <summary>
    /// Signs in to AyaNova 8 through AyaNova 8's own client library (AyaNova.PlugIn.V8.util), which
    /// holds the HTTP client, the API address and the JWT; what is written here is each call's verb
    /// and route.
    /// </summary>
    internal sealed class V8SignIn {
        // The login and password AyaNova 8 starts with.
        public const string DefaultLogin = "superuser";
        /// <summary>
        /// SignIn and CheckNewPassword compare against this value to detect an account that is
        /// still on its starting password.
        /// </summary>
        const string DefaultPassword = "l3tm3in";

        // The move's own password rule.
        public const int MinPasswordLength = 8;
        public const string PasswordRule = "at least 8 characters, and not a common or easily guessed password";

        // The address as typed (with its scheme), and the host it names.
        public string Server { get; private set; }
        public string Host { get; private set; }

        // The target reported the SuperUser account still has the password AyaNova 8 started with.
        public bool DefaultPasswordReported { get; private set; }

        public string Login { get; private set; }
        string _password, _tempToken;
        public bool PasswordChanged { get; private set; }

        // What the target server itself reports: its version and its database id.
        public string ServerVersion { get; private set; }
        public string ServerDbId { get; private set; }

        V8SignIn() { }

        /// <summary>Points AyaNova 8's own client library at the server, then checks it really is an AyaNova 8 server.</summary>
        public static V8SignIn Reach(string address) {
            address = (address ?? "").Trim();
            if (address.Length == 0) throw new MoveException("Type your AyaNova 8 web address, for example https://yourcompany.hosted.example");
            if (!address.Contains("://")) address = "https://" + address;
            Uri parsed;
            if (!Uri.TryCreate(address, UriKind.Absolute, out parsed)
                || (parsed.Scheme != "https" && parsed.Scheme != "http") || parsed.Host.Length == 0) {
                throw new MoveException(address + " isn't a web address. Type it as it shows in your web browser, for example https://yourcompany.hosted.example");
            }
            // The API address, on the scheme and port the address names.
            var apiBase = parsed.Scheme + "://" + parsed.Host + ":" + parsed.Port + "/" + V8.util.API_BASE_ROUTE;

            // The root address: the same form, but dropping a port the scheme already implies.
            string root;
            if ((parsed.Scheme == "https" && parsed.Port == 443) || (parsed.Scheme == "http" && parsed.Port == 80)) {
                root = parsed.Scheme + "://" + parsed.Host + "/";
            } else {
                root = parsed.Scheme + "://" + parsed.Host + ":" + parsed.Port + "/";
            }
            V8.util.GuessClientUrl = root;
            V8.util.RELEASE_VERSION_STRING = "move tool " + MoveToV8.Version;
            // Any JWT left from an earlier server is cleared before the address check, so it is
            // never sent to a different host.
            V8.util.JWT = string.Empty;
            var answer = AsyncPump.Run(delegate { return V8.util.InitAndConfirmAddressAsync(apiBase); });
            if (answer != "OK") {
                throw new MoveException("Couldn't reach AyaNova 8 at " + address + ". Check the address, and that it opens in your web browser from this computer.\r\n(" + answer + ")");
            }
            // lcr: the server still needs its license agreement accepted; sudf: the SuperUser
            // account still has the password AyaNova 8 first started with.
            var move = new V8SignIn { Server = address, Host = parsed.Host };
            // This is sent without a JWT, so the server has to answer it before anyone signs in.
            // If it doesn't answer with OK and data, both flags are treated as unset.
            var hello = Send(HttpMethod.Get, V8.util.TEST_ROUTE, null);
            var d = hello.Data;
            if (hello.Status == HttpStatusCode.OK && d != null) {
                if (d.Value<bool?>("lcr") == true) {
                    throw new MoveException("This AyaNova 8 server is new: open it in your web browser, accept the license agreement and sign in once, then come back to the move.");
                }
                move.DefaultPasswordReported = d.Value<bool?>("sudf") == true;
            }
            return move;
        }

        public enum Step { SignedIn, NeedsCode, NeedsNewPassword }

        /// <summary>Step one: name and password. An account with an authenticator gets a temporary token and needs its code next.</summary>
        public Step SignIn(string login, string password) {
            // While the server reports the starting password, whatever the user typed is ignored
            // and the defaults are used, which leads on to NeedsNewPassword.
            if (DefaultPasswordReported) { login = DefaultLogin; password = DefaultPassword; }
            Login = (login ?? "").Trim();
            if (Login.Length == 0) throw new MoveException("Type the AyaNova 8 login name (superuser).");
            if (string.IsNullOrEmpty(password)) throw new MoveException("Type the AyaNova 8 password for " + Login + ".");
            _password = password;
            // The old token is cleared so the auth request goes out unauthenticated.
            V8.util.JWT = string.Empty;
            // POST auth, body { login, password }.
            var body = new JObject { ["login"] = Login, ["password"] = password };
            var answer = Send(HttpMethod.Post, "auth", body);
            if (answer.Status == HttpStatusCode.Unauthorized) {
                throw new MoveException("AyaNova 8 didn't accept the login name or password for " + Login + ".");
            }
            answer.ThrowIfFailed();
            // A response that asks for two-factor and carries no final token holds only a
            // temporary token, which EnterCode needs.
            if (answer.Data.Value<bool?>("tfa") == true && answer.Data["token"] == null) {
                _tempToken = answer.Data.Value<string>("tt");
                return Step.NeedsCode;
            }
            return SignedIn(answer);
        }

        /// <summary>Step two: the code from the authenticator app.</summary>
        public Step EnterCode(string code) {
            // Spaces are removed so that a code typed as "123 456" is still accepted.
            code = (code ?? "").Replace(" ", "").Trim();
            if (code.Length == 0) throw new MoveException("Type the 6-digit code from your authenticator app.");
            if (_tempToken == null) throw new MoveException("Sign in with the password first.");
            // POST auth/tfa-authenticate, body { pin, tempToken }, token in the answer.
            var body = new JObject { ["pin"] = code, ["tempToken"] = _tempToken };
            var answer = Send(HttpMethod.Post, "auth/tfa-authenticate", body);
            if (answer.Status == HttpStatusCode.Unauthorized) {
                throw new MoveException("AyaNova 8 didn't accept that code. The code changes every 30 seconds: type the one showing now. After 5 wrong codes, sign in with the password again.");
            }
            answer.ThrowIfFailed();
            // The temporary token is used only once; a second EnterCode call without signing in
            // again is refused.
            _tempToken = null;
            return SignedIn(answer);
        }

        Step SignedIn(Answer answer) {
            V8.util.JWT = answer.Data.Value<string>("token");
            // A session still on the default superuser password must change it before it counts as
            // signed in.
            return Login == DefaultLogin && _password == DefaultPassword ? Step.NeedsNewPassword : Step.SignedIn;
        }

        /// <summary>
        /// The password rule the move enforces. <paramref name="host"/> is the address AyaNova 8 is
        /// reached through: its first part can't be in the password.
        /// </summary>
        public static string CheckNewPassword(string login, string password, string again, string host) {
            if (string.IsNullOrEmpty(password) || password.Length < MinPasswordLength)
                return "The new password needs at least " + MinPasswordLength + " characters.";
            // When again is null, the confirmation check is skipped, so a caller can validate a
            // single entry.
            if (again != null && password != again)
                return "The two passwords aren't the same: type the new password twice.";
            // Every check from here on is case-insensitive, because it runs on the lowercase form.
            var lower = password.ToLowerInvariant();
            if (password == DefaultPassword) return "The new password can't be the one AyaNova 8 started with.";
            var banned = new List<string> { "ayanova", "password", DefaultLogin };
            var user = (login ?? "").Trim().ToLowerInvariant();
            // Login and host fragments shorter than 3 characters are not banned, since they would
            // match too many passwords.
            if (user.Length >= 3) banned.Add(user);
            // Only the first label of the host is used. For example, "acme.hosted.example" bans
            // "acme", while "www" is never banned.
            var firstBit = (host ?? "").Split('.')[0].ToLowerInvariant();
            if (firstBit.Length >= 3 && firstBit != "www") banned.Add(firstBit);
            foreach (var word in banned) {
                if (lower.Contains(word)) return "The new password can't contain \"" + word + "\": it's among the first things anyone trying to get in would guess.";
            }
            // Runs are measured by character code in either direction. "12345678", "hgfedcba" and
            // "aaaaaaaa" all fail here, but "13579" passes.
            if (IsRunOrRepeat(lower)) return "The new password can't be one character repeated or a simple run like 12345678 or abcdefgh.";
            // A listed password with only numbers or symbols around it (Sunshine1!) counts too.
            var common = CommonPasswords;
            if (common.Contains(lower)) {
                return "That's one of the most common passwords, the first ones anyone trying to get in would guess. " +
                       "Pick something less guessable, such as six random words or a password from a password manager.";
            }
            // Digits, symbols and spaces are trimmed only from the ends, so "sunshine1!" becomes
            // "sunshine". Anything left that is under 3 characters is not looked up.
            var bare = lower.Trim("0123456789!@#$%^&*()-_=+[]{};:'\",.<>/?\\|`~ ".ToCharArray());
            if (bare.Length >= 3 && bare.Length < lower.Length && common.Contains(bare)) {
                return "That's a common word or password with numbers or symbols added, which is among the first things anyone trying to get in would guess. " +
                       "Pick something less guessable, such as six random words or a password from a password manager.";
            }
            return null;
        }

        static bool IsRunOrRepeat(string p) {
            var allSame = true;
            var up = true;
            var down = true;
            for (var i = 1; i < p.Length; i++) {
                allSame &= p[i] == p[0];
                up &= p[i] == p[i - 1] + 1;
                down &= p[i] == p[i - 1] - 1;
            }
            return allSame || up || down;
        }

        // The most common passwords, one per line in the embedded CommonPasswords.txt ('#' lines are comments).
        static System.Collections.Generic.HashSet<string> _common;
        /// <summary>
        /// The list is loaded on first use and then cached. The loading isn't locked, so two
        /// threads could both load it, with the same result.
        /// </summary>
        static System.Collections.Generic.HashSet<string> CommonPasswords {
            get {
                if (_common != null) return _common;
                var set = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
                using (var stream = typeof(V8SignIn).Assembly.GetManifestResourceStream("AyaNovaMove.CommonPasswords.txt"))
                using (var file = new StreamReader(stream)) {
                    string line;
                    while ((line = file.ReadLine()) != null) {
                        // Entries are stored exactly as written and matched ordinally against
                        // lowercased input, so only lowercase entries can ever match.
                        if (line.Length > 0 && line[0] != '#') set.Add(line);
                    }
                }
                return _common = set;
            }
        }

        /// <summary>
        /// The SuperUser account must not stay on the password AyaNova 8 started with.
        /// </summary>
        public Step SetNewPassword(string newPassword, string again) {
            // The same rule the UI shows is checked again here, so a caller can't send a weak
            // password to the server.
            var problem = CheckNewPassword(Login, newPassword, again, Host);
            if (problem != null) throw new MoveException(problem);
            // POST auth/change-password, body
            // { loginName, oldPassword, newPassword, confirmPassword }.
            var body = new JObject {
                ["loginName"] = Login,
                ["oldPassword"] = _password,
                ["newPassword"] = newPassword,
                ["confirmPassword"] = newPassword,
            };
            var answer = Send(HttpMethod.Post, "auth/change-password", body);
            if (answer.Status == HttpStatusCode.Unauthorized || answer.Status == HttpStatusCode.BadRequest) {
                throw new MoveException("AyaNova 8 didn't change the password (" + (int)answer.Status + "). Connect again; if it happens again, change it in AyaNova 8 in your web browser (User settings, Change password), then use the new one here.");
            }
            answer.ThrowIfFailed();
            // The stored password is updated so that SignInAgain uses the new one.
            // DefaultPasswordReported is cleared so that SignIn stops substituting the defaults.
            _password = newPassword;
            PasswordChanged = true;
            DefaultPasswordReported = false;
            return Step.SignedIn;
        }

        public bool StillSignedIn() {
            if (string.IsNullOrWhiteSpace(V8.util.JWT)) return false;
            // This route needs a valid token, so a 401 from it means the JWT has expired. Any
            // other failure is raised rather than read as signed out.
            var answer = Send(HttpMethod.Get, "user/amsu", null);
            if (answer.Status == HttpStatusCode.Unauthorized) return false;
            answer.ThrowIfFailed();
            return true;
        }

        public Step SignInAgain() {
            // There is no saved password to retry with unless SignIn or SetNewPassword has run in
            // this instance.
            if (string.IsNullOrEmpty(_password)) throw new MoveException("Close this and open AyaNova move again: it asks for the SuperUser password and carries on.");
            try {
                return SignIn(Login, _password);
            } catch (MoveException ex) {
                throw new MoveException(ex.Message + " Close this and open AyaNova move again: it asks for the SuperUser password and carries on.", ex);
            }
        }

        /// <summary>Checks the signed-in account is the SuperUser account, then reads what AyaNova 8 says about
        /// itself (version, database id, and whether it's hosted or self-hosted).</summary>
        public TargetKind Finish() {
            var amsu = Send(HttpMethod.Get, "user/amsu", null);
            amsu.ThrowIfFailed();
            // The data field must be an actual JSON true. A missing value, a string or false is
            // all treated as not SuperUser, and the token is dropped.
            if (amsu.Data == null || amsu.Data.Type != JTokenType.Boolean || !amsu.Data.Value<bool>()) {
                V8.util.JWT = string.Empty;
                throw new MoveException("The move needs the AyaNova 8 SuperUser account; " + Login + " is a different account.");
            }
            var info = Send(HttpMethod.Get, "server-info", null);
            info.ThrowIfFailed();
            var d = info.Data;
            ServerVersion = d != null ? (d.Value<string>("serverVersion") ?? "") : "";
            ServerDbId = d != null ? (d.Value<string>("serverDbId") ?? "") : "";
            // The database id is shared with the rest of the move through a static field, so the
            // last Finish call decides its value.
            MoveToV8.ServerDbId = ServerDbId;
            // A blank or unknown build stays Unknown rather than guessing.
            var build = d != null ? (d.Value<string>("build") ?? "") : "";
            if (string.Equals(build, "Subscription", StringComparison.OrdinalIgnoreCase)) return TargetKind.Hosted;
            if (string.Equals(build, "Perpetual", StringComparison.OrdinalIgnoreCase)) return TargetKind.SelfHosted;
            return TargetKind.Unknown;
        }

        // The shape of every AyaNova 8 answer: an HTTP status, and its `data` envelope.
        sealed class Answer {
            public HttpStatusCode Status;
            public JToken Data;
            public string Route, Body;

            public void ThrowIfFailed() {
                var code = (int)Status;
                // Any 2xx counts as success. The route, status and raw body go into the inner
                // exception for the log, not into the user's message.
                if (code >= 200 && code < 300) return;
                var log = new Exception(Route + ": " + code + " " + Body);
                if (code == 451) throw new MoveException("This AyaNova 8 server is new: open it in your web browser, accept the license agreement and sign in once, then come back to the move.", log);
                if (code == 429) throw new MoveException("Too many failed sign-ins to AyaNova 8: wait 15 minutes, then try again.", log);
                if (code == 503) throw new MoveException("AyaNova 8 isn't open for use yet, usually because it has no license: add your license (or start a trial) in AyaNova 8, then come back to the move.", log);
                if (code == 403) throw new MoveException("AyaNova 8 refused the move's sign-in (" + Route + "). If the SuperUser password was never changed, change it in AyaNova 8 in your web browser, then use the new one here.", log);
                throw new MoveException("AyaNova 8 answered " + code + " to " + Route + ". Try again; if it keeps happening, send this to AyaNova support.", log);
            }
        }

        /// <summary>
        /// One GET or POST to AyaNova 8 through the client library's HTTP client, the answer read as
        /// a string; its `data` envelope is kept when the answer is JSON.
        /// </summary>
        static Answer Send(HttpMethod method, string route, JObject body) {
            var request = new System.Net.Http.HttpRequestMessage(method, V8.util.ApiBaseUrl + route);
            if (!string.IsNullOrWhiteSpace(V8.util.JWT)) {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", V8.util.JWT);
            }
            if (body != null) {
                request.Content = new System.Net.Http.StringContent(body.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
            }
            System.Net.Http.HttpResponseMessage response;
            string text;
            try {
                response = AsyncPump.Run(delegate { return V8.util.client.SendAsync(request); });
                text = AsyncPump.Run(delegate { return response.Content.ReadAsStringAsync(); });
            } catch (Exception ex) {
                // The innermost message usually names the real network cause, such as a DNS or TLS
                // failure, so that one is the message shown.
                var real = ex; while (real.InnerException != null) real = real.InnerException;
                throw new MoveException("Lost the connection to AyaNova 8 (" + real.Message + "). Check this computer's internet connection, then try again.", ex);
            }
            var answer = new Answer { Status = response.StatusCode, Route = route, Body = text };
            if (!string.IsNullOrWhiteSpace(text)) {
                // A non-JSON or envelope-less body leaves Data null. Callers that read Data after
                // ThrowIfFailed assume a 2xx answer carried it.
                try { answer.Data = JObject.Parse(text)["data"]; } catch { /* kept null: ThrowIfFailed explains HTTP failures */ }
            }
            return answer;
        }
    }
}
