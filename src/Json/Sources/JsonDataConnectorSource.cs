using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.DataAnnotations;

using FendaVia.Em2s.TimeSeries;
using Lordetro.Em2s.Application.DataConnectors.Json.JsonDataDecoders.TimeSeriesDecoders;

namespace Lordetro.Em2s.Application.DataConnectors.Json.Sources
{
    /// <summary>
    /// The Json data source used to specifiy how the connector should aquire its data.
    /// </summary>
    [DataContract(Name = "GenericDataConnectorSource", Namespace = ApplicationNamespaces.ApplicationNamespace)]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.GenericDataConnectorSource))]
    public class JsonDataConnectorSource : TimeSeriesDataConnectorSource<double>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="JsonDataConnectorSource" /> class.
        /// </summary>
        public JsonDataConnectorSource()
        {
            // Created here so the DataConnector property never dereferences a null reference on a
            // new source.
            DataConnectorReference = new EntityReference<JsonDataConnector>();
        }

        /// <summary>
        /// Gets or sets the query parameters.
        /// </summary>
        /// <value>The connector query parameters.</value>
        [DataMember(Name = "Parameters")]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.Parameters))]
        public Collection<JsonConnectorQueryParameter> Parameters { get; set; }

        /// <summary>
        /// Gets or sets the selected value path name (only one je to be selected, this one will be take into account by the generic data connector to acquire a value from the json response)
        /// </summary>
        [DataMember(Name = "SelectedValuePath")]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.SelectedValuePath))]
        public string SelectedValuePath { get; set; }

        /// <summary>
        /// Gets or sets the data connector.
        /// </summary>
        /// <value>The data connector.</value>
        public JsonDataConnector DataConnector
        {
            // The connector is stored through DataConnectorReference, which is the member that is
            // serialized and persisted; this property is only a view over it.
            get { return this.DataConnectorReference.Instance; }
            set { this.DataConnectorReference.Instance = value; }
        }

        /// <summary>
        /// Lets the base class reach the connector through the same reference.
        /// </summary>
        protected override FendaVia.Em2s.DataConnector DataConnectorCore => DataConnector;

        /// <summary>
        /// Gets or sets the reference to the data connector.
        /// </summary>
        /// <value>The reference to the data connector.</value>
        /// <remarks>Required for configuring, cloning and patching entity reference objects. </remarks>
        [DataMember(Name = "DataConnector")]
        [ConfigurationPersistable]
        [EntityReferenceRequired]
        [LocalizableDisplayName(typeof(JsonDataConnectorResources),
            nameof(JsonDataConnectorResources.GenericDataConnectorReference))]
        private EntityReference<JsonDataConnector> DataConnectorReference { get; set; }
    }
}
