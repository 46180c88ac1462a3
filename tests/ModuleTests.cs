using System.Diagnostics.Metrics;
using FendaVia.Em2s.Connectors.MessageBus;
using FendaVia.Em2s.Connectors.MessageBus.RabbitMq;
using FendaVia.Em2s.Connectors.Opc.UA;
using FendaVia.Em2s.TimeSeries;
using Lordetro.Em2s.Application.BuildingBlocks.Core;
using Lordetro.Em2s.Application.DataConnector.DataConnectors.Models;
using Lordetro.Em2s.Application.DataConnectors.Gateway;
using Lordetro.Em2s.Application.DataConnectors.Json;
using Lordetro.Em2s.Application.DataConnectors.Json.JsonDataDecoders.TimeSeriesDecoders;
using Lordetro.Em2s.Application.Observability;
using Lordetro.Em2s.Configuration.ComponentModel;
using Lordetro.Em2s.Configuration.Services;
using Lordetro.Em2s.Configuration.Services.ConfigurationTree;
using Lordetro.Em2s.Gateway.Client.RabbitMq;
using Lordetro.Em2s.Gateway.DataRead;
using MassTransit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using OpenTelemetry;
using OpenTelemetry.Metrics;

namespace Lordetro.Em2s.Application.DataConnectors.Tests;

public class ModuleTests
{
    [Fact]
    public void Initialize_registers_connectors_configurator_parts_settings_and_metrics()
    {
        // Each setting is "key=value" and is split at the first '=' only. The duration "02:00:00"
        // parses as a TimeSpan of two hours and overrides the module's one-day default.
        using var host = new ModuleHost(true,
            "DataConnectorsSettings:OpcUaCertificates:ApplicationName=Plant",
            "DataConnectorsSettings:OpcUaCertificates:AutoAcceptUntrustedCertificates=true",
            "DataConnectorsSettings:OpcUaCertificates:TrustedPeerCertificatesPath=/pki/peers",
            "DataConnectorsSettings:DefaultFirstAcquisitionStrategy:Duration=02:00:00");

        // The order is asserted as well as the names, so a change in the order of connector
        // registration fails this test.
        Assert.Equal(
            ["JsonDataConnector", "GatewayDataConnector", "Em2sWebApiDataConnector", "TextFileDataConnector", "TextFileDataConnectorWithMnemonic", "OpcHdaConnector", "OpcUaConnector", "DatabaseDataConnector"],
            host.ConnectorTypes.Select(t => t.Name));
        Assert.Equal(["DataConnectorTreeServiceBuilder"], host.Configurator.TreeBuilders.Select(t => t.Name));
        Assert.Equal(["DataConnectorFormMetadataBuilder", "GenericConnectorMetadataBuilder"], host.Configurator.FormMetadataBuilders.Select(t => t.Name));
        Assert.Equal(["DataConnectorsMassEditFormMetadataBuilder"], host.Configurator.MassEditTableMetadataBuilders.Select(t => t.Name));
        Assert.Equal(6, host.Configurator.VersionValidators.Count);
        Assert.Contains(typeof(Json.Providers.Http.HttpJsonProvider), host.Configurator.Objects);
        Assert.Contains(typeof(RabbitMqGatewayDataProvider), host.Configurator.Objects);
        Assert.NotNull(host.Provider.GetService<RabbitMqDataReadClient>());
        // The message bus feature is off here, so the message bus connector manager must not be
        // registered.
        Assert.Null(host.Provider.GetService<IRabbitMqMessageBusConnectorManager>());
        Assert.Contains(typeof(OpcUaConnector).Assembly, host.Initialization.Features.Options<TraceSourceAssemblies>());

        var certificates = host.Provider.GetRequiredService<OpcUaConnectorOptions>().OpcUaCertificates;
        Assert.Equal(("Plant", true, "/pki/peers"), (certificates.ApplicationName, certificates.AutoAcceptUntrustedCertificates, certificates.TrustedPeerCertificatesPath));
        Assert.Equal(TimeSpan.FromHours(2), host.Provider.GetRequiredService<IOptions<FirstAcquisitionDataConnectorOptions>>().Value.Duration);

        // The meter the connectors create instruments on is the one the metrics configuration exports.
        ObservabilityOptions observability = null;
        host.Initialization.Features.Observability(o => observability = o);
        // The exporter drops every batch. The reader only gives the meter provider a place to send
        // measurements.
        var metrics = Sdk.CreateMeterProviderBuilder().AddReader(new PeriodicExportingMetricReader(new DiscardingExporter()));
        observability.MetricsConfigurations.ForEach(configure => configure(metrics));
        // The provider is built before the meter exists. Its listener must still pick up the
        // counter created afterwards.
        using var meterProvider = metrics.Build();
        using var meter = new Meter("Em2s.DataConnectors");
        // Enabled is true only if some listener subscribed to the "Em2s.DataConnectors" meter.
        // That happens only if one of the module's metrics configurations added that meter name.
        Assert.True(meter.CreateCounter<long>("acquisitions").Enabled);
    }

