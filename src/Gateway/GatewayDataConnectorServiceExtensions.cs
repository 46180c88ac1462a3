/*
 * Wires the gateway connector into the runtime. At initialization it registers the connector,
 * source and RabbitMQ provider types with the configurator, registers the connector kind and adds
 * the RabbitMQ gateway client services. Once a runtime version has started, each stored gateway
 * connector is initialized in turn. A separate hook applies the gateway message topology to a
 * MassTransit RabbitMQ bus configurator.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MassTransit;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime;
using Lordetro.Em2s.Application.Configurator;
using Lordetro.Em2s.Application.DataConnector;
using Lordetro.Em2s.Gateway.Client.RabbitMq;

namespace Lordetro.Em2s.Application.DataConnectors.Gateway;

public static class GatewayDataConnectorServiceExtensions
{
    public static RuntimeInitializationContext AddGatewayConnector(this RuntimeInitializationContext context)
    {
        context.Features.Configurator(o =>
        {
            o.RegisterObject<GatewayDataConnector>();
            o.RegisterObject<GatewayDataConnectorSource>();
            o.RegisterObject<RabbitMqGatewayDataProvider>();
        });

        context.Features.DataConnectors(o => o
            .RegisterDataConnector<GatewayDataConnector>());

        context.AddRabbitMqGatewayConnectorProvider();

        return context;
    }

    public static RuntimeVersionStartedContext InitializeGatewayConnectors(this RuntimeVersionStartedContext context)
    {
        var dataConnectors = context.EntityStore.GetAll<GatewayDataConnector>();
        var logger = context.ServiceProvider.GetRequiredService<ILogger<GatewayDataConnector>>();

        // One token source covers the whole loop, so all connectors together share a single
        // one-minute budget. It is disposed only after the loop below has returned.
        using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromMinutes(1));

        var initializationContext = new GatewayDataConnectorInitializationContext(context.ServiceProvider)
        {
            CancellationToken = cancellationTokenSource.Token,
            Logger = logger
        };

        AsyncHelper.RunSynchronously(async () =>
        {
            // Connectors are initialized one after another in the order the entity store returns
            // them. An exception from one stops the loop and leaves the remaining connectors
            // uninitialized.
            foreach (var dataConnector in dataConnectors)
            {
                await dataConnector.InitializeAsync(initializationContext);
            }
        });

        return context;
    }

    public static void SetupGatewayDataConnectorExchanges(this IRabbitMqBusFactoryConfigurator configurator)
    {
        configurator.ConfigureMessageTopology();
    }
    
    private static void AddRabbitMqGatewayConnectorProvider(this RuntimeInitializationContext context)
    {
        context.Features.Configurator(o =>
        {
            o.RegisterObject<RabbitMqGatewayDataProvider>();
        });

        context.Services.AddGatewayRabbitMqClient();
    }
}
