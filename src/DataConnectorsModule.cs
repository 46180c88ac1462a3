/*
 * Registers the data connector types, their configurator UI builders, validators, metrics and
 * first-acquisition options with the runtime, then wires them up once a configuration version
 * starts. OnInitialize builds a layered module configuration and reads the message-bus feature
 * flag into a field. OnVersionStarted reads that same field, so it relies on OnInitialize having
 * run first. When the flag is on, the RabbitMQ handler is added at initialization and the bus is
 * configured from the entity store's message-bus connectors at version start. Gateway connectors
 * are initialized on every version start, whatever the flag.
 */
using Lordetro.Em2s.Application.BuildingBlocks;
using Lordetro.Em2s.Application.BuildingBlocks.Modularity;
using FendaVia.Em2s.Connectors.Database;
using FendaVia.Em2s.Connectors.Em2sWebApi;
using FendaVia.Em2s.Connectors.MessageBus.RabbitMq;
using FendaVia.Em2s.Connectors.Opc;
using FendaVia.Em2s.Connectors.Opc.HDA;
using FendaVia.Em2s.Connectors.Opc.UA;
using FendaVia.Em2s.Connectors.TextFile;
using FendaVia.Em2s.Runtime;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using FendaVia.Em2s;
using Lordetro.Em2s.Application.Configurator;
using Lordetro.Em2s.Application.DataConnectors.Configuration;
using Lordetro.Em2s.Application.DataConnector;
using Lordetro.Em2s.Application.DataConnector.DataConnectors.QueryBuilder;
using Lordetro.Em2s.Application.Entities;
using Lordetro.Em2s.Application.DataConnectors.Gateway;
using Lordetro.Em2s.Application.Observability;
using FendaVia.Em2s.Connectors.MessageBus.TimeSeriesData;
using Lordetro.Em2s.Application.DataConnector.DataConnectors.Models;
using FendaVia.Em2s.Connectors.MessageBus;
using Lordetro.Em2s.Application.DataConnectors.Json.Extensions;
using Microsoft.Extensions.Logging;
using MassTransit;
using OpenTelemetry.Metrics;

namespace Lordetro.Em2s.Application.DataConnectors;

[ApplicationModule("DataConnectors")]
[ExcludeFromCodeCoverage]
public class DataConnectorsModule : ModuleBase, IRabbitMqBusSetupModule
{
    /// <summary>
    /// Colons split the key into nested configuration sections, here the OpcUaCertificates child of
    /// DataConnectorsSettings.
    /// </summary>
    private const string OpcUaCertificateSettingsKey = "DataConnectorsSettings:OpcUaCertificates";
    private const string DefaultFirstAcquisitionStrategyKey = "DataConnectorsSettings:DefaultFirstAcquisitionStrategy";

    /// <summary>
    /// Set once in OnInitialize and read in OnVersionStarted, so that the handler registration and
    /// the bus setup use the same flag.
    /// </summary>
    private bool shouldConsumeTimeSeriesDataFromRabbitMq;
    
    public void Setup(IRabbitMqBusFactoryConfigurator configurator)
    {
        // Declares the gateway connector exchanges on the RabbitMQ bus factory this module is
        // given.
        configurator.SetupGatewayDataConnectorExchanges();
    }

