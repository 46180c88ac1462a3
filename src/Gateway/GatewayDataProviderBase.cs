/*
 * Reads numeric history data and sets up subscriptions through a gateway, leaving the transport to
 * subclasses. GetSamplesAsync builds one measure request per gateway source and merges requests
 * for the same measure into one time span. It passes them to ExecuteReadDataAsync, then splits the
 * response back per source, keeping each source's own window and one sample per rounded second.
 * Initialize runs only when the connector uses subscription; it hands a subscriber and the
 * measures of the connector's gateway sources to ExecuteSubscriptionAsync. Problems in the read
 * and the mapping go to the acquisition context as errors or warnings, not exceptions.
 */
using System.Diagnostics;
using System.Runtime.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using Lordetro.Em2s.Gateway.DataRead;

namespace Lordetro.Em2s.Application.DataConnectors.Gateway;

/// <summary>
/// Subclasses supply only the two abstract operations; request merging, response splitting and
/// error reporting are shared here.
/// </summary>
[DataContract(Name = "GatewayDataProviderBase", Namespace = "http://schemas.example/em2s/application/1.0.0")]
[LocalizableDisplayName(typeof(DataConnectoresResources), nameof(GatewayDataProviderBase))]
public abstract class GatewayDataProviderBase
{
    /// <summary>
    /// Executes data reading from the specified provider.
    /// </summary>
    protected abstract Task<DataReadResponseDto> ExecuteReadDataAsync(
        DataReadQuery query,
        HistoryDataReadRequestDto request,
        IDataConnectorAcquisitionContext acquisitionContext);

    /// <summary>
    /// Called only from Initialize, and only when EnableSubscription is true; anything it throws is
    /// caught and logged there.
    /// </summary>
    protected abstract Task ExecuteSubscriptionAsync(
        GatewayDataProviderInitializationContext context,
        SubscriberDetailsDto subscriptionDetail);

    /// <summary>
    /// Returns one entry per gateway source that received usable samples. Sources whose measure is
    /// missing or empty in the response get no entry.
    /// </summary>
    public async Task<IReadOnlyList<DataConnectorAcquiredDataSamples<double>>> GetSamplesAsync(
        DataReadQuery query)
    {
        var logger = query.GetService<ILogger<GatewayDataConnector>>();

        var acquisitionContext = query.AcquisitionContext;

        // Non-gateway sources are dropped here. ToDictionary throws if one source instance appears
        // twice, and since this runs before the try block that exception reaches the caller.
        var requestItemsBySource = query.AcquisitionContext.Sources
            .Where(s => s.Source is GatewayDataConnectorSource)
            .Select(s => (Request: new MeasureRequestDto(((GatewayDataConnectorSource)s.Source!).GetMeasureDto(), s.StartTime, s.EndTime), Source: (GatewayDataConnectorSource)s.Source!))
            .ToDictionary(s => s.Source, s => s.Request);

        try
        {
            var watch = Stopwatch.StartNew();

            logger.LogDebug(
                "Start Data Read request to Gateway with `{GatewayProvider}` Provider for {GatewayConnectorName} with {RequestItems}...",
                this,
                query.Connector,
                requestItemsBySource.Values);

            // Example: two sources on measure M, one spanning 10:00–11:00 and one 10:30–12:00,
            // become a single request for M from 10:00 to 12:00.
            var regroupedRequest = MergeCommonMeasureRequests(requestItemsBySource);

            // ForceDirectRead is set when the connector does not use subscription, so reads go
            // straight to the source rather than to subscribed data.
            var request = new HistoryDataReadRequestDto(query.Connector, regroupedRequest.ToArray())
                {
                    ForceDirectRead = !query.DataConnector.UseSubscription
                };

            var response = await ExecuteReadDataAsync(
                query,
                request,
                acquisitionContext);

            watch.Stop();

            logger.LogDebug(
                "Data Read request for {GatewayConnectorName} with {RequestItems} performed in {Duration} second(s) with {ResponseStatus}",
                query.Connector,
                requestItemsBySource.Values,
                watch.Elapsed.TotalSeconds,
                response.Status);

            // A failed global status only adds a warning; the per-measure data in the response is
            // still mapped below.
            if (!response.Status.Success)
            {
                acquisitionContext.ReportWarning("Gateway global response status is not successful. Detail: {0}", response.Status.Detail);
            }

            // ToArray forces the lazy mapping inside the try block, so exceptions raised while
            // mapping are caught and reported like read failures.
            return MapResponseToDataConnectorAcquiredSamples(
                    query.AcquisitionContext,
                    response,
                    requestItemsBySource,
                    logger)
                .ToArray();
        }
        catch (Exception e)
        {
            logger.LogError(
                e,
                "An unhandled exception occured during the Gateway Data Read request for {GatewayConnectorName}",
                query.Connector);

            // On any failure every gateway source of this request gets an error, and an empty list
            // is returned instead of rethrowing.
            foreach (var source in requestItemsBySource.Keys)
            {
                acquisitionContext.ReportError(source.TimeSeries, e);
            }

            return [];
        }
    }

