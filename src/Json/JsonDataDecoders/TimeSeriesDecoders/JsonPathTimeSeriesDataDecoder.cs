/*
 * Reads a JSON body, narrows it with FilterJsonPath, then selects a list of timestamps and, for
 * each configured value path, a parallel list of values. Timestamps and values are paired by
 * position into double samples. Each usable JsonValuePath gets one result entry. When a path's
 * value count differs from the timestamp count, its entry holds an empty sample list instead of
 * being dropped. CreateDataSamples decodes every timestamp through TimeDecoder and skips pairs
 * whose time or number cannot be parsed. JSON syntax errors become JsonDataFormatException; other
 * exceptions are logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using Lordetro.Em2s.Application.DataConnectors.Extensions;
using Lordetro.Em2s.Application.DataConnectors.Json;
using Lordetro.Em2s.Application.DataConnectors.Json.JsonDataDecoders.TimeDecoder;

namespace Lordetro.Em2s.Application.DataConnectors.Json.JsonDataDecoders.TimeSeriesDecoders;

[DataContract(Name = "JsonPathTimeSeriesDataDecoder", Namespace = Constants.Em2sApplicationNamespace)]
[LocalizableDisplayName(typeof(JsonDataConnectorResources),
    nameof(JsonDataConnectorResources.JsonPathTimeSeriesDataDecoder))]
public class JsonPathTimeSeriesDataDecoder : JsonTimeSeriesDataDecoderBase
{
    /// <summary>
    /// Evaluated against the filtered token, not the document root. It is expected to match one
    /// token per sample.
    /// </summary>
    [DataMember(Name = "TimestampJsonPath"), Required, ConfigurationPersistable]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.TimestampJsonPath))]
    public string TimestampJsonPath { get; set; }

    /// <summary>
    /// Entries with a null Path or Name are skipped without any log entry.
    /// </summary>
    [DataMember(Name = "ValueJsonPaths"), Required, ConfigurationPersistable]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.ValueJsonPaths))]
    public Collection<JsonValuePath> ValueJsonPaths { get; set; }

    /// <summary>
    /// SelectToken throws a JsonException if this path matches more than one token, and the general
    /// catch below rethrows it.
    /// </summary>
    [DataMember(Name = "FilterJsonPath"), Required, ConfigurationPersistable]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.FilterJsonPath))]
    public string FilterJsonPath { get; set; }

    /// <summary>
    /// A null result from this decoder drops only that one sample.
    /// </summary>
    [DataMember(Name = "TimeDecoder"), Required, ConfigurationPersistable]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.TimeDecoder))]
    public JsonResultTimeDecoder TimeDecoder { get; set; }


    public override IReadOnlyList<JsonValuePathAcquiredDataSamples> DecodeTimeSeriesDataSamples(
        JsonTimeSeriesDataContext context)
    {
        ValidationHelper.IsNotNull(context);
        ValidationHelper.IsNotNull(context.Service);
        ValidationHelper.IsNotNull(context.JsonResult);

        var logger = context.Service.GetService<ILogger<JsonPathTimeSeriesDataDecoder>>();

        var results = new List<JsonValuePathAcquiredDataSamples>();

        string jsonContent = string.Empty;

        try
        {
            // Assigned before parsing so that both catch blocks can include the body in their
            // messages.
            jsonContent = context.JsonResult.Value();

            logger.LogInformation($"{jsonContent}");

            // DateParseHandling.None keeps date-like strings as raw text, so TimeDecoder sees the
            // original characters rather than a DateTime that Newtonsoft has reformatted.
            var jobject = JsonConvert.DeserializeObject<JObject>(jsonContent, new JsonSerializerSettings
            {
                DateParseHandling = DateParseHandling.None
            });

            logger.LogInformation("Filter json with " + FilterJsonPath);
            // DeserializeObject returns null for an empty body or the literal null, and the ?.
            // turns that into a null token.
            var filteredJsonToken = jobject?.SelectToken(FilterJsonPath);

            // An empty or null body, or a token with no children, such as a scalar, counts as no
            // result, and the method returns an empty list with no per-path entries.
            if (filteredJsonToken is null || !filteredJsonToken.HasValues)
            {
                logger.LogError("Filter json with " + FilterJsonPath + " give no token result");

                return Array.Empty<JsonValuePathAcquiredDataSamples>();
            }

            logger.LogInformation("Get timestamps from json filtered token with " + TimestampJsonPath);
            // SelectTokens is lazy, so each Count() and the later ToList run the path again over
            // the same token.
            var timestamps = filteredJsonToken.SelectTokens(TimestampJsonPath);
            logger.LogInformation($"Found {timestamps.Count()} timestamps");

            foreach (var valuePath in ValueJsonPaths.Where(v => v.Path is not null && v.Name is not null))
            {
                logger.LogInformation("Get Value from json filtered token with " + valuePath.Path);

                var values = filteredJsonToken.SelectTokens(valuePath.Path);
                logger.LogInformation($"Found {values.Count()} for {valuePath.Path}");

                // Pairing is by index, so the counts must match. For example, 5 timestamps and 4
                // values give this path an empty sample list.
                if (timestamps is null || values is null || timestamps.Count() != values.Count())
                {
                    logger.LogWarning(
                        "Timestamps and values where not retrieved correctly. Create result with no data samples");
                    results.Add(new JsonValuePathAcquiredDataSamples(valuePath,
                        Array.Empty<DataConnectorAcquiredDataSample<double>>()));
                    continue;
                }

                results.Add(new JsonValuePathAcquiredDataSamples(valuePath,
                    CreateDataSamples(context.Service, timestamps, values, logger)));
            }

            return results;
        }
        catch (JsonReaderException rex)
        {
            // The structured log and the thrown message both carry the full body, and the reader
            // exception is kept as the inner exception.
            logger.LogError(rex, "Error while parsing the json content : '{JsonContent}'", jsonContent);
            throw new JsonDataFormatException("Error while parsing the json content : '" + jsonContent + "'", rex);
        }
        catch (Exception ex)
        {
            // Only the message is logged here; the bare throw keeps the original stack trace.
            logger.LogError(ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Relies on the caller having checked that both sequences have the same count, because values
    /// are read at the same index as timestamps.
    /// </summary>
    private IReadOnlyList<DataConnectorAcquiredDataSample<double>> CreateDataSamples(
        FendaVia.Em2s.IServiceProvider service,
        IEnumerable<JToken> timestamps,
        IEnumerable<JToken> values,
        ILogger<JsonPathTimeSeriesDataDecoder> logger)
    {
        var result = new List<DataConnectorAcquiredDataSample<double>>();

        // Materialized so that both lists can be indexed, since the path queries are lazy.
        var timestampsList = timestamps.ToList();
        var valuesList = values.ToList();

        for (var i = 0; i < timestampsList.Count; i++)
        {
            // Value<string>() converts JSON numbers with the invariant culture, so a numeric epoch
            // such as 1700000000 reaches EpochTimeDecoder as "1700000000". A JSON null gives null
            // and the pair is skipped.
            var strTime = timestampsList[i].Value<string>();
            var strValue = valuesList[i].Value<string>();

            if (strTime is null)
            {
                continue;
            }

            var time = TimeDecoder.Decode(new JsonTimeDecoderContext(service, strTime))
                .ToUnspecifiedKind();

            // NumberStyles.Number accepts signs, a decimal point and thousands separators but no
            // exponent. So "1,234.5" parses as 1234.5, while "1e3" fails.
            var parsedNumber = double.TryParse(strValue, NumberStyles.Number,
                CultureInfo.InvariantCulture, out var number);

            // The time is checked before the number, so a pair where both are bad logs only the
            // date warning.
            if (!time.HasValue)
            {
                logger.LogWarning("unable to create a data sample with date " + strTime + " ");
                continue;
            }

            if (!parsedNumber)
            {
                logger.LogWarning("unable to create a data sample with double value " + strValue);
                continue;
            }

            result.Add(new DataConnectorAcquiredDataSample<double>(DateTimeHelper.RoundToSeconds(time.Value), number));
        }

        return result;
    }
}
