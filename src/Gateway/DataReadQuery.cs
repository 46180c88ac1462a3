/*
 * Bundles the connector name, acquisition context and owning connector into one query for a
 * gateway provider, and forwards service lookups to the acquisition context.
 */
using FendaVia.Em2s;

namespace Lordetro.Em2s.Application.DataConnectors.Gateway;

public record DataReadQuery : FendaVia.Em2s.IServiceProvider
{
    public required string Connector { get; init; }

    public required IDataConnectorAcquisitionContext AcquisitionContext { get; init; }

    public required GatewayDataConnector DataConnector { get; init; }

    public object? TryGetService(Type serviceType)
    {
        return AcquisitionContext.TryGetService(serviceType);
    }
}