    private sealed class DiscardingExporter : BaseExporter<Metric>
    {
        public override ExportResult Export(in OpenTelemetry.Batch<Metric> batch) => ExportResult.Success;
    }

    [Fact]
    public void Module_settings_file_gives_the_defaults_that_host_configuration_overrides()
    {
        using var host = new ModuleHost();

        // No host settings are given, so these values come from the module's settings file alone:
        // one day, and no OPC UA application name.
        Assert.Equal(TimeSpan.FromDays(1), host.Provider.GetRequiredService<IOptions<FirstAcquisitionDataConnectorOptions>>().Value.Duration);
        Assert.Null(host.Provider.GetRequiredService<OpcUaConnectorOptions>().OpcUaCertificates.ApplicationName);
    }

    [Fact]
    public void Setup_names_the_gateway_exchanges_on_a_created_bus()
    {
        using var host = new ModuleHost();

        // The bus is only created and never started, so its topology can be read without a broker.
        var bus = Bus.Factory.CreateUsingRabbitMq(host.Module.Setup);

        Assert.Equal(GatewayRabbitMqClientExtensions.DataReadExchange, bus.Topology.Message<HistoryDataReadRequestDto>().EntityName);
        Assert.Equal(GatewayRabbitMqClientExtensions.SubscriptionExchange, bus.Topology.Message<SubscriberDetailsDto>().EntityName);
    }

    /// <summary>
    /// Every connector gets a gateway name of its own name plus "-gw", and a routing key equal to
    /// its name. There is one numeric series per measure.
    /// </summary>
    internal static (GatewayDataConnector Connector, GatewayDataConnectorSource[] Sources) Gateway(ModuleHost host, string name,
        bool useSubscription, params string[] measures)
    {
        var connector = new GatewayDataConnector
        {
            Name = name, GatewayConnectorName = name + "-gw", UseSubscription = useSubscription,
            Provider = new RabbitMqGatewayDataProvider { RoutingKey = name },
        };
        var sources = measures.Select(m => new GatewayDataConnectorSource
        {
            DataConnector = connector, MeasureIdentifier = m, TimeSeries = new NumericTimeSeries { Name = m },
        }).ToArray();
        // The entities go into the store before Save runs, so the saving logic sees the connector
        // together with its sources.
        host.Entities.AddRange([connector, .. sources]);
        host.Save(connector);
        return (connector, sources);
    }

    [Fact]
    public void Version_start_subscribes_each_subscribed_gateway_connector_and_hands_over_message_bus_connectors()
    {
        // The message bus feature is needed here so the message bus connector manager is
        // registered and receives busConnector.
        using var host = new ModuleHost(true, "Em2s:Features:MessageBus=true");
        var (subscribed, _) = Gateway(host, "A", true, "m1", "m2");
        // Connector B does not use subscription, so A must be the only key in the subscriptions.
        Gateway(host, "B", false, "m3");
        var busConnector = new MessageBusDataConnector();
        host.Entities.Add(busConnector);

        host.StartVersion();

        var details = Assert.Single(Assert.Single(host.Gateway.Subscriptions).Value);
        Assert.Equal("A", host.Gateway.Subscriptions.Keys.Single());
        Assert.Equal(new SubscriberDto(subscribed.SubscriberIdentifier, "A"), details.Subscriber);
        var subscription = Assert.Single(details.Subscriptions);
        Assert.Equal("A-gw", subscription.Connector);
        Assert.Equal(["m1", "m2"], subscription.Measures.Select(m => m.Measure.Id));
        var manager = (RabbitMqMessageBusConnectorManager)host.Provider.GetRequiredService<IRabbitMqMessageBusConnectorManager>();
        Assert.Same(busConnector, Assert.Single(manager.Connectors));
    }

    [Fact]
    public void Version_start_logs_a_failed_subscription_without_throwing()
    {
        // With RabbitMQ disabled the subscription fails. StartVersion has to swallow that failure,
        // and nothing gets recorded.
        using var host = new ModuleHost(rabbitMqEnabled: false);
        Gateway(host, "A", true, "m1");

        host.StartVersion();

        Assert.Empty(host.Gateway.Subscriptions);
    }

