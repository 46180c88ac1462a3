using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using Lordetro.Em2s.Application.DataConnectors.Gateway;
using Lordetro.Em2s.Gateway.DataRead;

namespace Lordetro.Em2s.Application.DataConnectors.Tests;

public class GatewayTests
{
    private static readonly DateTime T0 = new(2026, 12, 1, 10, 0, 0);
    private static readonly StatusInfo Ok = new(true, "OK", "");
    private static readonly StatusInfo Failed = new(false, "E42", "broken");

    /// <summary>A provider whose gateway answers with the crafted reply, keeping each request.</summary>
    private sealed class CraftedProvider(Func<HistoryDataReadRequestDto, DataReadResponseDto> reply) : GatewayDataProviderBase
    {
        public List<HistoryDataReadRequestDto> Requests { get; } = [];

        protected override Task<DataReadResponseDto> ExecuteReadDataAsync(DataReadQuery query, HistoryDataReadRequestDto request,
            IDataConnectorAcquisitionContext acquisitionContext)
        {
            Requests.Add(request);
            return Task.FromResult(reply(request));
        }

        /// <summary>
        /// Subscriptions do nothing here because these tests only cover direct reads.
        /// </summary>
        protected override Task ExecuteSubscriptionAsync(GatewayDataProviderInitializationContext context, SubscriberDetailsDto subscriptionDetail)
            => Task.CompletedTask;
    }

    private static MeasureDataCollectionDto Collection(string measure, StatusInfo status, params MeasureValueDto[] values)
        => new(new MeasureDto(measure), values, status);

    private static MeasureValueDto Value(double seconds, double? value, string text = null) => new(T0.AddSeconds(seconds), value, text);

    /// <summary>
    /// Builds one acquisition source per (source, window) pair. Cast throws InvalidCastException if
    /// any result is not a double sample set.
    /// </summary>
    private static (DataConnectorAcquisitionContext Context, List<DataConnectorAcquiredDataSamples<double>> Results) Acquire(
        ModuleHost host, GatewayDataConnector connector, params (GatewayDataConnectorSource Source, DateTime Start, DateTime End)[] sources)
    {
        var context = new DataConnectorAcquisitionContext(host.Provider,
            sources.Select(s => (IDataConnectorAcquisitionSource)new DataConnectorAcquisitionSource(s.Source, s.Start, s.End)).ToList());
        return (context, connector.Acquire(context).Cast<DataConnectorAcquiredDataSamples<double>>().ToList());
    }

    [Fact]
    public void Acquire_reads_each_source_window_through_the_rabbitmq_provider()
    {
        using var host = new ModuleHost();
        var (connector, sources) = ModuleTests.Gateway(host, "A", true, "flow");
        // Values sit at -60, 0, 30 and 120 s, and the window is T0 to T0+60 s. Only the values at
        // 0 and 30 s are expected, so the points outside the window are dropped.
        host.Gateway.Measures["flow"] = [Value(-60, 1), Value(0, 2), Value(30, 3), Value(120, 4)];

        var (context, results) = Acquire(host, connector, (sources[0], T0, T0.AddMinutes(1)));

        var result = Assert.Single(results);
        Assert.Same(sources[0].TimeSeries, result.TimeSeries);
        Assert.Equal([(T0, 2.0), (T0.AddSeconds(30), 3.0)], result.Samples.Select(s => (s.Time, s.Value)));
        Assert.Empty(context.Errors);
    }

    [Fact]
    public void Requests_are_merged_per_measure_and_each_source_keeps_its_own_window()
    {
        using var host = new ModuleHost();
        var (connector, sources) = ModuleTests.Gateway(host, "A", false, "m1", "m1", "m2");
        // The reply ignores the request. It gives m1 values at 0 s and 600 s, and one m2 value at
        // 0 s.
        var provider = new CraftedProvider(r => new(Ok, [Collection("m1", Ok, Value(0, 1), Value(600, 2)), Collection("m2", Ok, Value(0, 3))]));
        connector.Provider = provider;

        // The two m1 windows, 0-5 min and 3-10 min, merge into one m1 request for 0-10 min. Each
        // source still keeps only its own window: source 0 gets 1.0 at 0 s, source 1 gets 2.0 at
        // 600 s, and source 2 gets m2's 3.0.
        var (context, results) = Acquire(host, connector, (sources[0], T0, T0.AddMinutes(5)), (sources[1], T0.AddMinutes(3), T0.AddMinutes(10)),
            (sources[2], T0, T0.AddMinutes(1)));

        var request = Assert.Single(provider.Requests);
        Assert.True(request.ForceDirectRead);
        Assert.Equal("A-gw", request.Connector);
        Assert.Equal(
            [new MeasureRequestDto(new("m1"), T0, T0.AddMinutes(10)), new MeasureRequestDto(new("m2"), T0, T0.AddMinutes(1))],
            request.Measures);
        Assert.Equal([1.0, 2.0, 3.0], results.Select(r => Assert.Single(r.Samples).Value));
    }

