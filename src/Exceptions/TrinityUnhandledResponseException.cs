/*
 * Exception carrying an HTTP status code, its name and the raw response body, each set once in the
 * constructor and exposed read-only for callers to inspect.
 */
using System;

namespace VALNEVIK.Trinity.SDK.Exceptions
{
    public class TrinityUnhandledResponseException : Exception
    {
        public int StatusCode { get; private set; }

        public string StatusCodeName { get; private set; }

        public string Body { get; private set; }

        public TrinityUnhandledResponseException(int statusCode, string statusCodeName, string body)
        {
            StatusCode = statusCode;
            StatusCodeName = statusCodeName;
            Body = body;
        }
    }
}
