using System;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using Lordetro.Em2s.Application.DataConnectors.Json.Sources;

namespace Lordetro.Em2s.Application.DataConnectors.Json.Providers.Http.Requests;

/// <summary>
/// Fills the request URL and body for one source: {StartTime} and {EndTime} become the source's
/// acquisition window, and the source's query parameters are appended to the URL.
/// </summary>
[DataContract(Name = "DefaultRequestParametersResolver", Namespace = Constants.Em2sApplicationNamespace)]
[LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.DefaultRequestParametersResolver))]
public class DefaultRequestParametersResolverBase
{
    private const string StartTimePattern = "{StartTime}";
    private const string EndTimePattern = "{EndTime}";

    public virtual string ResolveUrl(string url, IDataConnectorAcquisitionSource source)
    {
        var resolvedUrl = ReplacePatterns(url, source);
        var parameters = (source.Source as JsonDataConnectorSource)?.Parameters;
        if (parameters is null || parameters.Count == 0)
        {
            return resolvedUrl;
        }

        // Tokens and values are escaped, e.g. Token "site id" and Value "A&B" give "site%20id=A%26B".
        var query = string.Join("&", parameters.Select(p => Uri.EscapeDataString(p.Token) + "=" + Uri.EscapeDataString(p.Value ?? string.Empty)));
        return resolvedUrl + (resolvedUrl.Contains('?') ? "&" : "?") + query;
    }

    public virtual string ResolveBody(string body, IDataConnectorAcquisitionSource source) => ReplacePatterns(body, source);

    /// <summary>
    /// ISO 8601 without zone, e.g. 2026-12-01T10:00:00.
    /// </summary>
    protected virtual string FormatTime(DateTime time) => time.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

    private string ReplacePatterns(string text, IDataConnectorAcquisitionSource source)
    {
        return text
            .Replace(StartTimePattern, FormatTime(source.StartTime))
            .Replace(EndTimePattern, FormatTime(source.EndTime));
    }
}
