/*
 * A persisted gateway data connector whose configured provider does the actual reading.
 * InitializeAsync gives the provider an initialization context built from the caller's context and
 * logger. OnAcquire wraps each acquisition request in a DataReadQuery and waits on the provider's
 * samples. On save, a missing subscriber identifier is filled in once from the application name,
 * connector name and Id, so later saves keep the same value.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Microsoft.Extensions.Logging;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Runtime;
namespace Lordetro.Em2s.Application.DataConnectors.Gateway;

[DataContract(Name = "GatewayDataConnector", Namespace = "http://schemas.lordetro.com/em2s/application/1.0.0")]
[LocalizableDisplayName(typeof(DataConnectoresResources), nameof(DataConnectoresResources.GatewayDataConnector))]
public class GatewayDataConnector : FendaVia.Em2s.DataConnector
{
    [DataMember(Name = nameof(Provider))]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(DataConnectoresResources), nameof(DataConnectoresResources.GatewayDataProviderProperty))]
    [Required]
    public GatewayDataProviderBase Provider { get; set; }

    [DataMember(Name = nameof(UseSubscription))]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(DataConnectoresResources), nameof(DataConnectoresResources.UseSubscription))]
    public bool UseSubscription { get; set; } = true;

    [DataMember(Name = nameof(GatewayConnectorName))]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(DataConnectoresResources), nameof(DataConnectoresResources.GatewayConnectorName))]
    [Required(AllowEmptyStrings = false)]
    public string GatewayConnectorName { get; set; }

    [DataMember(Name = nameof(SubscriberIdentifier))]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(DataConnectoresResources), nameof(DataConnectoresResources.SubscriberIdentifier))]
    [Required(AllowEmptyStrings = false)]
    public string SubscriberIdentifier { get; set; }

    public async Task InitializeAsync(
        GatewayDataConnectorInitializationContext context)
    {
        context.Logger.LogDebug("Initializing Gateway Data Connector {GatewayConnectorName} with UseSubscription: {EnableSubscription}...", GatewayConnectorName, UseSubscription);

        // The caller's cancellation token is copied onto the provider context, so provider
        // initialization works to the same deadline.
        await Provider.Initialize(new GatewayDataProviderInitializationContext(context, this, context.Logger) { CancellationToken = context.CancellationToken });
    }

    protected override IReadOnlyList<DataConnectorAcquiredDataSamples> OnAcquire(IDataConnectorAcquisitionContext context)
    {
        // OnAcquire is synchronous, so the provider's async read runs through
        // AsyncHelper.RunSynchronously and its result is returned directly.
        return AsyncHelper.RunSynchronously(()
            => Provider.GetSamplesAsync(new DataReadQuery
            {
                DataConnector = this,
                Connector = GatewayConnectorName,
                AcquisitionContext = context
            }));
    }

    protected override void OnSave(IEntitySavingContext context)
    {
        // The base save runs before the identifier check. Only a null or empty value is replaced,
        // so an identifier set by hand or by an earlier save is not overwritten here.
        base.OnSave(context);

        if (string.IsNullOrEmpty(SubscriberIdentifier))
        {
            SubscriberIdentifier = GenerateSubscriberIdentifier(context);
        }
    }

    private string GenerateSubscriberIdentifier(FendaVia.Em2s.IServiceProvider context)
    {
        var runtimeApplicationInformation = context.GetService<IRuntimeApplicationInformation>();

        var safeConnectorName = GatewayDataConnectorHelper.ReplaceUnsupportedCharacters(Name);
        // Takes the first eight characters of Id formatted with "N". With the application name
        // "Plant A" and connector name "Line-1", the result looks like Plant_A_Line_1_3f2a9c1b.
        var dataConnectorId = this.Id.ToString("N")[..8];
        return $"{GatewayDataConnectorHelper.ReplaceUnsupportedCharacters(runtimeApplicationInformation.ApplicationName)}_{safeConnectorName}_{dataConnectorId}";
    }
}
