/*
 * Acquires double time series samples by asking the configured Provider for raw JSON for all
 * sources and decoding each source's JSON with DataDecoder. It then keeps only the samples for the
 * value path chosen on that source. A source with no provider result, or whose decoding throws, is
 * reported to the context, and the other sources still run. A value path that cannot be resolved
 * is only logged, and that source adds nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.Extensions.Logging;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using ApplicationNamespaces = FendaVia.Em2s.ApplicationNamespaces;
using Lordetro.Em2s.Application.DataConnectors.Json.JsonDataDecoders.TimeSeriesDecoders;
using Lordetro.Em2s.Application.DataConnectors.Json.Providers;
using Lordetro.Em2s.Application.DataConnectors.Json.Sources;

namespace Lordetro.Em2s.Application.DataConnectors.Json
{
    /// <summary>
    /// This data connector enables an EM2S entity to acquire time series samples from data we get from some json format.
    /// </summary>
    /// <seealso cref="FendaVia.Em2s.DataConnector" />
    [DataContract(Name = "JsonDataConnector", Namespace = ApplicationNamespaces.ApplicationNamespace)]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.JsonDataConnector))]
    public class JsonDataConnector : FendaVia.Em2s.DataConnector
    {
        /// <summary>
        /// Gets or sets the data provider (how to get data).
        /// </summary>
        /// <value>The data provider.</value>
        [Required]
        [DataMember(Name = "Provider")]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.GenericDataConnectorProvider))]
        public JsonDataProviderBase Provider { get; set; }

        /// <summary>
        /// Gets or sets the data decoder (how decode received data).
        /// </summary>
        /// <value>The data decoder.</value>
        [Required]
        [DataMember(Name = "DataDecoder")]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.DataDecoder))]
        public JsonTimeSeriesDataDecoderBase DataDecoder { get; set; }

        /// <summary>
        /// Called when acquiring data.
        /// </summary>
        /// <param name="context">The acquisition context.</param>
        /// <returns>The acquired data samples.</returns>
        protected override IReadOnlyList<DataConnectorAcquiredDataSamples> OnAcquire(IDataConnectorAcquisitionContext context)
        {
            var logger = context.GetService<ILogger<JsonDataConnector>>();
            var acquisitionResults = new List<DataConnectorAcquiredDataSamples>();
            // The async provider call is run to completion here, blocking the caller. One call
            // fetches the results for every source before the loop starts.
            var providerResults = AsyncHelper.RunSynchronously(() => Provider.AcquireAsync(context));
            // The loop runs over the context's sources, so provider results for sources not in the
            // context are ignored.
            foreach (var source in context.Sources.Select(s => s.Source))
            {
                // Check if we received results for a specific source
                var providerResult = providerResults.SingleOrDefault(result => result.Source == source);
                // The lookup above is outside the try, so a provider that returns two results for
                // one source makes SingleOrDefault throw and ends the whole acquisition.
                if (providerResult is null)
                {
                    context.ReportError($"No results for the '{source.TimeSeries.Name}' time series (Id:{source.TimeSeries.Id}, Mnemonic:{source.TimeSeries.Mnemonic})");
                    continue;
                }

                try
                {
                    // The decoder yields one entry per JSON value path; only one of them is used
                    // below.
                    var decodedValue = DataDecoder.DecodeTimeSeriesDataSamples
                        (new JsonTimeSeriesDataContext(context, providerResult.Data));
                    var valuePathResult = ValuePathResult(providerResult.Source, decodedValue, logger);
                    // A null result makes the comparison false, so an unresolved path and an empty
                    // sample list both add nothing for this source.
                    if (valuePathResult?.DataSamples.Count > 0)
                    {
                        // The double cast through object throws InvalidCastException for a
                        // non-double series; the catch below reports it against that series.
                        acquisitionResults.Add(DataConnectorAcquiredDataSamples.Create<double>((TimeSeriesBase<double>)(object)source.TimeSeries, valuePathResult.DataSamples));
                    }
                }
                catch (Exception ex)
                {
                    // Errors from decoding, path lookup or the cast are reported per series, so
                    // one bad source does not stop the rest.
                    context.ReportError(source.TimeSeries, ex);
                }
            }

            return acquisitionResults;
        }

        private JsonValuePathAcquiredDataSamples ValuePathResult(IDataConnectorTimeSeriesSource source,
            IReadOnlyList<JsonValuePathAcquiredDataSamples> jsonPathsValues, ILogger<JsonDataConnector> logger)
        {
            var sourceValuePath = SourceValuePath(source, logger);
            // The first match by name wins. For example, a SelectedValuePath of "temperature"
            // against decoded paths "pressure" and "temperature" picks the second.
            var result = jsonPathsValues.FirstOrDefault(path => path.ValuePath.Name == sourceValuePath);

            if (result == null)
            {
                // This is only logged, not reported to the acquisition context.
                logger.LogError("The source " + source.TimeSeries.Name + " json value selected is not found in the Provider json path list: " + sourceValuePath);
            }

            return result;
        }

        private string SourceValuePath(IDataConnectorTimeSeriesSource source, ILogger<JsonDataConnector> logger)
        {
            // A source that is not a JsonDataConnectorSource gives an empty path, which only
            // matches a decoded path whose name is empty.
            var jsonDataConnectorSource = source as JsonDataConnectorSource;
            if (jsonDataConnectorSource == null)
            {
                logger.LogWarning("The source " + source.TimeSeries.Name + " is not a Json Data Connector Source");
                return string.Empty;
            }

            // Only null is caught here; an empty SelectedValuePath is returned unchanged.
            if (jsonDataConnectorSource.SelectedValuePath == null)
            {
                logger.LogWarning("The source " + source.TimeSeries.Name + " do not have a configured json selected value path");
                return string.Empty;
            }

            return jsonDataConnectorSource.SelectedValuePath;
        }
    }
}
