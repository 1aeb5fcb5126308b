using System;
using System.Net;

namespace AyaNova.PlugIn.V8 {
    /// <summary>The API refused a specific request. Carries the route, status and the server's answer.</summary>
    public class ApiRejectedException : Exception {
        /// <summary>
        /// Holds the raw HTTP code, never one of the service-absent codes when built by ApiErrors.
        /// </summary>
        public int StatusCode { get; private set; }
        public string Route { get; private set; }
        public string ServerAnswer { get; private set; }

        public ApiRejectedException(string message, int statusCode, string route, string serverAnswer)
            : base(message) {
            StatusCode = statusCode;
            Route = route;
            ServerAnswer = serverAnswer;
        }
    }

    /// <summary>The API could not be used: not authorised, absent or overloaded.</summary>
    public class ApiFailedException : Exception {
        public ApiFailedException(string message) : base(message) { }
    }

    /// <summary>A record is in doubt: the outcome of the request for it is not known.</summary>
    public class RecordUncertainException : Exception {
        public RecordUncertainException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>The user pressed Stop.</summary>
    public class MoveStoppedException : Exception {
        public MoveStoppedException(string message) : base(message) { }
    }

    internal static class ApiErrors {
        /// <summary>Route-independent decision: only the statuses that say so mean the service itself is
        /// unauthorised, absent or overloaded; any other status is a rejection of the request.</summary>
        public static Exception FromResponse(string message, HttpStatusCode status, string route, string serverAnswer) {
            // The cast keeps codes the enum does not name, so they still reach the rejection path
            // with their number.
            int code = (int)status;

            // 401, 403, 408, 429, 502, 503 and 504 say the service cannot be used right now,
            // whatever was sent; any other code, including 404 and 500, is blamed on this one
            // request.
            bool serviceAbsent = code == 401 || code == 403 || code == 408 || code == 429 || code == 502 || code == 503 || code == 504;

            if (serviceAbsent) {
                // Route and server answer are dropped here, since the failure is not tied to what
                // this request asked for.
                return new ApiFailedException(message);
            }
            return new ApiRejectedException(message, code, route, serverAnswer);
        }
    }
}
