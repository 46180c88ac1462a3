using Lordetro.Em2s.Application.DataConnectors.Json;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s;
using System.Runtime.Serialization;

namespace Lordetro.Em2s.Application.DataConnectors.Json.Sources
{
    /// <summary>
    /// Represents a json connector query string parameter.
    /// </summary>
    [DataContract(Name = "JsonConnectorQueryParameter", Namespace = ApplicationNamespaces.ApplicationNamespace)]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.JsonConnectorQueryParameter))]
    public class JsonConnectorQueryParameter
    {
        /// <summary>
        /// Gets or sets the token (name) of the query parameter.
        /// </summary>
        /// <value>The token of the query parameter.</value>
        [DataMember(Name = "Token")]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.JsonConnectorTokenParameter))]
        public string Token { get; set; }

        /// <summary>
        /// Gets or sets the value of the query parameter.
        /// </summary>
        /// <value>The query parameter value.</value>
        [DataMember(Name = "Value")]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.GenericConnectorValueParameter))]
        public string Value { get; set; }
    }
}
