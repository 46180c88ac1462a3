using System.Runtime.Serialization;
using FendaVia.Em2s;

namespace Lordetro.Em2s.Application.DataConnectors.Json.Providers.Http;

/// <summary>
/// The HTTP method of the provider's requests; Post and Put send the request body.
/// </summary>
[DataContract(Name = "HttpRequestMethod", Namespace = Constants.Em2sApplicationNamespace)]
public enum HttpRequestMethod
{
    [EnumMember]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.GetRequestMethod))]
    Get,

    [EnumMember]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.PostRequestMethod))]
    Post,

    [EnumMember]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.PutRequestMethod))]
    Put,
}
