/*
 * Test helpers for the data connector module. LocalHttpServer serves loopback HTTP with a
 * caller-supplied handler and records each request. TestHost builds bare service providers and
 * acquisition contexts. ModuleHost mimics the runtime host in order: it builds configuration and
 * services, initializes the module, reads back the connector types and configurator options, then
 * builds the provider that Save, StartVersion and RunBuilders use.
 */
using System.Net;
using System.Net.Sockets;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Metadata;
using FendaVia.Em2s.Runtime;
using Lordetro.Em2s.Application.Configurator;
using Lordetro.Em2s.Application.DataConnector;
using Lordetro.Em2s.Gateway.Client.RabbitMq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.FeatureManagement;

namespace Lordetro.Em2s.Application.DataConnectors.Tests;

/// <summary>An HTTP server on 127.0.0.1 (free port) that answers with the handler and records each request.</summary>
internal sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener listener = new();

    public LocalHttpServer(Func<RecordedRequest, (int Status, string Body)> handler)
    {
        // Binding to port 0 makes the OS choose a free port. The probe is stopped before
        // HttpListener registers a prefix on that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        // The background loop serves requests one at a time, in arrival order. Each request is
        // added to Requests before the handler runs.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                // Once Dispose closes the listener, this await throws and the loop ends.
                var context = await listener.GetContextAsync();
                var request = new RecordedRequest(context.Request.HttpMethod, context.Request.Url!.PathAndQuery,
                    context.Request.Headers, await new StreamReader(context.Request.InputStream).ReadToEndAsync());
                Requests.Add(request);
                var (status, body) = handler(request);
                context.Response.StatusCode = status;
                // The handler's body is written as UTF-8 bytes, with the status taken from the
                // handler's tuple.
                await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
    }

    public string Url { get; }

    /// <summary>
    /// The background loop fills this list; tests read it after their HTTP calls have returned.
    /// </summary>
    public List<RecordedRequest> Requests { get; } = [];

    public void Dispose() => listener.Close();
}

internal record RecordedRequest(string Method, string PathAndQuery, System.Collections.Specialized.NameValueCollection Headers, string Body);

internal static class TestHost
{
    /// <summary>
    /// Each call builds a new provider with logging plus whatever configure registers, and the
    /// caller disposes it.
    /// </summary>
    public static ServiceProvider Services(Action<IServiceCollection>? configure = null)
    {
        var services = new ServiceCollection().AddLogging();
        configure?.Invoke(services);
        return services.BuildServiceProvider();
    }

    /// <summary>An acquisition of the sources over one window, as the host runs it.</summary>
    public static DataConnectorAcquisitionContext Acquisition(System.IServiceProvider services, DateTime start, DateTime end,
        params IDataConnectorTimeSeriesSource[] sources)
        => new(services, sources.Select(s => new DataConnectorAcquisitionSource(s, start, end)).ToList());
}

/// <summary>Does the host's part as the example does: configuration, services, the module's initialization.</summary>
internal sealed class ModuleHost : IDisposable
{
    public ModuleHost(bool rabbitMqEnabled = true, params string[] settings)
    {
        // Each setting is split at its first '=' only, so "A:B=x=y" gives key "A:B" and value
        // "x=y". A setting with no '=' makes kv[1] throw.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(settings.Select(s => s.Split('=', 2)).Select(kv => KeyValuePair.Create(kv[0], (string?)kv[1])))
            .Build();
        var services = new ServiceCollection()
            .AddLogging()
            .AddSingleton<IConfiguration>(configuration)
            .AddSingleton(new RabbitMqOptions { Enabled = rabbitMqEnabled })
            .AddSingleton<IRuntimeApplicationInformation>(new RuntimeApplicationInformation("Test App"))
            .AddSingleton<IEntityStore>(new EntityStore(Entities));
        services.AddFeatureManagement();
        Initialization = new RuntimeInitializationContext(configuration, services);
        // Module initialization must come before the feature callbacks, which read what it
        // configured. Both must run before ModelMetadata is added and the provider is built.
        Module.Initialize(Initialization);
        Initialization.Features.DataConnectors(o => ConnectorTypes = o.DataConnectorTypes);
        Initialization.Features.Configurator(o => Configurator = o);
        // The metadata lists the base DataConnector type first, then every connector type the
        // module reported.
        services.AddSingleton<IModelMetadata>(new ModelMetadata([typeof(FendaVia.Em2s.DataConnector), .. ConnectorTypes]));
        Provider = services.BuildServiceProvider();
    }

    public DataConnectorsModule Module { get; } = new();
    public RuntimeInitializationContext Initialization { get; }
    public List<Type> ConnectorTypes { get; private set; }
    public ConfiguratorOptions Configurator { get; private set; }
    public ServiceProvider Provider { get; }
    public List<Entity> Entities { get; } = [];
    /// <summary>
    /// Resolution throws if nothing registered InMemoryGateway.
    /// </summary>
    public InMemoryGateway Gateway => Provider.GetRequiredService<InMemoryGateway>();

    public void Save(Entity entity) => entity.Save(new EntitySavingContext(Provider));

    /// <summary>
    /// The version-started hook gets the provider and the same entity store registered over
    /// Entities.
    /// </summary>
    public void StartVersion() => Module.VersionStarted(new RuntimeVersionStartedContext(Provider, Provider.GetRequiredService<IEntityStore>()));

    /// <summary>Runs each registered builder of the kind, created as the host creates them.</summary>
    public void RunBuilders<TBuilder>(Func<ConfiguratorOptions, List<Type>> registered, Action<TBuilder> configure)
        => registered(Configurator).ForEach(type => configure((TBuilder)ActivatorUtilities.CreateInstance(Provider, type)));

    /// <summary>
    /// Disposing the provider also disposes the disposable singletons it created.
    /// </summary>
    public void Dispose() => Provider.Dispose();
}