    /// <summary>
    /// Does nothing when subscription is off. Failures while subscribing are logged and not
    /// rethrown, so the caller cannot tell from this call whether it succeeded.
    /// </summary>
    public async Task Initialize(GatewayDataProviderInitializationContext context)
    {
        if (!context.EnableSubscription)
        {
            return;
        }

        // Built before the try block so the catch can name the subscriber in its log message.
        var subscriber = GetSubscriber(context);

        try
        {
            var subscriberDetailsDto = new SubscriberDetailsDto(
                subscriber,
                [GetConnectorSubscription(context)]);

            context.Logger.LogDebug(
                "Subscribing to Gateway with `{GatewayProvider}` Data Provider for {GatewayConnectorName} as {Subscriber} for the following {MeasureSubscriptions}...",
                this,
                context.Connector.GatewayConnectorName,
                subscriber,
                subscriberDetailsDto.Subscriptions);

            await ExecuteSubscriptionAsync(context, subscriberDetailsDto);

            context.Logger.LogDebug(
                "Subscription to Gateway with `{GatewayProvider}` Data Provider for {GatewayConnectorName} as {Subscriber} done",
                this,
                context.Connector.GatewayConnectorName,
                subscriber);
        }
        catch (Exception e)
        {
            context.Logger.LogError(
                e,
                "Failure at subscribing to Gateway with `{GatewayProvider}` Data Provider for {GatewayConnectorName} as {Subscriber}...",
                this,
                context.Connector.GatewayConnectorName,
                subscriber);
        }
    }

    /// <summary>
    /// The subscriber identity comes from the connector's SubscriberIdentifier and Name.
    /// </summary>
    private static SubscriberDto GetSubscriber(GatewayDataProviderInitializationContext context)
    {
        return new SubscriberDto(
            context.Connector.SubscriberIdentifier,
            context.Connector.Name);
    }

    /// <summary>
    /// Groups on the measure's own equality and keeps the earliest start and the latest end of each
    /// group, so the merged span may cover gaps between the source windows.
    /// </summary>
    private static IEnumerable<MeasureRequestDto> MergeCommonMeasureRequests(
        Dictionary<GatewayDataConnectorSource, MeasureRequestDto> requestItemsBySource)
    {
        return requestItemsBySource.Values.GroupBy(v => v.Measure)
            .Select(grp => new MeasureRequestDto(
                grp.Key,
                grp.Min(r => r.Start),
                grp.Max(m => m.End)));
    }

