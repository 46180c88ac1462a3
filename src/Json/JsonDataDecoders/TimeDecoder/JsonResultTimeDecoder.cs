/*
 * Abstract base for decoders that turn one JSON date string into a nullable DateTime.
 */
using System;
using System.Runtime.Serialization;

namespace Lordetro.Em2s.Application.DataConnectors.Json.JsonDataDecoders.TimeDecoder;

[DataContract(Namespace = Constants.Em2sApplicationNamespace)]
public abstract class JsonResultTimeDecoder
{
    public abstract DateTime? Decode(JsonTimeDecoderContext context);
}
