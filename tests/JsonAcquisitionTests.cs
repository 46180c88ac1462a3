using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using Lordetro.Em2s.Application.DataConnectors.Json;
using Lordetro.Em2s.Application.DataConnectors.Json.JsonDataDecoders.TimeDecoder;
using Lordetro.Em2s.Application.DataConnectors.Json.JsonDataDecoders.TimeSeriesDecoders;
using Lordetro.Em2s.Application.DataConnectors.Json.Providers.Http;
using Lordetro.Em2s.Application.DataConnectors.Json.Sources;

namespace Lordetro.Em2s.Application.DataConnectors.Tests;

public class JsonAcquisitionTests
{
    /// <summary>
    /// Temperature values are JSON strings and pressure values are numbers, and both must decode to
    /// doubles.
    /// </summary>
    private const string Document = """
        {"data": {"time": ["2026-12-01T10:00:00", "2026-12-01T10:00:01"],
                  "temperature": ["20.5", "21"], "pressure": [1.5, 1.25]}}
        """;

    /// <summary>
    /// The filter selects $.data. The timestamp and value paths are then read relative to the token
    /// it selects.
    /// </summary>
    internal static JsonDataConnector Connector(string url, JsonResultTimeDecoder? timeDecoder = null) => new()
    {
        Provider = new HttpJsonProvider { RequestUrl = url },
        DataDecoder = new JsonPathTimeSeriesDataDecoder
        {
            FilterJsonPath = "$.data",
            TimestampJsonPath = "time[*]",
            ValueJsonPaths =
            [
                new JsonValuePath { Name = "temperature", Path = "temperature[*]" },
                new JsonValuePath { Name = "pressure", Path = "pressure[*]" },
            ],
            TimeDecoder = timeDecoder ?? new FormattedTimeDecoder { TimeFormat = "yyyy-MM-ddTHH:mm:ss" },
        },
    };

    internal static JsonDataConnectorSource Source(JsonDataConnector connector, string? valuePath) => new()
    {
        DataConnector = connector,
        SelectedValuePath = valuePath,
        TimeSeries = new NumericTimeSeries { Name = valuePath ?? "unnamed" },
    };

    [Fact]
    public void Acquire_gives_the_samples_of_each_source_selected_value_path()
    {
        using var server = new LocalHttpServer(_ => (200, Document));
        var connector = Connector(server.Url);
        var temperature = Source(connector, "temperature");
        var pressure = Source(connector, "pressure");
        using var services = TestHost.Services();
        var context = TestHost.Acquisition(services, DateTime.Today.AddDays(-1), DateTime.Today, temperature, pressure);

        var results = connector.Acquire(context).Cast<DataConnectorAcquiredDataSamples<double>>().ToList();

        Assert.Empty(context.Errors);
        // Each source makes its own HTTP request, even though both use the same URL.
        Assert.Equal(2, server.Requests.Count);
        var first = new DateTime(2026, 12, 1, 10, 0, 0);
        Assert.Same(temperature.TimeSeries, results[0].TimeSeries);
        Assert.Equal([(first, 20.5), (first.AddSeconds(1), 21)], results[0].Samples.Select(s => (s.Time, s.Value)));
        Assert.Same(pressure.TimeSeries, results[1].TimeSeries);
        Assert.Equal([(first, 1.5), (first.AddSeconds(1), 1.25)], results[1].Samples.Select(s => (s.Time, s.Value)));
    }
}
