/*
 * Exception carrying a numeric status code, a short error code and the raw response body alongside
 * the message; SessionService filters on status 401.
 */
using System;

namespace Cyvitro.Client.Services;

public sealed class ApiException : Exception
{
    public ApiException(int statusCode, string code, string message, string body)
        : base(message)
    {
        StatusCode = statusCode;
        Code = code;
        Body = body;
    }

    public int StatusCode { get; }

    public string Code { get; }

    public string Body { get; }
}