    private static IEnumerable<DataConnectorAcquiredDataSamples<double>> MapResponseToDataConnectorAcquiredSamples(
        IDataConnectorAcquisitionContext context,
        DataReadResponseDto response,
        Dictionary<GatewayDataConnectorSource, MeasureRequestDto> requestItemsBySource,
        ILogger<GatewayDataConnector> logger)
    {
        // Keyed by measure Id. When the response holds several collections for one measure, only
        // the first is used and the rest are ignored.
        var dataByMeasure = response.Data.GroupBy(d => d.Measure)
            .ToDictionary(grp => grp.Key.Id, grp => grp.First());

        // Iterates the original per-source requests, not the merged ones, so every time series
        // sharing a measure keeps only the samples of the merged collection within its own start
        // and end.
        foreach (var (source, measureRequestDto) in requestItemsBySource)
        {
            // The lookup uses the Id of the source's own measure, so a collection matches a source
            // only when the Ids match.
            dataByMeasure.TryGetValue(measureRequestDto.Measure.Id, out var samples);

            // A measure absent from the response is reported as an error for that time series, and
            // no samples are returned for it.
            if (samples is null)
            {
                ReportMissingMeasureDataCollectionInResponse(
                    context,
                    logger,
                    source,
                    measureRequestDto);

                continue;
            }

            // Both bounds are inclusive. The record copy holds only this source's slice, so other
            // sources on the same measure still filter the full collection.
            samples = samples with
            {
                Values = samples.Values.Where(v => v.DateTime >= measureRequestDto.Start && v.DateTime <= measureRequestDto.End).ToArray()
            };

            // An empty slice is always logged. It is reported as an error only when the measure
            // status failed; with a successful status the series silently gets no entry.
            if (samples.Values.Count == 0)
            {
                ReportNoDataForMeasureInResponse(
                    context,
                    logger,
                    source,
                    samples,
                    measureRequestDto);

                continue;
            }

            // Samples that come with a failed status are still returned, with a warning attached.
            if (!samples.Status.Success)
            {
                ReportUnsuccessfulMeasureDataCollectionWithSamples(
                    context,
                    logger,
                    source,
                    samples);
            }

            var convertedSamples = ConvertToDataConnectorAcquiredDataSamples(samples);

            yield return new(source.TimeSeries, convertedSamples);
        }
    }

    /// <summary>
    /// Logs a warning and reports an error for the series, carrying the requested measure on the
    /// exception.
    /// </summary>
    private static void ReportMissingMeasureDataCollectionInResponse(
        IDataConnectorAcquisitionContext context,
        ILogger<GatewayDataConnector> logger,
        GatewayDataConnectorSource source,
        MeasureRequestDto measureRequestDto)
    {
        logger.LogWarning(
            "Gateway response contains no information about `{TimeSeriesName} ({TimeSeriesId})` using Measure {Measure}.",
            source.TimeSeries.GetFullName(),
            source.TimeSeries.Id,
            measureRequestDto.Measure);

        context.ReportError(source.TimeSeries, new GatewayDataConnectorException(
            $"Gateway response contains no information about `{source.TimeSeries.GetFullName()} (id: {source.TimeSeries.Id})` using Measure {measureRequestDto.Measure}.")
        {
            Measure = measureRequestDto.Measure
        });
    }

    /// <summary>
    /// Reports only a warning, because the caller still returns the samples.
    /// </summary>
    private static void ReportUnsuccessfulMeasureDataCollectionWithSamples(
        IDataConnectorAcquisitionContext context,
        ILogger<GatewayDataConnector> logger,
        GatewayDataConnectorSource source,
        MeasureDataCollectionDto samples)
    {
        logger.LogWarning(
            "Gateway response status is not successful for time series: `{TimeSeriesName} ({TimeSeriesId})`. Status : {StatusInfo}",
            source.TimeSeries.GetFullName(),
            source.TimeSeries.Id,
            samples.Status);

        context.ReportWarning($"Gateway response status is not successful for time series: `{source.TimeSeries.GetFullName()} (id: {source.TimeSeries.Id})`. Status Code: {samples.Status.Code} / Detail: {samples.Status.Detail}");
    }

