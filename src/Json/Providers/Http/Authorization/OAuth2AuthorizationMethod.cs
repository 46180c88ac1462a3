/*
 * Obtains an access token with the OAuth 2.0 client-credentials grant and returns it as an
 * OAuthTokenResponse. The client id and secret go in a Basic Authorization header, and a form body
 * carrying grant_type=client_credentials is posted to TokenEndpoint. A non-success status raises
 * HttpJsonException. Otherwise the body is parsed as JSON and wrapped as a successful token
 * response.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication.OAuth;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using Lordetro.Em2s.Application.DataConnectors.Json;
using Lordetro.Em2s.Application.DataConnectors.Json.Providers.Http.Exceptions;

namespace Lordetro.Em2s.Application.DataConnectors.Json.Providers.Http.Authorization;

[DataContract(Namespace = Constants.Em2sApplicationNamespace)]
[LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.OAuthAuthorizationMethod))]
public class OAuth2AuthorizationMethod : BearerAuthorizationMethod
{
    [DataMember(Name = "ClientId"), ConfigurationPersistable]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.ClientId))]
    public string ClientId { get; set; }

    [DataMember(Name = "ClientSecret"), ConfigurationPersistable]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.ClientSecret))]
    public string ClientSecret { get; set; }

    protected override async Task<OAuthTokenResponse> GetAccessTokenAsync(HttpClient httpClient)
    {
        // The id and secret are joined with a colon, UTF-8 encoded, then Base64 encoded. For
        // example, "id" and "pw" give "id:pw", which encodes to "aWQ6cHc=". A null part becomes an
        // empty string in the join.
        var clientIdSecret = Convert.ToBase64String(Encoding.UTF8.GetBytes(ClientId + ":" + ClientSecret));

        // This is set on the client's default headers, so it stays on every later request through
        // the same HttpClient until it is replaced.
        httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", clientIdSecret);

        var keyValueContent = new FormUrlEncodedContent(new[]
        {
            new KeyValuePair<string, string>("grant_type", "client_credentials")
        });

        var response = await httpClient.PostAsync(TokenEndpoint, keyValueContent);
        var responseContent = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpJsonException("Failed to retrieve access token.");
        }

        // JsonDocument.Parse throws a JsonException if a success response has a body that is not
        // JSON.
        return OAuthTokenResponse.Success(JsonDocument.Parse(responseContent));
    }
}
