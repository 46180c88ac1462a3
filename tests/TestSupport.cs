using System.Net;
using System.Net.Sockets;
using FendaVia.Em2s;
using Microsoft.Extensions.DependencyInjection;

namespace Lordetro.Em2s.Application.DataConnectors.Tests;

/// <summary>An HTTP server on 127.0.0.1 (free port) that answers with the handler and records each request.</summary>
internal sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener listener = new();

    public LocalHttpServer(Func<RecordedRequest, (int Status, string Body)> handler)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var request = new RecordedRequest(context.Request.HttpMethod, context.Request.Url!.PathAndQuery,
                    context.Request.Headers, await new StreamReader(context.Request.InputStream).ReadToEndAsync());
                Requests.Add(request);
                var (status, body) = handler(request);
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
    }

    public string Url { get; }

    public List<RecordedRequest> Requests { get; } = [];

    public void Dispose() => listener.Close();
}

internal record RecordedRequest(string Method, string PathAndQuery, System.Collections.Specialized.NameValueCollection Headers, string Body);

internal static class TestHost
{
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
