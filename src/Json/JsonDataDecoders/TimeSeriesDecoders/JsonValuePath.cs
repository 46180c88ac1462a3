/*
 * Configures one named series. Path is a JSON path run against the filtered token to select that
 * series' values, and Name labels it. The decoder skips any entry where either is null. The same
 * instance is returned with its samples, so results can be matched back to their configuration.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;

namespace Lordetro.Em2s.Application.DataConnectors.Json.JsonDataDecoders.TimeSeriesDecoders;

[DataContract(Name = "JsonValuePath", Namespace = Constants.Em2sApplicationNamespace)]
[LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.JsonValuePath))]
public class JsonValuePath
{
    [DataMember(Name = "Name"), Required, ConfigurationPersistable]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.Name))]
    public string Name { get; set; }

    [DataMember(Name = "Path"), Required, ConfigurationPersistable]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.Path))]
    public string Path { get; set; }
}