    [Theory]
    [InlineData(true, 0)]
    [InlineData(false, 1)]
    public void Missing_or_empty_measure_data_is_reported_per_source(bool emptyStatusSuccess, int emptyErrors)
    {
        using var host = new ModuleHost();
        var (connector, sources) = ModuleTests.Gateway(host, "A", true, "missing", "empty", "ok");
        // "missing" has no collection in the reply at all. "empty" has a collection with no
        // values, and its status depends on the case.
        connector.Provider = new CraftedProvider(_ => new(Ok, [Collection("empty", emptyStatusSuccess ? Ok : Failed), Collection("ok", Ok, Value(0, 1))]));

        var (context, results) = Acquire(host, connector, sources.Select(s => (s, T0, T0.AddMinutes(1))).ToArray());

        // Only the source with values gives a result. A measure absent from the reply always gives
        // an error carrying that measure. An empty collection gives an error only when its status
        // failed, and that error carries the failed status.
        Assert.Same(sources[2].TimeSeries, Assert.Single(results).TimeSeries);
        var missing = Assert.IsType<GatewayDataConnectorException>(Assert.Single(context.Errors, e => e.TimeSeries == sources[0].TimeSeries).Exception);
        Assert.Equal(new MeasureDto("missing"), missing.Measure);
        var empty = context.Errors.Where(e => e.TimeSeries == sources[1].TimeSeries).ToList();
        Assert.Equal(emptyErrors, empty.Count);
        Assert.All(empty, e => Assert.Equal(Failed, ((GatewayDataConnectorException)e.Exception).Status));
    }

    [Fact]
    public void Failed_statuses_with_values_are_warnings_and_the_values_are_kept()
    {
        using var host = new ModuleHost();
        var (connector, sources) = ModuleTests.Gateway(host, "A", true, "m1");
        // A failed status does not drop the values that came with it. The sample is kept, no error
        // is raised, and the failure shows up only as warnings.
        connector.Provider = new CraftedProvider(_ => new(Failed, [Collection("m1", Failed, Value(0, 1))]));

        var (context, results) = Acquire(host, connector, (sources[0], T0, T0.AddMinutes(1)));

        Assert.Single(Assert.Single(results).Samples);
        Assert.Empty(context.Errors);
        Assert.Equal(2, context.Warnings.Count);
        Assert.Contains("Detail: broken", context.Warnings[0]);
        Assert.Contains("Status Code: E42", context.Warnings[1]);
    }

    [Fact]
    public void Samples_are_bucketed_per_second_keeping_the_latest_and_text_values_are_missing()
    {
        using var host = new ModuleHost();
        var (connector, sources) = ModuleTests.Gateway(host, "A", true, "m1");
        // 0.4 s and 0.2 s both round to second 0, and the kept value is 2 from the later time 0.4
        // s, though it is listed first. 1.6 s rounds to 2 s, not 1 s. The text-only point at 3 s
        // becomes a missing sample with value 0.
        connector.Provider = new CraftedProvider(_ => new(Ok,
            [Collection("m1", Ok, Value(0.4, 2), Value(0.2, 1), Value(1.6, 3), Value(3, null, "OFF"))]));

        var (context, results) = Acquire(host, connector, (sources[0], T0, T0.AddMinutes(1)));

        var samples = Assert.Single(results).Samples;
        Assert.Equal([(T0, 2.0, false), (T0.AddSeconds(2), 3.0, false), (T0.AddSeconds(3), 0.0, true)],
            samples.Select(s => (s.Time, s.Value, s.IsMissing)));
        // Sample times must come out with Unspecified kind, like T0.
        Assert.All(samples, s => Assert.Equal(DateTimeKind.Unspecified, s.Time.Kind));
    }

    [Fact]
    public void Rabbitmq_disabled_gives_an_error_on_every_source()
    {
        // With RabbitMQ disabled, every source fails in source order. This includes m1, which has
        // data on the gateway.
        using var host = new ModuleHost(rabbitMqEnabled: false);
        var (connector, sources) = ModuleTests.Gateway(host, "A", true, "m1", "m2");
        host.Gateway.Measures["m1"] = [Value(0, 1)];

        var (context, results) = Acquire(host, connector, sources.Select(s => (s, T0, T0.AddMinutes(1))).ToArray());

        Assert.Empty(results);
        Assert.Equal(sources.Select(s => (TimeSeriesBase)s.TimeSeries), context.Errors.Select(e => e.TimeSeries));
        Assert.All(context.Errors, e => Assert.IsType<GatewayDataConnectorException>(e.Exception));
    }
}
