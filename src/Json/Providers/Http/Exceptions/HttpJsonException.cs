using System;

namespace Lordetro.Em2s.Application.DataConnectors.Json.Providers.Http.Exceptions;

/// <summary>
/// Raised when an HTTP exchange of the JSON connector does not succeed.
/// </summary>
public class HttpJsonException : Exception
{
    public HttpJsonException(string message) : base(message)
    {
    }
}
