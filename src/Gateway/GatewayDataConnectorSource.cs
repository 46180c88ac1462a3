/*
 * Binds a double-valued time series source to a gateway connector and to the measure it reads. The
 * connector is stored through a private entity reference that is serialized under the name
 * DataConnector. The public DataConnector property and DataConnectorCore both read and write
 * through that reference.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.DataAnnotations;
using FendaVia.Em2s.TimeSeries;
using Lordetro.Em2s.Gateway.DataRead;


namespace Lordetro.Em2s.Application.DataConnectors.Gateway;

[DataContract(Name = "GatewayDataConnectorSource", Namespace = "http://schemas.lordetro.com/em2s/application/1.0.0")]
[LocalizableDisplayName(typeof(DataConnectoresResources), nameof(DataConnectoresResources.GatewayDataConnectorSource))]
public class GatewayDataConnectorSource : TimeSeriesDataConnectorSource<double>
{
    public GatewayDataConnectorSource()
    {
        // The reference must exist before the DataConnector property is used, because its getter
        // and setter go straight to the reference's Instance.
        DataConnectorReference = new(false);
    }

    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(DataConnectoresResources), nameof(DataConnectoresResources.MeasureIdentifier))]
    [Required(AllowEmptyStrings = false)]
    public string MeasureIdentifier { get; set; }

    public GatewayDataConnector DataConnector
    {
        get { return DataConnectorReference.Instance; }
        set { DataConnectorReference.Instance = value; }
    }

    protected override FendaVia.Em2s.DataConnector DataConnectorCore => DataConnector;

    [DataMember(Name = nameof(DataConnector))]
    [ConfigurationPersistable]
    [EntityReferenceRequired]
    [LocalizableDisplayName(typeof(DataConnectoresResources), nameof(DataConnectoresResources.DataConnector))]
    private EntityReference<GatewayDataConnector> DataConnectorReference { get; set; }

    public MeasureDto GetMeasureDto()
    {
        // A new MeasureDto is built from the current MeasureIdentifier on each call.
        return new MeasureDto(MeasureIdentifier);
    }
}
