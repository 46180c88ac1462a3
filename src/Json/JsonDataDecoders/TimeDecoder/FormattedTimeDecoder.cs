/*
 * Parses a date string against the exact pattern in TimeFormat using the invariant culture. When
 * the pattern is empty or the text does not match, it logs an error and returns null. The logger
 * is resolved from the context's Service, so the context, its Service and a non-blank StringDate
 * are checked first.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Runtime.Serialization;
using Microsoft.Extensions.Logging;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;

namespace Lordetro.Em2s.Application.DataConnectors.Json.JsonDataDecoders.TimeDecoder;

[DataContract(Name = "FormattedTimeDecoder", Namespace = Constants.Em2sApplicationNamespace)]
[LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.FormattedTimeDecoder))]
public class FormattedTimeDecoder : JsonResultTimeDecoder
{
    [DataMember(Name = "TimeFormat"), Required, ConfigurationPersistable]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.TimeDecoder))]
    public string TimeFormat { get; set; }

    public override DateTime? Decode(JsonTimeDecoderContext context)
    {
        ValidationHelper.IsNotNull(context);
        ValidationHelper.IsNotNull(context.Service);
        ValidationHelper.IsNotNullOrWhiteSpace(context.StringDate);

        var logger = context.Service.GetService<ILogger<FormattedTimeDecoder>>();

        // Null and "" are caught here, but a whitespace-only pattern goes on to TryParseExact and
        // simply fails to match.
        if (string.IsNullOrEmpty(TimeFormat))
        {
            logger.LogError($"Unable to parse date, The time format should not be an empty string. Returning a null value.");
            return null;
        }

        // Because of AdjustToUniversal, an offset in the text is converted. For example, 10:00
        // with +02:00 yields 08:00 with Kind Utc.
        if (DateTime.TryParseExact(context.StringDate, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var parsedDate))
        {
            // The log uses its own fixed display pattern, whatever TimeFormat is.
            logger.LogDebug($"Date parsed {context.StringDate} to: {parsedDate:yyyy-MMM-dd hh:mm:ss}");

            return parsedDate;
        }

        logger.LogError($"Unable to parse date {context.StringDate} with this time format {TimeFormat} returning null value");
        return null;
    }
}
