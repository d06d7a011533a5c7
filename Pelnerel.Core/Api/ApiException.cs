using System;

namespace TalmeNex.Pelnerel.Core.Api
{
    /// <summary>The server refused an API request: its status code and error message.</summary>
    public sealed class ApiException : Exception
    {
        public int StatusCode { get; private set; }

        public ApiException(int statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }
    }
}