    [Fact]
    public void Save_fills_an_empty_subscriber_identifier_once()
    {
        using var host = new ModuleHost();
        var (connector, _) = Gateway(host, "Pump-1 A", true);

        // "Test App" and "Pump-1 A" become "Test_App_Pump_1_A_", which is 18 characters. Cut to 26
        // characters, that keeps 8 of the 32 hex digits of the id.
        Assert.Equal($"Test_App_Pump_1_A_{connector.Id:N}"[..26], connector.SubscriberIdentifier);
        connector.Name = "Renamed";
        // The identifier is already set, so saving after the rename keeps the old name in it.
        host.Save(connector);
        Assert.StartsWith("Test_App_Pump_1_A_", connector.SubscriberIdentifier);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Forms_declare_the_connectors_and_the_message_bus_forms_only_with_the_feature(bool messageBus)
    {
        // This uses the FeatureManagement key, not the Em2s:Features key used for registration.
        // The form builder follows feature management.
        using var host = new ModuleHost(true, $"FeatureManagement:MessageBus={messageBus}");
        var forms = new FormMetadataService();

        host.RunBuilders<IFormMetadataBuilder>(o => o.FormMetadataBuilders, b => b.Configure(forms));

        // Field order matters here, because the form shows the fields in the order they are
        // declared.
        Assert.Equal(
            ["Provider", "DataDecoder", "Scheduler", "PredictiveAcquisitionWindow", "ReacquisitionWindow", "SystemTimeZone", "TimeOffset", "WarningPeriodMissingData", "ErrorPeriodMissingData"],
            forms.Forms[typeof(JsonDataConnector)].Fields.Select(f => f.Member));
        Assert.Equal(
            ["FilterJsonPath", "TimestampJsonPath", "TimeDecoder", "ValueJsonPaths"],
            forms.Forms[typeof(JsonPathTimeSeriesDataDecoder)].Fields.Select(f => f.Member));
        Assert.Contains(new FormField("SubscriberIdentifier", FieldDisplay.ReadOnly, FormMetadataResources.ConnectionInformations),
            forms.Forms[typeof(GatewayDataConnector)].Fields);
        Assert.Equal(messageBus, forms.Forms.ContainsKey(typeof(MessageBusDataConnector)));
        Assert.Equal(messageBus, forms.Forms.ContainsKey(typeof(Em2sRabbitMqTimeSeriesDataHandler)));
        Assert.Equal(messageBus, forms.Forms.ContainsKey(typeof(MessageBusDataConnectorSource)));
    }

    [Fact]
    public void Tree_adds_the_connector_types_sorted_by_display_name_under_the_connectors_node()
    {
        using var host = new ModuleHost();
        var tree = new ConfigurationTreeService();

        host.RunBuilders<IConfigurationTreeServiceBuilder>(o => o.TreeBuilders, b => b.Configure(tree));

        var node = Assert.Single(tree.Nodes[CoreEntitiesConfigurationTreeNodes.ConnectorsId]);
        Assert.Equal(("Data Connectors", "Connectors"), (node.Name, node.DisplayName.Value));
        var names = node.Children.Select(c => c.DisplayName.Value).ToList();
        Assert.Equal(host.ConnectorTypes.Count, names.Count);
        // Sorting uses the current culture, so the expected order depends on the culture of the
        // test run.
        Assert.Equal(names.Order(StringComparer.CurrentCulture), names);
        Assert.Contains("Json connector", names);
        Assert.Contains("Gateway", names);
    }

    [Fact]
    public void Mass_edit_declares_the_gateway_source_columns_and_filters()
    {
        using var host = new ModuleHost();
        var massEdit = new MassEditionBuilderContext();

        host.RunBuilders<IMassEditTableMetadataBuilder>(o => o.MassEditTableMetadataBuilders, b => b.Configure(massEdit));

        Assert.Equal(
            [
                new MassEditColumn("MeasureIdentifier", true, false), new MassEditColumn("DataOffset", false, true),
                new MassEditColumn("DataScale", false, true), new MassEditColumn("DataUnit", false, true),
                new MassEditColumn("TimeOffset", false, true), new MassEditColumn("DataConnector", true, true),
            ],
            massEdit.Columns[typeof(GatewayDataConnectorSource)]);
        // Distinct makes the count nine different filter types, even if a builder adds one type
        // twice.
        Assert.Equal(9, massEdit.SourceFilters.Distinct().Count());
        Assert.Contains(typeof(GatewayDataConnectorSource), massEdit.SourceFilters);
    }
}
