// The start: does the host runtime's part for the module, and no more. It builds the host's
// configuration and services, initializes DataConnectorsModule, sets up a RabbitMQ bus (created,
// not started), loads the gateway data file into the stand-in gateway, starts a version holding a
// JSON connector and a gateway connector, acquires both, and shows what the configurator builders
// declare.
using System.Text.Json;
using FendaVia.Em2s;
using FendaVia.Em2s.Connectors.MessageBus;
using FendaVia.Em2s.Connectors.MessageBus.RabbitMq;
using FendaVia.Em2s.Connectors.Opc.UA;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Metadata;
using FendaVia.Em2s.Runtime;
using FendaVia.Em2s.TimeSeries;
using Lordetro.Em2s.Application.BuildingBlocks.Core;
using Lordetro.Em2s.Application.Configurator;
using Lordetro.Em2s.Application.DataConnector;
using Lordetro.Em2s.Application.DataConnector.DataConnectors.Models;
using Lordetro.Em2s.Application.DataConnectors;
using Lordetro.Em2s.Application.DataConnectors.Gateway;
using Lordetro.Em2s.Application.DataConnectors.Json;
using Lordetro.Em2s.Application.DataConnectors.Json.JsonDataDecoders.TimeDecoder;
using Lordetro.Em2s.Application.DataConnectors.Json.JsonDataDecoders.TimeSeriesDecoders;
using Lordetro.Em2s.Application.DataConnectors.Json.Providers.Http;
using Lordetro.Em2s.Application.DataConnectors.Json.Sources;
using Lordetro.Em2s.Configuration.ComponentModel;
using Lordetro.Em2s.Configuration.Services;
using Lordetro.Em2s.Configuration.Services.ConfigurationTree;
using Lordetro.Em2s.Gateway.Client.RabbitMq;
using Lordetro.Em2s.Gateway.DataRead;
using MassTransit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.FeatureManagement;

// args[0] is the JSON request URL and args[1] the gateway data file. Every argument after those
// two is read as command-line configuration, such as key=value. With fewer than two arguments the
// program prints the usage and exits with code 1.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <json-url> <gateway-data.json> [key=value ...]");
    return 1;
}

// 1. Host configuration and services, then the module's initialization.
var configuration = new ConfigurationBuilder().AddCommandLine(args[2..]).Build();
// The store is built over this list while the list is still empty. The version's entities are
// added to it only after the provider exists.
var entities = new List<Entity>();
// The minimum level is Warning, so among the printed lines only the module's warnings and errors
// appear as log output.
var services = new ServiceCollection()
    .AddLogging(logging => logging.AddSimpleConsole(o => o.SingleLine = true).SetMinimumLevel(LogLevel.Warning))
    .AddSingleton<IConfiguration>(configuration)
    .AddSingleton(new RabbitMqOptions { Enabled = true })
    .AddSingleton<IRuntimeApplicationInformation>(new RuntimeApplicationInformation("Example Plant"))
    .AddSingleton<IEntityStore>(new EntityStore(entities));
services.AddFeatureManagement();

// Initialize gets a context over the same service collection, so whatever the module registers
// lands in services. BuildServiceProvider must come afterwards, because a provider only knows what
// the collection held when it was built.
var module = new DataConnectorsModule();
var initialization = new RuntimeInitializationContext(configuration, services);
module.Initialize(initialization);

// Both variables keep their defaults (an empty list and null) unless the module declared the
// matching feature during Initialize.
List<Type> connectorTypes = [];
ConfiguratorOptions configurator = null;
initialization.Features.DataConnectors(o => connectorTypes = o.DataConnectorTypes);
initialization.Features.Configurator(o => configurator = o);
// The metadata lists the base DataConnector and then each type the module declared. It can be
// registered only here, after Initialize has filled connectorTypes.
services.AddSingleton<IModelMetadata>(new ModelMetadata([typeof(DataConnector), .. connectorTypes]));
// Disposing the provider at the end of the program also disposes the singletons it created.
using var provider = services.BuildServiceProvider();

Console.WriteLine("== Module initialized");
Console.WriteLine("Data connector types: " + string.Join(", ", connectorTypes.Select(t => t.Name)));
// GetRequiredService throws if no OpcUaConnectorOptions was registered. The printed values show
// what the module's configuration callback set.
var certificates = provider.GetRequiredService<OpcUaConnectorOptions>().OpcUaCertificates;
Console.WriteLine($"OPC UA certificates: ApplicationName={certificates.ApplicationName}, AutoAcceptUntrustedCertificates={certificates.AutoAcceptUntrustedCertificates}, " +
    $"ApplicationCertificatePath={certificates.ApplicationCertificatePath}, RejectedCertificateStorePath={certificates.RejectedCertificateStorePath}, " +
    $"TrustedIssuerCertificatesPath={certificates.TrustedIssuerCertificatesPath}, TrustedPeerCertificatesPath={certificates.TrustedPeerCertificatesPath}");
