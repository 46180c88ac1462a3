using System;
using System.Globalization;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;

namespace Lordetro.Em2s.Application.DataConnectors.Json.Providers.Http.Requests;

/// <summary>
/// Writes the acquisition window as Unix time, in seconds or milliseconds since 1970-01-01.
/// </summary>
[DataContract(Name = "UnixTimeFormattedRequestPatternParameters", Namespace = Constants.Em2sApplicationNamespace)]
[LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.UnixTimeFormattedRequestPatternParameters))]
public class UnixTimeFormattedRequestPatternParameters : DefaultRequestParametersResolverBase
{
    [DataMember(Name = "UseMilliseconds"), ConfigurationPersistable]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.UseMilliseconds))]
    public bool UseMilliseconds { get; set; }

    protected override string FormatTime(DateTime time)
    {
        // The window is taken as UTC, e.g. 1970-01-02T00:00:00 gives 86400, or 86400000 with
        // milliseconds.
        var elapsed = time - DateTime.UnixEpoch;
        var unixTime = UseMilliseconds ? (long)elapsed.TotalMilliseconds : (long)elapsed.TotalSeconds;
        return unixTime.ToString(CultureInfo.InvariantCulture);
    }
}
