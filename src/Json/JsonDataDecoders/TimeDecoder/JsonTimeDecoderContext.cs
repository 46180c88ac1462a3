using FendaVia.Em2s;

namespace Lordetro.Em2s.Application.DataConnectors.Json.JsonDataDecoders.TimeDecoder;

/// <summary>
/// Gives a time decoder the service provider and the raw timestamp text.
/// </summary>
public class JsonTimeDecoderContext(IServiceProvider service, string stringDate)
{
    public IServiceProvider Service => service;
    public string StringDate => stringDate;
}
