// Stand-in for the maker's shared library (Elnerex): only the members O365Comm calls.
using System;
using System.Net;

namespace Elnerex.IO.Utilities
{
    /// <summary>
    /// An HTTP request that ended with an unsuccessful result, with its status code when one came back.
    /// </summary>
    public class HttpRequestResultException : Exception
    {
        public HttpRequestResultException(string message, HttpStatusCode? statusCode = null, Exception innerException = null)
            : base(message, innerException)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode? StatusCode { get; }
    }
}