// The duration read here also sets the width of the acquisition window in step 5.
var firstAcquisition = provider.GetRequiredService<IOptions<FirstAcquisitionDataConnectorOptions>>().Value;
Console.WriteLine($"First acquisition duration: {firstAcquisition.Duration}");

// 2. The bus, configured by the module and not started.
var bus = Bus.Factory.CreateUsingRabbitMq(module.Setup);
Console.WriteLine("\n== Bus created (not started)");
// EntityName is the exchange name the bus topology gives each message type after the module's
// setup.
Console.WriteLine($"Data read exchange: {bus.Topology.Message<HistoryDataReadRequestDto>().EntityName}");
Console.WriteLine($"Subscription exchange: {bus.Topology.Message<SubscriberDetailsDto>().EntityName}");

// 3. The gateway's samples: {"measureId": [{"time": "...", "value": 1.5 or "text"}, ...]}.
var gateway = provider.GetRequiredService<InMemoryGateway>();
// The whole file is parsed at once, and its root must be an object. If a sample lacks "time" or
// "value", GetProperty throws. If a time is not an ISO 8601 text, GetDateTime throws.
using (var data = JsonDocument.Parse(File.ReadAllText(args[1])))
{
    foreach (var measure in data.RootElement.EnumerateObject())
    {
        // The assignment replaces any list already held under the same measure name. If the file
        // repeats a name, the last occurrence wins.
        gateway.Measures[measure.Name] = measure.Value.EnumerateArray().Select(sample =>
        {
            var value = sample.GetProperty("value");
            // Only a JSON number fills the numeric slot. Any other kind, such as a string or true,
            // is kept as its text, so "value": "on" gives a null number and the text "on".
            return value.ValueKind == JsonValueKind.Number
                ? new MeasureValueDto(sample.GetProperty("time").GetDateTime(), value.GetDouble(), null)
                : new MeasureValueDto(sample.GetProperty("time").GetDateTime(), null, value.ToString());
        }).ToList();
    }
}

// 4. The version: a JSON connector, a gateway connector and a message-bus connector.
var decoder = new JsonPathTimeSeriesDataDecoder
{
    FilterJsonPath = "$.data",
    TimestampJsonPath = "time[*]",
    ValueJsonPaths = [new JsonValuePath { Name = "temperature", Path = "temperature[*]" }, new JsonValuePath { Name = "pressure", Path = "pressure[*]" }],
    TimeDecoder = new FormattedTimeDecoder { TimeFormat = "yyyy-MM-ddTHH:mm:ss" },
};
// Neither RequestMethod nor a resolver is set, so the provider sends Get requests. The default
// resolver fills {StartTime} and {EndTime} if the URL contains them.
var jsonConnector = new JsonDataConnector { Name = "Json", Provider = new HttpJsonProvider { RequestUrl = args[0] }, DataDecoder = decoder };
// There is one source per value path. SelectedValuePath equals the path's Name, so "temperature"
// and "pressure" each get their own time series.
var jsonSources = decoder.ValueJsonPaths.Select(path => new JsonDataConnectorSource
{
    Name = path.Name, DataConnector = jsonConnector, SelectedValuePath = path.Name, TimeSeries = new NumericTimeSeries { Name = path.Name },
}).ToList();
var gatewayConnector = new GatewayDataConnector
{
    Name = "Pump station", GatewayConnectorName = "PlantGateway", UseSubscription = true,
    Provider = new RabbitMqGatewayDataProvider { RoutingKey = "plant" },
};
// The gateway sources follow the measures loaded from the file, one per measure id. A file whose
// root object is empty gives the gateway connector no sources.
var gatewaySources = gateway.Measures.Keys.Select(id => new GatewayDataConnectorSource
{
    Name = id, DataConnector = gatewayConnector, MeasureIdentifier = id, TimeSeries = new NumericTimeSeries { Name = id },
}).ToList();
// The message-bus connector is added without any sources.
entities.AddRange([jsonConnector, .. jsonSources, gatewayConnector, .. gatewaySources, new MessageBusDataConnector { Name = "Bus" }]);

// Both connectors are saved before the version starts. The subscriber identifier is read after the
// saves.
var saving = new EntitySavingContext(provider);
jsonConnector.Save(saving);
gatewayConnector.Save(saving);
Console.WriteLine("\n== Version started");
Console.WriteLine($"Gateway subscriber identifier: {gatewayConnector.SubscriberIdentifier}");
// gateway.Subscriptions is read only after this call.
module.VersionStarted(new RuntimeVersionStartedContext(provider, provider.GetRequiredService<IEntityStore>()));
foreach (var (routingKey, subscribers) in gateway.Subscriptions)
{
    foreach (var subscriber in subscribers)
    {
        Console.WriteLine($"Subscription on '{routingKey}': {subscriber.Subscriber.Identifier} ({subscriber.Subscriber.Name}) -> " +
            string.Join("; ", subscriber.Subscriptions.Select(s => $"{s.Connector}: {string.Join(", ", s.Measures.Select(m => m.Measure.Id))}")));
    }
}

