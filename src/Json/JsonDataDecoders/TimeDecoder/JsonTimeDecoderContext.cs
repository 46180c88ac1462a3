/*
 * Carries the service provider and raw date string passed to a time decoder. Both are exposed
 * exactly as given, with no checks.
 */
using FendaVia.Em2s;

namespace Lordetro.Em2s.Application.DataConnectors.Json.JsonDataDecoders.TimeDecoder;

public class JsonTimeDecoderContext(FendaVia.Em2s.IServiceProvider service, string stringDate)
{
    public FendaVia.Em2s.IServiceProvider Service => service;
    public string StringDate => stringDate;
}
