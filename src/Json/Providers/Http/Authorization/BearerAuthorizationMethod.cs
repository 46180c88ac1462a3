using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication.OAuth;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;

namespace Lordetro.Em2s.Application.DataConnectors.Json.Providers.Http.Authorization;

/// <summary>
/// Gets an access token from the token endpoint and sends it as a Bearer Authorization header on
/// every later request of the client.
/// </summary>
[DataContract(Namespace = Constants.Em2sApplicationNamespace)]
public abstract class BearerAuthorizationMethod : HttpAuthorizationMethodBase
{
    [DataMember(Name = "TokenEndpoint"), Required, ConfigurationPersistable]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.TokenEndpoint))]
    public string TokenEndpoint { get; set; }

    public override async Task ApplyAuthorizationsAsync(HttpClient httpClient)
    {
        var token = await GetAccessTokenAsync(httpClient);

        // Replaces any header the token request set, such as the client's Basic credentials.
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
    }

    protected abstract Task<OAuthTokenResponse> GetAccessTokenAsync(HttpClient httpClient);
}
