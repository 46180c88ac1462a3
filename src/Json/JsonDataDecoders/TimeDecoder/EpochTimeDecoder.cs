/*
 * Turns a whole-number string into a DateTime by adding it to TimeOrigin as seconds, or as
 * milliseconds when IsMilliseconds is set. TimeOrigin defaults to DateTime.UnixEpoch. Text that is
 * not a valid long yields null rather than an exception.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Microsoft.Extensions.Logging;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;

namespace Lordetro.Em2s.Application.DataConnectors.Json.JsonDataDecoders.TimeDecoder;

[DataContract(Name = "UnixTimeDecoder", Namespace = Constants.Em2sApplicationNamespace)]
[LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.UnixTimeDecoder))]
public class EpochTimeDecoder : JsonResultTimeDecoder
{
    [DataMember(Name = "IsMilliseconds"), ConfigurationPersistable]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.IsMilliseconds))]
    public bool IsMilliseconds { get; set; }

    public override DateTime? Decode(JsonTimeDecoderContext context)
    {
        // The default integer parse rejects a decimal point, so "1700000000.5" or a null
        // StringDate returns null.
        if (long.TryParse(context.StringDate, out var unixTime))
        {
            return ParseUnixTime(unixTime, IsMilliseconds);
        }

        return null;
    }

    private DateTime ParseUnixTime(long unixTime, bool isMilliseconds)
    {
        // With the default origin, 90 becomes 00:01:30 on 1970-01-01 in seconds mode and
        // 00:00:00.090 in milliseconds mode. A count that pushes past DateTime's range throws
        // ArgumentOutOfRangeException.
        return !isMilliseconds ? TimeOrigin.AddSeconds(unixTime) : TimeOrigin.AddMilliseconds(unixTime);
    }

    [DataMember(Name = "TimeOrigin"), Required, ConfigurationPersistable]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.TimeOrigin))]
    public DateTime TimeOrigin { get; set; } = DateTime.UnixEpoch;
}
