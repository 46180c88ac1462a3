/*
 * Abstract base for decoders that turn a JSON response into one list of double samples per
 * configured value path.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lordetro.Em2s.Application.DataConnectors.Json.JsonDataDecoders.TimeSeriesDecoders;

[DataContract(Namespace = Constants.Em2sApplicationNamespace)]
public abstract class JsonTimeSeriesDataDecoderBase
{
    public abstract IReadOnlyList<JsonValuePathAcquiredDataSamples> DecodeTimeSeriesDataSamples(
        JsonTimeSeriesDataContext context);
}