    /// <summary>
    /// Called for an empty slice. Whether the series gets an error depends only on the measure
    /// status.
    /// </summary>
    private static void ReportNoDataForMeasureInResponse(
        IDataConnectorAcquisitionContext context,
        ILogger<GatewayDataConnector> logger,
        GatewayDataConnectorSource source,
        MeasureDataCollectionDto samples,
        MeasureRequestDto measureRequestDto)
    {
        logger.LogWarning(
            "Gateway response contains no sample for time series: `{TimeSeriesName} ({TimeSeriesId})`. Status : {StatusInfo}",
            source.TimeSeries.GetFullName(),
            source.TimeSeries.Id,
            samples.Status);

        if (!samples.Status.Success)
        {
            context.ReportError(source.TimeSeries, new GatewayDataConnectorException(
                $"Gateway response contains no sample for time series: `{source.TimeSeries.GetFullName()} (id: {source.TimeSeries.Id})`. Status Code: {samples.Status.Code} / Detail: {samples.Status.Detail}")
            {
                Measure = measureRequestDto.Measure,
                Status = samples.Status
            });
        }
    }

    /// <summary>
    /// Samples are grouped by DateTime.RoundToSeconds() and the latest raw timestamp in each group
    /// wins. For example, if readings at 10:00:00.2 and 10:00:00.4 round to the same second, only
    /// the 10:00:00.4 reading is kept. A winner with a numeric Value and no StringValue becomes a
    /// sample whose timestamp kind is set to Unspecified. Any other winner becomes a missing sample
    /// at the rounded key, whose kind is left unchanged.
    /// </summary>
    private static DataConnectorAcquiredDataSample<double>[] ConvertToDataConnectorAcquiredDataSamples(
        MeasureDataCollectionDto samples)
    {
        return samples.Values
            .GroupBy(v => v.DateTime.RoundToSeconds())
            .Select(grp => (grp.Key, Latest: grp.MaxBy(s => s.DateTime)))
            .Select(
                bucket =>
                {
                    return bucket.Latest is { Value: not null, StringValue: null }
                            ? new DataConnectorAcquiredDataSample<double>(
                                DateTime.SpecifyKind(bucket.Key, DateTimeKind.Unspecified),
                                bucket.Latest.Value.Value)
                            : DataConnectorAcquiredDataSample<double>.CreateMissing(bucket.Key)
                        ;
                })
            .ToArray();
    }

    /// <summary>
    /// Makes one subscription per connector, named by its gateway connector name and listing every
    /// measure to subscribe to.
    /// </summary>
    private static SubscriptionDto GetConnectorSubscription(
        GatewayDataProviderInitializationContext context)
    {
        return new SubscriptionDto(
            context.Connector.GatewayConnectorName,
            GetMeasureSubscriptions(context).ToArray());
    }

    /// <summary>
    /// Lazy; it is enumerated by the ToArray in GetConnectorSubscription, which runs inside
    /// Initialize's try block, so store lookup failures are logged there. IEntityStore is resolved
    /// through the context itself, and only gateway sources contribute measures.
    /// </summary>
    private static IEnumerable<MeasureSubscriptionDto> GetMeasureSubscriptions(GatewayDataProviderInitializationContext context)
    {
        var timeSeriesSources = context.Connector.GetTimeSeriesSources(context.GetRequiredService<IEntityStore>());

        foreach (var source in timeSeriesSources.OfType<GatewayDataConnectorSource>())
        {
            yield return new MeasureSubscriptionDto(source.GetMeasureDto());
        }
    }
}

/// <summary>
/// Implements IServiceProvider by forwarding to the wrapped ServiceProvider, which lets
/// GetRequiredService be called directly on the context.
/// </summary>
public record GatewayDataProviderInitializationContext(
    System.IServiceProvider ServiceProvider,
    GatewayDataConnector Connector,
    ILogger<GatewayDataConnector> Logger) : System.IServiceProvider
{
    public CancellationToken CancellationToken { get; init; } = CancellationToken.None;

    /// <summary>
    /// Reads the same UseSubscription flag that controls ForceDirectRead in GetSamplesAsync, so
    /// subscribing and direct reads stay consistent for one connector.
    /// </summary>
    public bool EnableSubscription => Connector.UseSubscription;

    public object? GetService(Type serviceType)
    {
        return ServiceProvider.GetService(serviceType);
    }
}
