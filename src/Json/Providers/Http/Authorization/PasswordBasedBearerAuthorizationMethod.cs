/*
 * Obtains an access token with the OAuth 2.0 resource-owner password grant. It posts
 * grant_type=password, Username and Password as a form body to TokenEndpoint and sets no
 * Authorization header of its own. A non-success status raises HttpJsonException and the response
 * body is not used. Otherwise the body is parsed as JSON and wrapped as a successful
 * OAuthTokenResponse.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication.OAuth;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using Lordetro.Em2s.Application.DataConnectors.Json;
using Lordetro.Em2s.Application.DataConnectors.Json.Providers.Http.Exceptions;

namespace Lordetro.Em2s.Application.DataConnectors.Json.Providers.Http.Authorization;

[DataContract(Namespace = Constants.Em2sApplicationNamespace)]
[LocalizableDisplayName(typeof(JsonDataConnectorResources),
    nameof(JsonDataConnectorResources.PasswordBasedBearerAuthorizationMethod))]
public class PasswordBasedBearerAuthorizationMethod : BearerAuthorizationMethod
{
    [DataMember(Name = "Username"), ConfigurationPersistable]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.Username))]
    public string Username { get; set; }

    [DataMember(Name = "Password"), ConfigurationPersistable]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.Password))]
    public string Password { get; set; }

    protected override async Task<OAuthTokenResponse> GetAccessTokenAsync(HttpClient httpClient)
    {
        // FormUrlEncodedContent percent-encodes each value, so a password containing "&" or "="
        // cannot split into extra form fields.
        var keyValueContent = new FormUrlEncodedContent(new[]
        {
            new KeyValuePair<string, string>("grant_type", "password"),
            new KeyValuePair<string, string>("username", Username),
            new KeyValuePair<string, string>("password", Password)
        });

        var response = await httpClient.PostAsync(TokenEndpoint, keyValueContent);
        var responseContent = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpJsonException("Failed to retrieve access token.");
        }

        // A success response whose body is not JSON makes JsonDocument.Parse throw a
        // JsonException.
        return OAuthTokenResponse.Success(JsonDocument.Parse(responseContent));
    }
}
