/*
 * Carries the logger and cancellation token for connector initialization, and acts as a
 * System.IServiceProvider by forwarding each GetService call to the wrapped provider.
 */
using Microsoft.Extensions.Logging;

namespace Lordetro.Em2s.Application.DataConnectors.Gateway;

public record GatewayDataConnectorInitializationContext(System.IServiceProvider ServiceProvider) : System.IServiceProvider
{
    public required ILogger<GatewayDataConnector> Logger { get; init; }
    public CancellationToken CancellationToken { get; init; }

    public object? GetService(Type serviceType)
    {
        return ServiceProvider.GetService(serviceType);
    }
}