    protected override void OnInitialize(RuntimeInitializationContext context)
    {
        base.OnInitialize(context);
        
        TraceSourceRegistry.RegisterAllTraceSourcesFromAssemblyContainingType<DatabaseDataConnector>(context);
        TraceSourceRegistry.RegisterAllTraceSourcesFromAssemblyContainingType<OpcHdaConnector>(context);
        TraceSourceRegistry.RegisterAllTraceSourcesFromAssemblyContainingType<TextFileDataConnector>(context);
        TraceSourceRegistry.RegisterAllTraceSourcesFromAssemblyContainingType<Em2sWebApiDataConnector>(context);

        // Sources added later override earlier ones, so the order is: base file, then environment
        // file, then the runtime's own configuration on top. With
        // ASPNETCORE_ENVIRONMENT=Development the second file is
        // DataConnectorsModuleSettings.Development.json. When the variable is unset it is
        // DataConnectorsModuleSettings.Production.json. Both files are optional, and only the base
        // file reloads on change.
        IConfigurationRoot config = new ConfigurationBuilder()
            .SetBasePath(this.ModuleDirectory)
            .AddJsonFile("DataConnectorsModuleSettings.json", optional: true, reloadOnChange: true)
            .AddJsonFile($"DataConnectorsModuleSettings.{Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Production"}.json", optional: true)
            .AddConfiguration(context.Configuration)
            .Build();

        context.Features.Configurator(configure =>
        {
            configure.RegisterConfiguratorTreeBuilder<DataConnectorTreeServiceBuilder>();
            configure.RegisterConfiguratorFormMetadataBuilder<DataConnectorFormMetadataBuilder>();
            configure.RegisterConfiguratorMassEditTableMetadataBuilder<DataConnectorsMassEditFormMetadataBuilder>();
            configure.RegisterConfigurationVersionValidator<DataConnectorSourceWithoutConnectorValidator<DatabaseDataConnectorSource>>();
            configure.RegisterConfigurationVersionValidator<DataConnectorSourceWithoutConnectorValidator<TextFileDataConnectorSource>>();
            configure.RegisterConfigurationVersionValidator<DataConnectorSourceWithoutConnectorValidator<TextFileDataConnectorSourceWithMnemonic>>();
            configure.RegisterConfigurationVersionValidator<DataConnectorSourceWithoutConnectorValidator<OpcHdaConnectorSource>>();
            configure.RegisterConfigurationVersionValidator<DataConnectorSourceWithoutConnectorValidator<OpcUaConnectorSourceBase>>();
            configure.RegisterObject<TextFileDataConnector>();
            configure.RegisterObject<TextFileDataConnectorSource>();
            configure.RegisterObject<TextFileDataConnectorSourceWithMnemonic>();
        });

        context.RegisterEm2sWebApiConnector();

        context.RegisterOpcHdaConnector();
        
        // When the key is missing this defaults to false, so no handler is added and
        // OnVersionStarted skips bus setup.
        shouldConsumeTimeSeriesDataFromRabbitMq = config.GetValue("Em2s:Features:MessageBus", false);
        if (shouldConsumeTimeSeriesDataFromRabbitMq)
        {
            context.AddRabbitMqMessageBusDataConnectorHandler();
        }

        context.RegisterOpcUaConnector(opt =>
        {
            // If the section is absent, Get returns null and a default settings instance is used
            // instead.
            var settings = config.GetSection(OpcUaCertificateSettingsKey).Get<OpcUaCertificatesSettings>()
                           ?? new OpcUaCertificatesSettings();

            // The six certificate properties are copied one by one into a new instance on the
            // connector options.
            opt.OpcUaCertificates = new OpcUaCertificatesSettings()
            {
                ApplicationName = settings.ApplicationName,
                AutoAcceptUntrustedCertificates = settings.AutoAcceptUntrustedCertificates,
                ApplicationCertificatePath = settings.ApplicationCertificatePath,
                RejectedCertificateStorePath = settings.RejectedCertificateStorePath,
                TrustedIssuerCertificatesPath = settings.TrustedIssuerCertificatesPath,
                TrustedPeerCertificatesPath = settings.TrustedPeerCertificatesPath,
            };
        });

        context.RegisterDatabaseConnector();

        context.RegisterJsonConnector();

        context.AddGatewayConnector();

        context.Features.DataConnectors(configure =>
        {
            configure.RegisterDataConnector<Em2sWebApiDataConnector>();
            configure.RegisterDataConnector<TextFileDataConnector>();
            configure.RegisterDataConnector<TextFileDataConnectorWithMnemonic>();
            configure.RegisterDataConnector<OpcHdaConnector>();
            configure.RegisterDataConnector<OpcUaConnector>();
            configure.RegisterDataConnector<DatabaseDataConnector>();
        });

        // Binds the first-acquisition options from the merged configuration. When the section is
        // missing, the options keep their default values.
        context.Services.Configure<FirstAcquisitionDataConnectorOptions>(config.GetSection(DefaultFirstAcquisitionStrategyKey));

        context.Features.Observability(options =>
        {
            options.ConfigureMetrics(provider =>
            {
                // Adds connector instrumentation and the "Em2s.DataConnectors" meter to the
                // metrics provider, so that its measurements are collected.
                provider.AddInstrumentation<DataConnectorInstrumentation>();
                provider.AddMeter("Em2s.DataConnectors");
            });
        });
    }


    protected override void OnVersionStarted(RuntimeVersionStartedContext context)
    {
        base.OnVersionStarted(context);
        if (shouldConsumeTimeSeriesDataFromRabbitMq)
        {
            IRabbitMqMessageBusConnectorManager manager = context.ServiceProvider.GetRequiredService<IRabbitMqMessageBusConnectorManager>();
            // OfType keeps only entities that are MessageBusDataConnector or derive from it, and
            // skips all the others.
            IEnumerable<MessageBusDataConnector> messageBusConnectors = context.EntityStore.Entities.OfType<MessageBusDataConnector>();
            manager.ConfigureBus(messageBusConnectors);
        }

        // Runs whether or not the message-bus flag is set.
        context.InitializeGatewayConnectors();
    }
}
