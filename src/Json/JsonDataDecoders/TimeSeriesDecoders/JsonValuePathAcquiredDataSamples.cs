/*
 * Pairs a value-path configuration with the samples decoded for it. An empty sample list means
 * that path produced no usable data.
 */
using System.Collections.Generic;
using FendaVia.Em2s;

namespace Lordetro.Em2s.Application.DataConnectors.Json.JsonDataDecoders.TimeSeriesDecoders;

public class JsonValuePathAcquiredDataSamples(
    JsonValuePath valuePath,
    IReadOnlyList<DataConnectorAcquiredDataSample<double>> dataSamples)
{
    public JsonValuePath ValuePath => valuePath;

    public IReadOnlyList<DataConnectorAcquiredDataSample<double>> DataSamples => dataSamples;
}
