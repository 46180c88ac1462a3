/*
 * Sends a fixed username and password as HTTP Basic credentials. ApplyAuthorizationsAsync joins
 * the two with a colon, encodes the result as UTF-8 and then Base64, and sets it as the client's
 * default Authorization header. Both properties are required and persisted with the configuration.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;

namespace Lordetro.Em2s.Application.DataConnectors.Json.Providers.Http.Authorization;

/// <summary>
/// Sends the username and password in a Basic Authorization header on every request.
/// </summary>
[DataContract(Namespace = Constants.Em2sApplicationNamespace)]
[LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.BasicAuthorizationMethod))]
public class BasicAuthorizationMethod : HttpAuthorizationMethodBase
{
    [DataMember(Name = "Username"), Required, ConfigurationPersistable]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.Username))]
    public string Username { get; set; }

    [DataMember(Name = "Password"), Required, ConfigurationPersistable]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.Password))]
    public string Password { get; set; }

    public override Task ApplyAuthorizationsAsync(HttpClient httpClient)
    {
        // "user" and "secret" give "Basic dXNlcjpzZWNyZXQ=".
        var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(Username + ":" + Password));
        // Setting the client's default header replaces any earlier Authorization value. Every
        // request the client sends afterwards carries the credentials. A null Username or Password
        // is concatenated as empty text, so a null Username with "secret" gives the text
        // ":secret".
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);

        // Nothing here is asynchronous, so an already completed task is returned.
        return Task.CompletedTask;
    }
}
