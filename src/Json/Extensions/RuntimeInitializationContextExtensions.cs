/*
 * Registers the JSON data connector and its configurable parts with the runtime at initialization.
 * RegisterJsonConnector adds the connector to the data-connector feature and a validator and form
 * metadata builder to the configurator. It then calls six private helpers, each opening its own
 * Configurator callback to register one group of object types: authorization methods, request
 * parameter resolvers, the HTTP provider, the JSONPath time-series decoder, time decoders and the
 * connector source.
 */
using FendaVia.Em2s.Runtime;
using Lordetro.Em2s.Application.Configurator;
using Lordetro.Em2s.Application.DataConnector;
using Lordetro.Em2s.Connectors.Json.Generic.Configuration;

namespace Lordetro.Em2s.Application.DataConnectors.Json.Extensions;

internal static class RuntimeInitializationContextExtensions
{
    internal static void RegisterJsonConnector(this RuntimeInitializationContext context)
    {
        context.Features.DataConnectors(options =>
        {
            options.RegisterDataConnector<JsonDataConnector>();
        });

        context.Features.Configurator(options =>
        {
            // The validator is closed over JsonDataConnectorSource, the same source type that
            // RegisterConnectorSources later registers as a configurator object.
            options.RegisterConfigurationVersionValidator<DataConnectorSourceWithoutConnectorValidator<Json.Sources.JsonDataConnectorSource>>();
            options.RegisterConfiguratorFormMetadataBuilder<GenericConnectorMetadataBuilder>();
        });
        
        // These helpers are extension methods, called here in plain static form with the same
        // context, so every group lands in the same feature set.
        RegisterAuthorizationMethods(context);
        RegisterParametersResolvers(context);
        RegisterProviders(context);
        RegisterDataDecoders(context);
        RegisterTimeDecoders(context);
        RegisterConnectorSources(context);
    }

    private static void RegisterTimeDecoders(this RuntimeInitializationContext context)
    {
        context.Features.Configurator(options =>
        {
            // Formatted and epoch decoders are both registered, making either time representation
            // available to the configurator.
            options.RegisterObject<Json.JsonDataDecoders.TimeDecoder.FormattedTimeDecoder>();
            options.RegisterObject<Json.JsonDataDecoders.TimeDecoder.EpochTimeDecoder>();
        });
    }

    private static void RegisterParametersResolvers(this RuntimeInitializationContext context)
    {
        context.Features.Configurator(options =>
        {
            // Both the base resolver and the Unix-time pattern variant are registered as separate
            // objects.
            options.RegisterObject<Json.Providers.Http.Requests.DefaultRequestParametersResolverBase>();
            options.RegisterObject<Json.Providers.Http.Requests.UnixTimeFormattedRequestPatternParameters>();
        });
    }

    private static void RegisterDataDecoders(this RuntimeInitializationContext context)
    {
        context.Features.Configurator(options =>
        {
            options.RegisterObject<Json.JsonDataDecoders.TimeSeriesDecoders.JsonPathTimeSeriesDataDecoder>();
        });
    }

    private static void RegisterConnectorSources(this RuntimeInitializationContext context)
    {
        context.Features.Configurator(options =>
        {
            options.RegisterObject<Json.Sources.JsonDataConnectorSource>();
        });
    }
        
    private static void RegisterProviders(this RuntimeInitializationContext context)
    {
        context.Features.Configurator(options =>
        {
            options.RegisterObject<Json.Providers.Http.HttpJsonProvider>();
        });
    }

    private static void RegisterAuthorizationMethods(this RuntimeInitializationContext context)
    {
        context.Features.Configurator(options =>
        {
            // Four authorization methods are registered: basic, OAuth2, password-based bearer and
            // PFX certificate.
            options.RegisterObject<Json.Providers.Http.Authorization.BasicAuthorizationMethod>();
            options.RegisterObject<Json.Providers.Http.Authorization.OAuth2AuthorizationMethod>();
            options.RegisterObject<Json.Providers.Http.Authorization.PasswordBasedBearerAuthorizationMethod>();
            options.RegisterObject<Json.Providers.Http.Authorization.PfxCertificationAuthorizationMethod>();
        });
    }
}
