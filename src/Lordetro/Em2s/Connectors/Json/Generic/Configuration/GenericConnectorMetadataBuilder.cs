/*
 * Declares, through the form metadata service, how the configurator forms present the JSON
 * connector's provider, authorization, header and decoder types. Each ForType call picks a type,
 * and the chained Show and ShowRequired calls name which of its properties appear and which are
 * mandatory. Collections of query parameters and value paths are edited as tables.
 */
using Lordetro.Em2s.Application.DataConnectors.Json.JsonDataDecoders.TimeDecoder;
using Lordetro.Em2s.Application.DataConnectors.Json.Sources;
using System.Diagnostics.CodeAnalysis;
using Lordetro.Em2s.Configuration.Services;
using Lordetro.Em2s.Application.DataConnectors.Json.Providers.Http;
using Lordetro.Em2s.Application.DataConnectors.Json.Providers.Http.Authorization;
using Lordetro.Em2s.Application.DataConnectors.Json.Providers.Http.Requests;
using Lordetro.Em2s.Application.DataConnectors.Json.JsonDataDecoders.TimeSeriesDecoders;
using Lordetro.Em2s.Application.DataConnectors.Json;

namespace Lordetro.Em2s.Connectors.Json.Generic.Configuration;

[ExcludeFromCodeCoverage]
internal class GenericConnectorMetadataBuilder : IFormMetadataBuilder
{
    public void Configure(IFormMetadataService service)
    {
        // Arrays of these types are rendered as tables rather than as lists of separate forms.
        service
            .ForType<JsonConnectorQueryParameter>()
            .UseTableModeInArray();

        service
            .ForType<JsonValuePath>()
            .UseTableModeInArray();

        // Only RequestUrl and CustomHeaders are required. The resolver, method, body and
        // authorization method are shown as optional.
        service
            .ForType<HttpJsonProvider>()
            .ShowRequired(p => p.RequestUrl)
            .Show(p => p.RequestParametersResolver)
            .Show(p => p.RequestMethod)
            .Show(p => p.RequestBody)
            .Show(p => p.AuthorizationMethod)
            .ShowRequired(p => p.CustomHeaders);

        service
            .ForType<UnixTimeFormattedRequestPatternParameters>();

        // Token-based methods require only the token endpoint, while the credentials are shown as
        // optional.
        service
            .ForType<PasswordBasedBearerAuthorizationMethod>()
            .ShowRequired(p => p.TokenEndpoint)
            .Show(p => p.Username)
            .Show(p => p.Password);

        service
            .ForType<OAuth2AuthorizationMethod>()
            .ShowRequired(p => p.TokenEndpoint)
            .Show(p => p.ClientId)
            .Show(p => p.ClientSecret);

        // The certificate method and basic authorization require both of their fields.
        service
            .ForType<PfxCertificationAuthorizationMethod>()
            .ShowRequired(p => p.PFXFile)
            .ShowRequired(p => p.PFXPassword);

        service
            .ForType<BasicAuthorizationMethod>()
            .ShowRequired(p => p.Username)
            .ShowRequired(p => p.Password);

        service
            .ForType<HttpRequestHeader>()
            .Show(p => p.Key)
            .Show(p => p.Value);

        service.ForType<JsonPathTimeSeriesDataDecoder>()
            .Show(p => p.FilterJsonPath)
            .Show(p => p.TimestampJsonPath)
            .Show(p => p.TimeDecoder);

        // A second ForType call on the same decoder type adds ValueJsonPaths to its form.
        service.ForType<JsonPathTimeSeriesDataDecoder>()
            .Show(p => p.ValueJsonPaths);

        // Shows whether epoch values are in milliseconds, and the time origin they count from.
        service.ForType<EpochTimeDecoder>()
            .Show(p => p.IsMilliseconds)
            .Show(p => p.TimeOrigin);
    }
}
