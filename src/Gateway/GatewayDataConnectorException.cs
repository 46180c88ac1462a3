/*
 * Gateway connector exception that can also carry the related status and measure, both optional.
 */
namespace Lordetro.Em2s.Application.DataConnectors.Gateway;

using FendaVia.Em2s;
using Lordetro.Em2s.Gateway.DataRead;

public class GatewayDataConnectorException : Exception
{
    public GatewayDataConnectorException(string message) : base(message)
    {
    }

    public StatusInfo? Status { get; init; }
    public MeasureDto? Measure { get; init; }
}
