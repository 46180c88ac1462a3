/*
 * Holds one persisted key and value pair that HttpJsonProvider adds to its client's default
 * headers before the authorization is applied and before any request is sent.
 */
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;

namespace Lordetro.Em2s.Application.DataConnectors.Json.Providers.Http;

/// <summary>
/// A header added to every request of the provider.
/// </summary>
[DataContract(Name = "HttpRequestHeader", Namespace = Constants.Em2sApplicationNamespace)]
[LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.JsonConnectorRequestHeader))]
public class HttpRequestHeader
{
    /// <summary>
    /// The key goes to HttpHeaders.Add. An invalid name, or a content header name such as
    /// Content-Type, makes that call throw. The provider then logs the error, and no source gets a
    /// result.
    /// </summary>
    [DataMember(Name = "Key"), ConfigurationPersistable]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.GenericConnectorKeyParameter))]
    public string Key { get; set; }

    /// <summary>
    /// A null value is passed on as it stands.
    /// </summary>
    [DataMember(Name = "Value"), ConfigurationPersistable]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.GenericConnectorValueParameter))]
    public string Value { get; set; }
}