// GetService returns null when nothing is registered. The type pattern also skips any other
// implementation, so in either case no line is printed.
if (provider.GetService<IRabbitMqMessageBusConnectorManager>() is RabbitMqMessageBusConnectorManager manager)
{
    Console.WriteLine("Message-bus connectors handed to the bus manager: " + string.Join(", ", manager.Connectors.Select(c => c.Name)));
}

// 5. One acquisition of each connector over [now - first-acquisition duration, now].
var end = DateTime.Now;
// The window ends at local time now. With a one-hour duration and an end of 10:00, the start is
// 09:00.
var start = end - firstAcquisition.Duration;
// Each connector is paired with only its own sources, so each acquisition context holds just that
// connector's sources.
foreach (var (connector, sources) in new (DataConnector, IEnumerable<IDataConnectorTimeSeriesSource>)[] { (jsonConnector, jsonSources), (gatewayConnector, gatewaySources) })
{
    Console.WriteLine($"\n== Acquisition of {connector.Name} from {start:s} to {end:s}");
    // Every source gets the same start and end.
    var context = new DataConnectorAcquisitionContext(provider, sources.Select(s => new DataConnectorAcquisitionSource(s, start, end)).ToList());
    // Cast throws if any result carries samples of a type other than double.
    foreach (var result in connector.Acquire(context).Cast<DataConnectorAcquiredDataSamples<double>>())
    {
        Console.WriteLine($"{result.TimeSeries.Name}: {string.Join(" | ", result.Samples)}");
    }

    context.Warnings.ForEach(warning => Console.WriteLine($"Warning: {warning}"));
    // An error without a time series concerns the whole connector, so no series name is printed
    // for it.
    context.Errors.ForEach(error => Console.WriteLine($"Error{(error.TimeSeries is null ? "" : $" ({error.TimeSeries.Name})")}: {error.Message}"));
}

// 6. What the registered configurator builders declare.
var forms = new FormMetadataService();
var tree = new ConfigurationTreeService();
var massEdit = new MassEditionBuilderContext();
// ActivatorUtilities fills each builder's constructor parameters from the provider, so the builder
// types need not be registered themselves. Each builder writes into the shared collector given to
// Configure.
configurator.FormMetadataBuilders.ForEach(type => ((IFormMetadataBuilder)ActivatorUtilities.CreateInstance(provider, type)).Configure(forms));
configurator.TreeBuilders.ForEach(type => ((IConfigurationTreeServiceBuilder)ActivatorUtilities.CreateInstance(provider, type)).Configure(tree));
configurator.MassEditTableMetadataBuilders.ForEach(type => ((IMassEditTableMetadataBuilder)ActivatorUtilities.CreateInstance(provider, type)).Configure(massEdit));

foreach (var type in new[] { typeof(JsonDataConnector), typeof(GatewayDataConnector) })
{
    // The indexer throws if no builder declared a form for the type. The message-bus check below
    // uses ContainsKey instead, so an undeclared form prints False.
    var form = forms.Forms[type];
    Console.WriteLine($"\n== Form of {type.Name} ({form.Behavior})");
    form.Fields.ForEach(field => Console.WriteLine($"  {field.Member}: {field.Display}{(field.Section is null ? "" : $" [{field.Section}]")}"));
}

Console.WriteLine($"\nMessage-bus connector form declared: {forms.Forms.ContainsKey(typeof(MessageBusDataConnector))}");

Console.WriteLine($"\n== Configurator tree under '{CoreEntitiesConfigurationTreeNodes.ConnectorsId}'");
// The indexer throws if no tree builder added nodes under the connectors id.
foreach (var node in tree.Nodes[CoreEntitiesConfigurationTreeNodes.ConnectorsId])
{
    Console.WriteLine($"  {node.DisplayName.Value} ({node.Name})");
    node.Children.ToList().ForEach(child => Console.WriteLine($"    {child.DisplayName.Value} ({child.Name})"));
}

Console.WriteLine($"\n== Mass-edit columns of {nameof(GatewayDataConnectorSource)}");
// The indexer throws if no builder declared columns for GatewayDataConnectorSource.
massEdit.Columns[typeof(GatewayDataConnectorSource)].ForEach(column =>
    Console.WriteLine($"  {column.Member}: displayed={column.IsDisplayed}, editable={column.IsEditable}"));
Console.WriteLine("Source filters: " + string.Join(", ", massEdit.SourceFilters.Select(t => t.Name)));
// Reaching this line means every step ran, and the program exits with code 0.
return 0;
