/*
 * Carries the HTTP status code of a failed service response alongside its message, readable
 * through StatusCode.
 */
using System;

namespace TalmeNex.Raya.Core.Api
{
    /// <summary>Błąd odpowiedzi serwisu ze statusem HTTP.</summary>
    public sealed class ApiException : Exception
    {
        public int StatusCode { get; }

        public ApiException(int statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }
    }
}
