/*
 * Holds the shared static state and helpers an importer uses to talk to a v8 REST server and to
 * reshape v7 data for it. A caller first sets the base address with InitAndConfirmAddressAsync,
 * then signs in with AuthenticateAsync, which stores the bearer token in JWT. Every later GET,
 * POST, PUT and form POST builds its URL from ApiBaseUrl and sends through the one shared
 * HttpClient with that token attached. The public Get, Post and Put wrappers call a single-attempt
 * Try method up to three times and let rejections through at once, while POST turns a timeout into
 * an uncertain-record error instead of retrying. The remaining helpers are pure conversions: dates
 * to ISO 8601 UTC text, tag cleanup, name uniquing and trimming, v7 object types to the AyaType
 * enum, locale-customization detection by hash, and v7 stroke paths to an SVG data URI.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace AyaNova.PlugIn.V8
{
    /// <summary>
    /// All members are static, so the base URL, token and HttpClient are process-wide, and
    /// everything that uses this class shares them.
    /// </summary>
    internal class util
    {

        #region Public static variables

        /// <summary>
        /// Read only when InitClient builds a client, so a change takes effect at the next
        /// InitClient call; PostAsync also quotes it in its timeout message.
        /// </summary>
        public static int HTTPCLIENT_TIMEOUT_SECONDS = 100;
        public static GARRATO.AyaNova.BLL.LocalizedTextTable LocaleText = null;

        /// <summary>
        /// Probed by InitAndConfirmAddressAsync, which appends it directly to the server URL with
        /// no extra separator.
        /// </summary>
        public const string TEST_ROUTE = "notify/hello";
        public const string API_BASE_ROUTE = "api/v8/";
        /// <summary>
        /// Attempts per call in the retry wrappers. With API_RETRY_DELAY at 3000 ms, each failed
        /// attempt waits 3 s, including the last one, so three failures add 9 s of waiting before
        /// the final exception.
        /// </summary>
        const int MAX_TRIES = 3;
        const int API_RETRY_DELAY = 3000;
        public static string RELEASE_VERSION_STRING { get; set; }
        #endregion


        #region Private static variables

        /// <summary>
        /// Prefix for every request URL. Routes are concatenated with no separator, so the value
        /// must already end with the delimiter the routes expect, for instance a trailing slash
        /// before "auth".
        /// </summary>
        static internal string ApiBaseUrl { get; set; }
        internal static string GuessClientUrl { get; set; }
        /// <summary>
        /// Bearer token. When it is null, empty or whitespace, requests go out with no
        /// Authorization header.
        /// </summary>
        internal static string JWT { get; set; }
        /// <summary>
        /// Expression-bodied, so each read parses the literal into a new Guid; Guid is a value
        /// type, so comparisons are by value.
        /// </summary>
        public static Guid WBIIntegrationID => new Guid("{6946040C-1B50-4eab-BE08-A0E93DB7449F}");
        public static Guid RIIntegrationID => new Guid("{F3E11847-B148-4CDC-88A7-BDB144EE5743}");

        /// <summary>
        /// One client shared by every request helper. It stays null until InitClient runs, so
        /// InitAndConfirmAddressAsync or AuthenticateAsync has to run before any other request
        /// helper.
        /// </summary>
        public static HttpClient client = null;
        #endregion

        #region Init
        public static void InitClient()
        {
            // The old client is disposed before it is replaced, so repeated initialization does
            // not leave earlier clients undisposed.
            if (client != null)
            {
                client.Dispose();
                client = null;
            }
            client = new HttpClient();
            // The timeout is set here, right after construction, because HttpClient does not allow
            // Timeout to change once the client has sent a request.
            client.Timeout = TimeSpan.FromSeconds(HTTPCLIENT_TIMEOUT_SECONDS);
        }

        /// <summary>
        /// Stores serverUrl as ApiBaseUrl even when the probe fails, then GETs TEST_ROUTE and
        /// reports the outcome as text instead of throwing. It returns "OK" on a 2xx status,
        /// "Failed: " plus the status name on any other status, or the innermost exception message
        /// when the send itself throws.
        /// </summary>
        public static async Task<string> InitAndConfirmAddressAsync(string serverUrl)
        {
            ApiBaseUrl = serverUrl;
            InitClient();
            try
            {
                var response = await client.GetAsync(serverUrl + TEST_ROUTE);
                if (response.IsSuccessStatusCode)
                    return "OK";
                return "Failed: " + response.StatusCode.ToString();
            }
            catch (Exception ex)
            {
                // Walks down to the innermost exception so that the returned text carries the most
                // specific cause in the chain.
                while (ex.InnerException != null)
                { ex = ex.InnerException; };
                return "Failed exception: \r\n" + ex.Message;
            }
        }

        /// <summary>
        /// Rebuilds the HttpClient, posts {login, password} to "auth" and, on success, keeps
        /// data.token as JWT so that the following "user/amsu" GET is sent with it. The method
        /// returns true only when that second call's data is true; otherwise JWT is blanked. When
        /// password is null, the login string is sent as the password too.
        /// </summary>
        public static async Task<bool> AuthenticateAsync(string login, string password = null)
        {
            InitClient();
            if (password == null) password = login;

            dynamic credentials = new JObject();
            credentials.login = login;
            credentials.password = password;

            // credentials is dynamic, so ToString yields a string at run time and the string
            // overload of PostAsync is bound. A non-success status surfaces as the exception that
            // PostAsync throws.
            ApiResponse at = await PostAsync("auth", credentials.ToString());
            if (at.HttpResponse.IsSuccessStatusCode)
            {
                //Get JWT
                JWT = at.ObjectResponse["data"]["token"].Value<string>();

                //Confirm AMSU
                ApiResponse amsu = await GetAsync("user/amsu");
                // Expects the response's data node to hold a boolean, as in {"data":true}.
                if (amsu.ObjectResponse["data"].Value<bool>())
                    return true;
                //Else
                JWT = String.Empty;
                return false;
            }
            return false;
        }

        #endregion


        #region REST helpers

        /// <summary>
        /// Pairs the raw HTTP response with its parsed JSON body. ObjectResponse is null when the
        /// body was empty or whitespace, because Parse returns null in that case.
        /// </summary>
        public class ApiResponse
        {
            public System.Net.Http.HttpResponseMessage HttpResponse { get; set; }
            public JObject ObjectResponse { get; set; }
            public bool IsSuccess
            {
                get
                {
                    // The request helpers return an ApiResponse only for a 2xx status, so this is
                    // true on every object they produce.
                    return HttpResponse.IsSuccessStatusCode;
                }
            }
            public string CompactResponse
            {
                get
                {
                    // Throws when ObjectResponse is null, which happens when the response body was
                    // blank.
                    return ObjectResponse.ToString(Newtonsoft.Json.Formatting.None);
                }
            }
        }

        public class NameIdItem
        {
            public long Id { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Calls TryGetAsync up to MAX_TRIES times. An ApiRejectedException is rethrown at once;
        /// any other exception, timeouts included, is recorded and retried after the delay. When
        /// every attempt fails, a new Exception wraps the first failure, not the last, as its
        /// InnerException.
        /// </summary>
        public static async Task<ApiResponse> GetAsync(string route)
        {
            Exception FirstException = null;
            for (var x = 0; x < MAX_TRIES; x++)
            {
                try
                {
                    // Each TryGetAsync call builds a fresh HttpRequestMessage, and retrying
                    // depends on that because HttpClient refuses to send the same request message
                    // twice.
                    return await TryGetAsync(route);
                }
                catch (Exception ex)
                {
                    //It's a rejection it needs reported
                    if (ex is ApiRejectedException)
                        throw;
                    //It's an error let's try x times
                    if (FirstException == null) FirstException = ex;
                    // The delay also runs after the final attempt, just before the closing throw.
                    await Task.Delay(API_RETRY_DELAY);
                }
            }
            //Didn't work this many times, let's finish with failure
            throw new Exception("API call failed after " + MAX_TRIES + " attempts", FirstException);
        }

        /// <summary>
        /// GET only tries once
        /// NOTE: JWT must be in header on every API request (except for login and reindex requests)
        /// </summary>
        /// <param name="route"></param>
        /// <returns></returns>
        private static async Task<ApiResponse> TryGetAsync(string route)
        {

            // The import-mode header and the bearer token are added to each request at send time,
            // so a JWT set after InitClient is still picked up.
            var request = new HttpRequestMessage(HttpMethod.Get, ApiBaseUrl + route);
            request.Headers.Add("X-AY-Import-Mode", "1");
            if (!string.IsNullOrWhiteSpace(JWT))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", JWT);
            HttpResponseMessage response;

            try
            {
                // Only HttpRequestException is caught below. A timeout surfaces as
                // TaskCanceledException and goes straight up to the calling retry wrapper.
                response = await client.SendAsync(request);
            }
            catch (HttpRequestException hre)//server unreachable or something
            {
                var outerMessage = hre.Message;
                var innerMessage = "";
                if (hre.InnerException != null)
                    innerMessage = hre.InnerException.Message;

                // The route, the outer and inner messages and the stack trace are folded into one
                // message, so the caller sees which route could not be reached.
                throw new ApiFailedException("GET error, route: " + route + "\r\nError:" + outerMessage + "\r\nInner error:" + innerMessage + "\r\nStack:" + hre.StackTrace);
            }
            // The body is read before the status check so that an error response can carry the
            // server's own text in the exception message.
            string sResponse = await response.Content.ReadAsStringAsync();
            // The retry wrapper retries the exception built by ApiErrors.FromResponse unless it is
            // an ApiRejectedException, in which case it rethrows it at once.
            if (!response.IsSuccessStatusCode)
                throw ApiErrors.FromResponse("GET error, code: " + (int)response.StatusCode + ", route: " + route + "\r\n" + sResponse + "\r\n" + response.ReasonPhrase, response.StatusCode, route, sResponse);
            // Parse throws on a non-empty body that is not a JSON object, such as an array or
            // plain text. That parse error is not an ApiRejectedException, so GetAsync retries the
            // whole request.
            return new ApiResponse()
            {
                HttpResponse = response,
                ObjectResponse = Parse(sResponse)
            };
        }

        /// <summary>
        /// Post and retry up to MAX_TRIES times
        /// </summary>
        /// <param name="route"></param>
        /// <param name="d"></param>
        /// <returns></returns>
        public static async Task<ApiResponse> PostAsync(string route, dynamic d)
        {
            // d is serialized on each attempt with Formatting.None, so it must offer that ToString
            // overload, as a JObject does. A plain string argument binds to the other PostAsync
            // overload at run time instead.
            Exception FirstException = null;

            // Unlike GET and PUT, a POST timeout is not retried, because the server may already
            // have stored the record and a resend could duplicate it. The RecordUncertainException
            // it throws instead tells the caller to check for the record.
            for (var x = 0; x < MAX_TRIES; x++)
            {
                try
                {
                    return await TryPostAsync(route, d.ToString(Formatting.None));
                }
                catch (Exception ex)
                {
                    //It's a rejection it needs reported
                    if (ex is ApiRejectedException)
                        throw;

                    //Took too long but still no answer, create it error
                    if (ex is TaskCanceledException)
                        throw new RecordUncertainException("No answer from AyaNova 8 within " + HTTPCLIENT_TIMEOUT_SECONDS + " seconds (" + route + "): it may or may not have been created, check for it in AyaNova 8", ex);

                    //It's an error let's try x times
                    if (FirstException == null) FirstException = ex;
                    await Task.Delay(API_RETRY_DELAY);
                }
            }
            //Didn't work this many times, let's finish with failure
            throw new Exception("API call failed after " + MAX_TRIES + " attempts", FirstException);
        }
        /// <summary>
        /// Follows the same retry rules as the dynamic overload but sends s unchanged; a null or
        /// whitespace s posts with no body at all.
        /// </summary>
        public static async Task<ApiResponse> PostAsync(string route, string s = null)
        {
            Exception FirstException = null;

            for (var x = 0; x < MAX_TRIES; x++)
            {
                try
                {
                    return await TryPostAsync(route, s);
                }
                catch (Exception ex)
                {
                    //It's a rejection it needs reported
                    if (ex is ApiRejectedException)
                        throw;

                    //Took too long but still no answer, create it error
                    if (ex is TaskCanceledException)
                        throw new RecordUncertainException("No answer from AyaNova 8 within " + HTTPCLIENT_TIMEOUT_SECONDS + " seconds (" + route + "): it may or may not have been created, check for it in AyaNova 8", ex);

                    //It's an error let's try x times
                    if (FirstException == null) FirstException = ex;
                    await Task.Delay(API_RETRY_DELAY);
                }
            }
            //Didn't work this many times, let's finish with failure
            throw new Exception("API call failed after " + MAX_TRIES + " attempts", FirstException);
        }

        /// <summary>        
        /// POST only tries once
        /// </summary>
        /// <param name="route"></param>
        /// <param name="postJson"></param>
        /// <returns></returns>
        private static async Task<ApiResponse> TryPostAsync(string route, string postJson = null)
        {
            // Content is attached only for non-blank JSON, and always as UTF-8 application/json.
            var request = new HttpRequestMessage(HttpMethod.Post, ApiBaseUrl + route);
            request.Headers.Add("X-AY-Import-Mode", "1");
            if (!string.IsNullOrWhiteSpace(JWT))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", JWT);
            if (!string.IsNullOrWhiteSpace(postJson))
                request.Content = new StringContent(postJson, Encoding.UTF8, "application/json");

            HttpResponseMessage response;

            try
            {
                response = await client.SendAsync(request);
            }
            catch (HttpRequestException hre)//server unreachable or something
            {
                var outerMessage = hre.Message;
                var innerMessage = "";
                if (hre.InnerException != null)
                    innerMessage = hre.InnerException.Message;

                // The posted JSON is echoed into the error text so that the failing record can be
                // identified.
                throw new ApiFailedException("POST error, route: " + route + "\r\nError:" + outerMessage + "\r\nInner error:" + innerMessage + "\r\nStack:" + hre.StackTrace + "\r\nPOSTED OBJECT:\r\n" + postJson);
            }
            string sResponse = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // A blank body is shown as "n/a" so that the posted-object section of the message
                // is never empty.
                if (string.IsNullOrWhiteSpace(postJson)) postJson = "n/a";
                throw ApiErrors.FromResponse("POST error, code: " + (int)response.StatusCode + ", route: " + route + "\r\n" + sResponse + "\r\n" + response.ReasonPhrase + "\r\nPOSTED OBJECT:\r\n" + postJson, response.StatusCode, route, sResponse);
            }

            return new ApiResponse()
            {
                HttpResponse = response,
                ObjectResponse = Parse(sResponse)
            };
        }
        /// <summary>
        /// PUT and retry up to MAX_TRIES times
        /// </summary>
        /// <param name="route"></param>
        /// <param name="d"></param>
        /// <returns></returns>
        public static async Task<ApiResponse> PutAsync(string route, dynamic d)
        {
            // Has the same retry shape as GetAsync: rejections are rethrown at once, and every
            // other failure, timeouts included, is retried. d is sent as compact JSON.
            Exception FirstException = null;

            for (var x = 0; x < MAX_TRIES; x++)
            {
                try
                {
                    return await TryPutAsync(route, d.ToString(Formatting.None));
                }
                catch (Exception ex)
                {
                    //It's a rejection it needs reported
                    if (ex is ApiRejectedException)
                        throw;

                    //It's an error let's try x times
                    if (FirstException == null) FirstException = ex;
                    await Task.Delay(API_RETRY_DELAY);
                }
            }
            //Didn't work this many times, let's finish with failure
            throw new Exception("API call failed after " + MAX_TRIES + " attempts", FirstException);
        }

        /// <summary>
        /// PUT and retry up to MAX_TRIES times - for only route (no data posted)
        /// </summary>
        /// <param name="route"></param>
        /// <returns></returns>
        public static async Task<ApiResponse> PutAsync(string route)
        {
            // Route-only PUT: TryPutAsync gets a null body, so the request carries no content.
            Exception FirstException = null;

            for (var x = 0; x < MAX_TRIES; x++)
            {
                try
                {
                    return await TryPutAsync(route);
                }
                catch (Exception ex)
                {
                    //It's a rejection it needs reported
                    if (ex is ApiRejectedException)
                        throw;

                    //It's an error let's try x times
                    if (FirstException == null) FirstException = ex;
                    await Task.Delay(API_RETRY_DELAY);
                }
            }
            //Didn't work this many times, let's finish with failure
            throw new Exception("API call failed after " + MAX_TRIES + " attempts", FirstException);
        }

        /// <summary>        
        /// PUT only tries once
        /// </summary>
        /// <param name="route"></param>
        /// <param name="putJson"></param>
        /// <returns></returns>
        public static async Task<ApiResponse> TryPutAsync(string route, string putJson = null)
        {
            // A single attempt with no retry, so a caller using it directly gets the exception
            // from the first failure.
            var request = new HttpRequestMessage(HttpMethod.Put, ApiBaseUrl + route);
            request.Headers.Add("X-AY-Import-Mode", "1");
            if (!string.IsNullOrWhiteSpace(JWT))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", JWT);
            // As with POST, a blank body means no Content is set on the request at all.
            if (!string.IsNullOrWhiteSpace(putJson))
                request.Content = new StringContent(putJson, Encoding.UTF8, "application/json");

            HttpResponseMessage response;

            try
            {
                response = await client.SendAsync(request);
            }
            catch (HttpRequestException hre)//server unreachable or something
            {
                var outerMessage = hre.Message;
                var innerMessage = "";
                if (hre.InnerException != null)
                    innerMessage = hre.InnerException.Message;

                throw new ApiFailedException("PUT error, route: " + route + "\r\nError:" + outerMessage + "\r\nInner error:" + innerMessage + "\r\nStack:" + hre.StackTrace + "\r\nPOSTED OBJECT:\r\n" + putJson);
            }
            string sResponse = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                if (string.IsNullOrWhiteSpace(putJson)) putJson = "n/a";
                throw ApiErrors.FromResponse("PUT error, code: " + (int)response.StatusCode + ", route: " + route + "\r\n" + sResponse + "\r\n" + response.ReasonPhrase + "\r\nPUT OBJECT:\r\n" + putJson, response.StatusCode, route, sResponse);
            }

            return new ApiResponse()
            {
                HttpResponse = response,
                ObjectResponse = Parse(sResponse)
            };
        }

        /// <summary>
        /// PostFormData only to route
        /// </summary>
        /// <param name="route"></param>
        /// <returns></returns>
        public static async Task<ApiResponse> PostFormDataAsync(string route, MultipartFormDataContent formContent)
        {
            // Makes one attempt only, with no retry loop, so any failure, a timeout included,
            // reaches the caller directly.
            return await TryPostFormDataAsync(route, formContent);
        }

        /// <summary>        
        /// POST only tries once
        /// </summary>
        /// <param name="route"></param>
        /// <param name="formContent"></param>
        /// <returns></returns>
        private static async Task<ApiResponse> TryPostFormDataAsync(string route, MultipartFormDataContent formContent)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, ApiBaseUrl + route);
            request.Headers.Add("X-AY-Import-Mode", "1");
            if (!string.IsNullOrWhiteSpace(JWT))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", JWT);

            // formContent is attached as it is; the caller builds its parts.
            request.Content = formContent;
            HttpResponseMessage response;

            try
            {
                response = await client.SendAsync(request);
            }
            catch (HttpRequestException hre)//server unreachable or something
            {
                var outerMessage = hre.Message;
                var innerMessage = "";
                if (hre.InnerException != null)
                    innerMessage = hre.InnerException.Message;

                throw new ApiFailedException("POST FORMDATA error, route: " + route + "\r\nError:" + outerMessage + "\r\nInner error:" + innerMessage + "\r\nStack:" + hre.StackTrace);
            }
            string sResponse = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw ApiErrors.FromResponse("POST FORMDATA error, code: " + (int)response.StatusCode + ", route: " + route + "\r\n" + sResponse + "\r\n" + response.ReasonPhrase, response.StatusCode, route, sResponse);
            }

            return new ApiResponse()
            {
                HttpResponse = response,
                ObjectResponse = Parse(sResponse)
            };
        }
        #endregion

        #region Misc helpers

        /// <summary>
        /// Posts one event-log entry that carries the v7 creator, modifier and timestamps for a v8
        /// object. Blank or unparseable dates become the current UTC time because neverEmpty is
        /// true. The response is discarded, so failures are reported only through exceptions.
        /// </summary>
        public static async Task EventLog(AyaType RavenType,
                        long RavenId,
                        long RavenCreatorId, long RavenModifierId,
                        string sCreated, string sModified)
        {
            dynamic entry = new JObject();
            // The enum goes out as its integer value; AyaType.Customer, for example, is sent as 8.
            entry.ayaType = (int)RavenType;
            entry.ayId = RavenId;
            entry.creator = RavenCreatorId;
            entry.modifier = RavenModifierId;
            entry.created = DateToV8(sCreated, true);
            entry.modified = DateToV8(sModified, true);
            // entry.ToString() gives indented JSON, which is bound at run time to the string
            // overload of PostAsync.
            await PostAsync("event-log/v7", entry.ToString());
        }
        /// <summary>
        /// Blank text yields null instead of an empty object. Non-blank text must be a JSON object,
        /// or JObject.Parse throws.
        /// </summary>
        public static JObject Parse(string jsonString)
        {
            if (string.IsNullOrWhiteSpace(jsonString))
                return null;

            return JObject.Parse(jsonString);
        }

        /// <summary>
        /// Retrieve the new Id from a creation response
        /// </summary>
        /// <param name="a">ApiResponse</param>
        /// <returns>Id</returns>
        public static long IdFromResponse(ApiResponse a)
        {
            // Expects a body shaped like {"data":{"id":123}}, which gives 123. A null
            // ObjectResponse or a missing data node makes this throw.
            return a.ObjectResponse["data"]["id"].Value<long>();
        }
        public static UInt32 CTokenFromResponse(ApiResponse a)
        {
            // Reads data.concurrency as an unsigned 32-bit token; {"data":{"concurrency":7}}, for
            // example, gives 7.
            return a.ObjectResponse["data"]["concurrency"].Value<UInt32>();
        }

        /// <summary>
        /// Append "-" and the given value to duplicate names to force them to be unique making dupe deletion possible
        /// even if there is a unique index on the field
        /// </summary>
        /// <param name="oldName"></param>
        /// <returns></returns>
        public static string UniqueNameBuilder(string oldName, long appendValue, int maxLength)
        {
            // Builds oldName + "-" + appendValue and, when that exceeds maxLength, cuts the
            // overflow from the end of oldName so the suffix always survives. Example: "Widget"
            // with 12 and maxLength 8 gives "Widget-12" (9 chars), so slice is -1, the base
            // becomes "Widge" and the result is "Widge-12". Values above Int32.MaxValue are
            // refused with an OverflowException.
            if (appendValue > Int32.MaxValue)
                throw new OverflowException("UniqueNameBuilder: Unique name could not be generated for item \"" + oldName + "\" after " + Int32.MaxValue + " attempts");

            var appendString = "-" + appendValue;
            var newName = oldName + appendString;
            var slice = maxLength - newName.Length;

            if (slice < 0)
            {
                var oldNameSubStr = oldName.Substring(0, oldName.Length - System.Math.Abs(slice));
                newName = oldNameSubStr + appendString;
            }

            return newName;
        }

        public static string RandomString()
        {
            // 32 random non-zero bytes encode to a 44-character Base64 string ending in one '='
            // pad.
            var b = new byte[32];
            System.Security.Cryptography.RandomNumberGenerator.Create().GetNonZeroBytes(b);
            return Convert.ToBase64String(b);
        }
        public static string NormalizeTag(string inObj)
        {
            // Blank input returns null. Example: "  Big  Red Truck " lowers to "  big  red truck
            // ", its spaces become "--big--red-truck-", runs of dashes collapse to
            // "-big-red-truck-", and trimming the dashes gives "big-red-truck". Only the space
            // character is replaced; tabs and other whitespace stay as they are.
            if (string.IsNullOrWhiteSpace(inObj))
                return null;

            //V7 tag constraints:
            //case insensitive
            //put into lower case as the server does 
            //Space is replaced with -
            inObj = inObj.ToLowerInvariant();
            inObj = inObj.Replace(" ", "-");
            inObj = System.Text.RegularExpressions.Regex.Replace(inObj, "-+", "-");//get rid of any automatic doubles
            inObj = inObj.Trim('-');
            // The 255-character cap is applied only after the dash cleanup.
            inObj = MaxLength(inObj, 255);
            return inObj;
        }

        public static List<string> NormalizeTags(List<string> inTags)
        {
            // A null or empty list comes back as the same object, not as a copy.
            if (inTags == null || inTags.Count == 0)
                return inTags;

            var retList = new List<string>();
            foreach (string s in inTags)
                retList.Add(NormalizeTag(s));
            // Sorting before Distinct yields a sorted list without repeats. Tags that differed
            // only in case or spacing merge here, because NormalizeTag has already made them
            // equal: ["Red Car","red-car","Blue"] becomes ["blue","red-car"]. A blank tag becomes
            // a null entry, which the default string ordering sorts first and Distinct keeps once.
            retList.Sort();
            return retList.Distinct().ToList();
        }

        /// <summary>
        /// Trim a string to the max length in v8
        /// </summary>
        /// <param name="s"></param>
        /// <param name="maxLength"></param>
        /// <returns></returns>
        public static string MaxLength(string s, int maxLength)
        {
            // Keeps the first maxLength characters: "abcdef" with 4 gives "abcd", and shorter
            // strings come back unchanged.
            if (s.Length > maxLength)
                s = s.Substring(0, maxLength);
            return s;
        }

        /// <summary>
        /// convert an object or string to proper V8 date string
        /// IF given (or object value is) empty string or whitespace then
        /// neverEmpty = true will force this to return the current date
        /// Otherwise returns NULL for 'empty dates'
        /// </summary>
        /// <param name="o"></param>
        /// <param name="neverEmpty"></param>
        /// <returns></returns>
        public static string DateToV8(object o, bool neverEmpty = false)
        {
            // Converts the object through ToString, so any object whose text form
            // DateTime.TryParse accepts will work.
            return DateToV8(o.ToString(), neverEmpty);
        }
        /// <summary>
        /// Blank input gives null, or the current UTC time when neverEmpty is true. Parsed text is
        /// converted to UTC and written in round-trip "o" format, ending in Z. Text without an
        /// offset is read as local time in the current culture, so its UTC result shifts by the
        /// machine's offset. Unparseable text is treated like blank text.
        /// </summary>
        public static string DateToV8(string s, bool neverEmpty = false)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                if (neverEmpty)
                {
                    return DateTime.UtcNow.ToString("o");
                }
                else
                    return null;
            }
            DateTime outDate = DateTime.MinValue;
            if (DateTime.TryParse(s, out outDate))
                return outDate.ToUniversalTime().ToString("o");

            if (neverEmpty)
                return DateTime.UtcNow.ToString("o");
            return null;
        }
        /// <summary>
        /// Return if the given date is in the past (less than datetime.now)
        /// </summary>
        /// <param name="o">A DateTime convertible object</param>
        /// <returns></returns>
        public static bool DateIsPast(object o, bool neverEmpty = false)
        {
            return DateIsPast(o.ToString(), neverEmpty);
        }
        /// <summary>
        /// Returns true only when the text parses and lies before the local clock; blank or
        /// unparseable text returns false.
        /// </summary>
        public static bool DateIsPast(string s, bool neverEmpty = false)
        {
            if (string.IsNullOrWhiteSpace(s))
                return false;

            DateTime outDate = DateTime.MinValue;
            if (DateTime.TryParse(s, out outDate))
                return (outDate < DateTime.Now);

            return false;
        }
        /// <summary>
        /// Convert a V7 root type to Aya type of the current database
        /// </summary>
        /// <param name="rot"></param>
        /// <param name="specificWoType"></param>
        /// <returns></returns>
        public static AyaType RootObjectToAyaType(GARRATO.AyaNova.BLL.RootObjectTypes rot, GARRATO.AyaNova.BLL.WorkorderTypes specificWoType = GARRATO.AyaNova.BLL.WorkorderTypes.Unknown)
        {
            // Most v7 root types map one to one. A work order or work order item needs
            // specificWoType to choose between the service, quote and preventive-maintenance
            // families. Any type not listed here, and a work order or item whose kind is not
            // given, throws NotImplementedException.
            switch (rot)
            {
                case GARRATO.AyaNova.BLL.RootObjectTypes.User:
                    return AyaType.User;
                case GARRATO.AyaNova.BLL.RootObjectTypes.Client:
                    return AyaType.Customer;
                case GARRATO.AyaNova.BLL.RootObjectTypes.Contract:
                    return AyaType.Contract;
                case GARRATO.AyaNova.BLL.RootObjectTypes.HeadOffice:
                    return AyaType.HeadOffice;
                case GARRATO.AyaNova.BLL.RootObjectTypes.LoanItem:
                    return AyaType.LoanUnit;
                case GARRATO.AyaNova.BLL.RootObjectTypes.Part:
                    return AyaType.Part;
                case GARRATO.AyaNova.BLL.RootObjectTypes.PM:
                    return AyaType.PM;
                case GARRATO.AyaNova.BLL.RootObjectTypes.WorkorderItem:
                    // Example: a WorkorderItem with Quote gives QuoteItem, and with Service gives
                    // WorkOrderItem.
                    switch (specificWoType)
                    {
                        case GARRATO.AyaNova.BLL.WorkorderTypes.PreventiveMaintenance:
                            return AyaType.PMItem;
                        case GARRATO.AyaNova.BLL.WorkorderTypes.Quote:
                            return AyaType.QuoteItem;
                        case GARRATO.AyaNova.BLL.WorkorderTypes.Service:
                            return AyaType.WorkOrderItem;
                        default:
                            throw new NotImplementedException("V8:util:RootObjectToAyaType -> type " + rot.ToString() + "," + specificWoType.ToString() + " is not coded yet");
                    }
                // A PreventiveMaintenance work order lands on AyaType.PM, the same value that the
                // PM root type maps to above.
                case GARRATO.AyaNova.BLL.RootObjectTypes.Workorder:
                    switch (specificWoType)
                    {
                        case GARRATO.AyaNova.BLL.WorkorderTypes.PreventiveMaintenance:
                            return AyaType.PM;
                        case GARRATO.AyaNova.BLL.WorkorderTypes.Quote:
                            return AyaType.Quote;
                        case GARRATO.AyaNova.BLL.WorkorderTypes.Service:
                            return AyaType.WorkOrder;
                        default:
                            throw new NotImplementedException("V8:util:RootObjectToAyaType -> type " + rot.ToString() + ", needs specific wotype which was not provided");
                    }
                case GARRATO.AyaNova.BLL.RootObjectTypes.Memo:
                    return AyaType.Memo;
                case GARRATO.AyaNova.BLL.RootObjectTypes.Project:
                    return AyaType.Project;
                case GARRATO.AyaNova.BLL.RootObjectTypes.PurchaseOrder:
                    return AyaType.PurchaseOrder;
                case GARRATO.AyaNova.BLL.RootObjectTypes.Unit:
                    return AyaType.Unit;
                case GARRATO.AyaNova.BLL.RootObjectTypes.UnitModel:
                    return AyaType.UnitModel;
                case GARRATO.AyaNova.BLL.RootObjectTypes.Vendor:
                    return AyaType.Vendor;
                case GARRATO.AyaNova.BLL.RootObjectTypes.WorkorderItemLabor:
                    return AyaType.WorkOrderItemLabor;
                case GARRATO.AyaNova.BLL.RootObjectTypes.WorkorderItemTravel:
                    return AyaType.WorkOrderItemTravel;

                default:
                    throw new NotImplementedException("V8:util:RootObjectToAyaType -> v7 type " + rot.ToString() + " is not coded");
            }
        }

        /// <summary>
        /// Tests a locale text table for if it's been changed by the user
        /// returns true if the locale is custom, otherwise returns false        
        /// </summary>
        /// <param name="localeName"></param>
        /// <param name="lt"></param>
        /// <param name="progress"></param>
        /// <returns></returns>
        public static bool LocaleIsCustomized(string localeName, GARRATO.AyaNova.BLL.LocalizedTextTable lt, ProgressForm progress)
        {
            //These are hash codes of all current shipping and past shipping locales in combination with excluding keys that are constant for a few keys
            var TerminologyHashes = new List<int> { -605335883, -2007218741, -1164206951, -720441286 };
            //this data is excluded in both hash code checks because it either always varies or it varies for valid reasons and should never signal customization
            var TerminologyKeysToExcludeInCalculation = new List<string>{
                "Global.Label.UseInventory.Description",//New AyaNova 7.2 good old inventory process (because it's probably true)
                "Locale.Label.LocaleFile",//the locale name which can be i.e. "Use this spelling en-ca" etc..
                "UnitNameDisplayFormats.Label.ModelSerial",//unit name display formats
                "UnitNameDisplayFormats.Label.SerialModel",
                "UnitNameDisplayFormats.Label.SerialModelVendor",
                "UnitNameDisplayFormats.Label.VendorModelSerial",
                "O.PartBin",//Locale part bin ["","defaultcode"]
                "UI.Label.CurrentUserName",//Not a curent userthang
            };

            // Only the text values are hashed, not the keys, and only after the excluded keys are
            // dropped. The sum-based hash ignores dictionary order, so the same set of texts in
            // any order gives the same signature.
            List<string> ltt = new List<string>();
            foreach (KeyValuePair<string, string> pair in lt.LT)//This is a GARRATO Dictionary<string,string> oddly
            {
                if (!TerminologyKeysToExcludeInCalculation.Contains(pair.Key))//exclude the bad key pairs from the hash calculations
                    ltt.Add(pair.Value);
            }
            var thisHash = GetOrderIndependentHashCode(ltt);

            // A match with a stored signature means the table is unmodified, and false is
            // returned. Otherwise the signature is logged to progress and true is returned. The
            // check depends on string hash codes coming out the same as when the stored signatures
            // were computed.
            if (TerminologyHashes.Contains(thisHash))
                return false;

            progress.Append("Locale " + localeName + " is customized [signature: " + thisHash + "] exporting");
            return true;
        }
        public static int GetOrderIndependentHashCode<T>(IEnumerable<T> source)
        {
            // Adds up the element hash codes, so order does not matter but each duplicate counts
            // once per occurrence: hashes 5, 7 and 5 sum to 17 in any order. Under C#'s default
            // unchecked arithmetic the sum wraps on overflow instead of throwing, and a null
            // element adds 0.
            int hash = 0;
            foreach (T element in source)
            {
                hash += EqualityComparer<T>.Default.GetHashCode(element);
            }
            return hash;
        }
        #endregion


        /// <summary>
        /// Converts v7 stroke path to V8 signature SVG text
        /// </summary>
        /// <param name="spath"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public static string v7StrokePathTov8SVG(string spath, int width, int height)
        {
            // Each 'X'-separated segment of spath is one stroke made of space-separated "x,y"
            // points. Invalid points are dropped, and strokes left with no points are skipped.
            // Each stroke becomes "M first L rest" within one path. Example: "10,20 30,40X5,5"
            // yields "M 10,20 L 30,40 M 5,5 L 6,6". Null or point-free input returns null.
            StringBuilder sb = new StringBuilder();
            foreach (var subItem in (spath ?? "").Split('X'))
            {
                List<Tuple<int, int>> lPoints = new List<Tuple<int, int>>();
                foreach (var pointItem in subItem.Split(new[]
                {
                    ' '
                },
                        StringSplitOptions.RemoveEmptyEntries))
                {
                    var pt = StringToPoint(pointItem);

                    if (pt != null)
                        lPoints.Add(pt);
                }

                if (lPoints.Count == 0)
                    continue;
                //Workaround SVG zero length segment that renders the dot for single-points that is not present in GDI Drawing System
                //http://sourceforge.net/p/svg-edit/bugs/280/
                //https://code.google.com/p/chromium/issues/detail?id=231626
                if (lPoints.All(p => p.Equals(lPoints[0])))
                {
                    //We will draw the same point again; skewed by 1px
                    lPoints = new List<Tuple<int, int>>
                    {
                        lPoints[0], new Tuple<int, int>(lPoints[0].Item1 + 1, lPoints[0].Item2 + 1)
                    };
                }

                // Strokes are space-separated inside one d attribute, so a single path element
                // carries the whole signature.
                if (sb.Length > 0)
                    sb.Append(" ");
                sb.Append("M ");
                AppendPoint(sb, lPoints[0]);
                sb.Append(" L");
                foreach (var ptx in lPoints.Skip(1))
                {
                    sb.Append(" ");
                    AppendPoint(sb, ptx);
                }
            }
            if (sb.Length == 0)
                return null;//no strokes nothin here

            //Ok, we now have enough data to create an SVG
            if (width < 1) width = 300;
            if (height < 1) height = 100;
            var w = width.ToString(Inv);
            var h = height.ToString(Inv);
            var svgTemplate = @"<svg xmlns=""http://www.w3.org/2000/svg"" xmlns:xlink=""http://www.w3.org/1999/xlink"" viewBox=""0 0 " + w + " " + h + @""" width=""" + w + @""" height=""" + h + @"""><path d=""" + sb + @""" stroke-width=""3"" stroke=""rgb(0, 0, 255)"" fill=""none"" stroke-linecap=""round"" stroke-linejoin=""round""></path></svg>";

            // Returned as a base64 data URI of the UTF-8 SVG text, ready to use directly as an
            // image source.
            return "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(svgTemplate));
        }


        #region Private helpers

        /// <summary>
        /// The invariant culture keeps the decimal point and digits the same on every machine when
        /// coordinates are parsed and written.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        private static void AppendPoint(StringBuilder sb, Tuple<int, int> p)
        {
            // Written as "x,y" with no space, matching the path syntax built in
            // v7StrokePathTov8SVG.
            sb.Append(p.Item1.ToString(Inv));
            sb.Append(",");
            sb.Append(p.Item2.ToString(Inv));
        }

        private static Tuple<int, int> StringToPoint(string s)
        {
            // Needs at least two comma-separated parts, ignores any extra parts, and parses both
            // numbers with the invariant culture. Each value must be below 100000 in magnitude,
            // which also keeps Convert.ToInt32 in range, and the negated comparison rejects NaN
            // and infinity as well. Rounding uses Math.Round's default round-half-to-even rule, so
            // "12.5,3.7" becomes (12,4).
            var p = s.Split(',');

            if (p.Length < 2 ||
                !double.TryParse(p[0], System.Globalization.NumberStyles.Float, Inv, out var x) ||
                !double.TryParse(p[1], System.Globalization.NumberStyles.Float, Inv, out var y) ||
                !(Math.Abs(x) < 100000.0) ||
                !(Math.Abs(y) < 100000.0))
                return null;

            return new Tuple<int, int>(Convert.ToInt32(Math.Round(x)), Convert.ToInt32(Math.Round(y)));
        }

        #endregion

        /// <summary>
        /// Enum represents v8 UI data types
        /// </summary>
        public enum AyaUiFieldDataType
        {
            /// <summary>
            /// Every member has an explicit number, so adding a member does not shift the values of
            /// the others.
            /// </summary>
            NoType = 0,
            DateTime = 1,
            Date = 2,
            Time = 3,
            Text = 4,
            Integer = 5,
            Bool = 6,
            Decimal = 7,
            Currency = 8,
            Tags = 9,
            Enum = 10,
            EmailAddress = 11,
        }

        public static DateTime GetDateFromSpanAndUnit(DateTime StartDate, GARRATO.AyaNova.BLL.AyaUnitsOfTime unit, int multiple)
        {
            // Adds multiple units to StartDate, and a negative multiple moves it backward. Weeks
            // throw NotSupportedException, and any unlisted unit returns StartDate unchanged.
            // Month and year additions clamp the day, so day 31 plus one month into a 30-day month
            // lands on day 30.
            switch (unit)
            {
                case GARRATO.AyaNova.BLL.AyaUnitsOfTime.Second:
                    return StartDate.AddSeconds(multiple);
                case GARRATO.AyaNova.BLL.AyaUnitsOfTime.Minute:
                    return StartDate.AddMinutes(multiple);
                case GARRATO.AyaNova.BLL.AyaUnitsOfTime.Hour:
                    return StartDate.AddHours(multiple);
                case GARRATO.AyaNova.BLL.AyaUnitsOfTime.Day:
                    return StartDate.AddDays(multiple);
                case GARRATO.AyaNova.BLL.AyaUnitsOfTime.Week:
                    throw new NotSupportedException("GetDateFromSpanAndUnit: Weeks not supported");
                case GARRATO.AyaNova.BLL.AyaUnitsOfTime.Month:
                    return StartDate.AddMonths(multiple);
                case GARRATO.AyaNova.BLL.AyaUnitsOfTime.Year:
                    return StartDate.AddYears(multiple);
                default:
                    return StartDate;
            }
        }

        /// <summary>
        /// AyaType enum: this is equivalent to V8 coreio/baseapi/enums types
        /// </summary>
        public enum AyaType
        {
            /// <summary>
            /// Values are sent as integers (EventLog casts them), so each member's number is part
            /// of the data exchanged with the server; no member uses 55.
            /// </summary>
            NoType = 0,
            Global = 1,
            Widget = 2,
            User = 3,
            ServerState = 4,
            License = 5,
            LogFile = 6,
            PickListTemplate = 7,
            Customer = 8,
            ServerJob = 9,
            Contract = 10,
            TrialSeeder = 11,//That huge hairy data it creates on startup
            ServerMetrics = 12,
            Translation = 13,
            UserOptions = 14,
            HeadOffice = 15,
            LoanUnit = 16,
            FileAttachment = 17,
            DataListSavedFilter = 18,
            FormCustom = 19,
            Part = 20,
            PM = 21,
            PMItem = 22,
            QuoteItemExpense = 23,
            QuoteItemLabor = 24,
            Project = 25,
            PurchaseOrder = 26,
            Quote = 27,
            QuoteItem = 28,
            QuoteItemLoan = 29,//1-1 with workorder and quote
            QuoteItemPart = 30,
            Unit = 31,
            UnitModel = 32,
            Vendor = 33,
            WorkOrder = 34,
            WorkOrderItem = 35,//these are all service bank items, workorderitems and quoteitems
            WorkOrderItemExpense = 36,
            WorkOrderItemLabor = 37,
            WorkOrderItemLoan = 38,
            WorkOrderItemPart = 39,
            WorkOrderItemPartRequest = 40,
            WorkOrderItemScheduledUser = 41,
            WorkOrderItemTask = 42,
            WorkOrderItemTravel = 43,
            WorkOrderItemUnit = 44,
            QuoteItemScheduledUser = 45,
            QuoteItemTask = 46,
            GlobalOps = 47,
            BizMetrics = 48,
            Backup = 49,
            Notification = 50,
            NotifySubscription = 51,
            Reminder = 52,
            UnitMeterReading = 53,
            CustomerServiceRequest = 54,
            OpsNotificationSettings = 56,
            Report = 57,
            DashboardView = 58,

            //Added for V7 migration
            //use unused numbers from older versions:
            CustomerNote = 59, //unused old AyType available therefore saving 1-1 reference of V8 type here
            Memo = 60,//= RavenType::Memo; same same
            Review = 61,//= RavenType::Memo; same same ditto

            /// <summary>
            /// From here the numbers continue without gaps through 89.
            /// </summary>
            ServiceRate = 62,
            TravelRate = 63,
            TaxCode = 64,
            PartAssembly = 65,
            PartWarehouse = 66,
            PartInventory = 67,
            DataListColumnView = 68,
            PartInventoryRestock = 69,
            PartInventoryRequest = 70,
            WorkOrderStatus = 71,
            TaskGroup = 72,
            WorkOrderItemOutsideService = 73,
            WorkOrderItemPriority = 74,
            WorkOrderItemStatus = 75,
            QuoteItemTravel = 76,
            QuoteItemUnit = 77,
            QuoteStatus = 78,
            QuoteItemOutsideService = 79,
            PMItemExpense = 80,
            PMItemLabor = 81,
            PMItemLoan = 82,
            PMItemPart = 83,
            PMItemPartRequest = 84,
            PMItemScheduledUser = 85,
            PMItemTask = 86,
            PMItemTravel = 87,
            PMItemUnit = 88,
            PMItemOutsideService = 89,

        }

        /// <summary>
        /// Enum reprsents v8 days of week flags
        /// </summary>
        [Flags]
        public enum AyaDaysOfWeek
        {
            /// <summary>
            /// The values are powers of two so that days combine bitwise: Monday | Friday is 17,
            /// and Saturday | Sunday is 96.
            /// </summary>
            Monday = 1,
            Tuesday = 2,
            Wednesday = 4,
            Thursday = 8,
            Friday = 16,
            Saturday = 32,
            Sunday = 64,
        }
    }
}
