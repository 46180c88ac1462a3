/*
 * Registers form metadata for the data connector types, their data providers, their sources and
 * their fault alarm settings with an IFormMetadataService. For each type the metadata says which
 * properties a form shows, requires, makes read-only or hides, and how they are grouped into named
 * sections. All the work happens in one Configure call, which runs one ForType chain per type.
 * Each chain starts from an AllFieldsBehavior value and then lists individual properties. The
 * injected feature manager is read once in that call, so the message bus registrations are added
 * only if the "MessageBus" flag is on when Configure runs.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Connectors.Database;
using FendaVia.Em2s.Connectors.Database.Connection;
using FendaVia.Em2s.Connectors.Database.DataProvider;
using FendaVia.Em2s.Connectors.Em2sWebApi;
using FendaVia.Em2s.Connectors.MessageBus;
using FendaVia.Em2s.Connectors.MessageBus.RabbitMq;
using FendaVia.Em2s.Connectors.Opc.HDA;
using FendaVia.Em2s.Connectors.Opc.UA;
using FendaVia.Em2s.Connectors.TextFile;
using FendaVia.Em2s.TimeSeries;
using Lordetro.Em2s.Application.DataConnectors.Gateway;
using Lordetro.Em2s.Application.DataConnectors.Json;
using Lordetro.Em2s.Application.DataConnectors.Json.JsonDataDecoders.TimeSeriesDecoders;
using Microsoft.FeatureManagement;
using Lordetro.Em2s.Configuration.Services;

namespace Lordetro.Em2s.Application.DataConnectors.Configuration;

/// <summary>
/// Implements IFormMetadataBuilder. Its only state is the feature manager, which Configure uses to
/// decide whether the message bus types are registered.
/// </summary>
internal class DataConnectorFormMetadataBuilder : IFormMetadataBuilder
{
    /// <summary>
    /// Queried only for the "MessageBus" flag near the end of Configure.
    /// </summary>
    private readonly IFeatureManager featureManager;

    public DataConnectorFormMetadataBuilder(IFeatureManager featureManager)
    {
        this.featureManager = featureManager;
    }
    /// <summary>
    /// Runs its registrations in sequence on the service. Every type is registered on every call
    /// except the three message bus types at the end, which depend on the feature flag.
    /// </summary>
    public void Configure(IFormMetadataService service)
    {
        // Fault alarm settings start from DisableAll and then show exactly six properties:
        // enablement, delay, name, description, group and level.
        service.ForType<FendaVia.Em2s.ConnectorFaultAlarms>(AllFieldsBehavior.DisableAll)
           .Show(p => p.EnableAlarmGeneration)
           .Show(p => p.AlarmGenerationDelay)
           .Show(p => p.Name)
           .Show(p => p.Description)
           .Show(p => p.AlarmGroup)
           .Show(p => p.AlarmLevel);

        // The base Connector type keeps EnableAll and hides only the execution fault time series.
        service.ForType<FendaVia.Em2s.Connector>(AllFieldsBehavior.EnableAll)
            .Hide(p => p.ExecutionFaultTimeSeries);

        // The JSON connector shows provider, decoder, scheduler, both acquisition windows, time
        // zone, offset and the two missing-data periods. Unlike the connectors further down, it
        // uses no sections and marks no field required.
        service.ForType<JsonDataConnector>(AllFieldsBehavior.EnableAll)
           .Show(p => p.Provider)
           .Show(p => p.DataDecoder)
           .Show(p => p.Scheduler)
           .Show(p => p.PredictiveAcquisitionWindow)
           .Show(p => p.ReacquisitionWindow)
           .Show(p => p.SystemTimeZone)
           .Show(p => p.TimeOffset)
           .Show(p => p.WarningPeriodMissingData)
           .Show(p => p.ErrorPeriodMissingData);

        // DataConnector gets AsDropDownList as its only call after ForType and has no per-property
        // settings.
        service.ForType<FendaVia.Em2s.DataConnector>(AllFieldsBehavior.EnableAll)
            .AsDropDownList();

        // Name is required at the top level. The connection section requires the provider and
        // backup path, and the file section requires pattern, date-time column, start line and
        // separator, while DateTimeFormat stays optional. The advanced section is opened and
        // closed with nothing between.
        service.ForType<TextFileDataConnector>(AllFieldsBehavior.EnableAll)
            .ShowRequired(p => p.Name)
            .Show(p => p.Description)
            .Show(p => p.Mnemonic)
            .Show(p => p.Parent)

            .BeginSection(FormMetadataResources.ConnectionInformations)
                .ShowRequired(p => p.Provider)
                .ShowRequired(p => p.BackupPath)
                .Show(p => p.BackupRetentionRange)
            .EndSection()

            .BeginSection(FormMetadataResources.AcquisitionManagement)
                .Show(p => p.Scheduler)
                .Show(p => p.FirstAcquisitionStrategy)
                .Show(p => p.ReacquisitionWindow)
                .Show(p => p.PredictiveAcquisitionWindow)
                .Show(p => p.WarningPeriodMissingData)
                .Show(p => p.ErrorPeriodMissingData)
            .EndGroup()

            .BeginSection(FormMetadataResources.FileInformations)
                .ShowRequired(p => p.Pattern)
                .ShowRequired(p => p.DateTimeColumnNumber)
                .ShowRequired(p => p.StartLine)
                .Show(p => p.DateTimeFormat)
                .ShowRequired(p => p.DataSeparator)
            .EndSection()

            .BeginSection(FormMetadataResources.TimeManagement)
                .Show(p => p.SystemTimeZone)
                .Show(p => p.TimeOffset)
            .EndSection()

            .BeginAdvancedSection()
            .EndAdvancedSection();

        // Adds only a mnemonic section holding the mnemonic and value column numbers, and neither
        // is marked required.
        service.ForType<TextFileDataConnectorWithMnemonic>(AllFieldsBehavior.EnableAll)
            .BeginSection(FormMetadataResources.MnemonicInformations)
                .Show(p => p.MnemonicColumnNumber)
                .Show(p => p.ValueColumnNumber)
            .EndSection();

        // Follows the same top-level and section layout as the text file connector but has no file
        // section. BaseAddress is its single required connection field.
        service.ForType<Em2sWebApiDataConnector>(AllFieldsBehavior.EnableAll)
            .ShowRequired(p => p.Name)
            .Show(p => p.Description)
            .Show(p => p.Mnemonic)
            .Show(p => p.Parent)

            .BeginSection(FormMetadataResources.ConnectionInformations)
                .ShowRequired(p => p.BaseAddress)
            .EndSection()

            .BeginSection(FormMetadataResources.AcquisitionManagement)
                .Show(p => p.Scheduler)
                .Show(p => p.FirstAcquisitionStrategy)
                .Show(p => p.ReacquisitionWindow)
                .Show(p => p.PredictiveAcquisitionWindow)
                .Show(p => p.WarningPeriodMissingData)
                .Show(p => p.ErrorPeriodMissingData)
            .EndGroup()

            .BeginSection(FormMetadataResources.TimeManagement)
                .Show(p => p.SystemTimeZone)
                .Show(p => p.TimeOffset)
            .EndSection();

        // In its connection section, the OPC HDA connector requires both the data provider and
        // TreatBadQualityTagsAsInvalid.
        service.ForType<OpcHdaConnector>(AllFieldsBehavior.EnableAll)
            .ShowRequired(p => p.Name)
            .Show(p => p.Description)
            .Show(p => p.Mnemonic)
            .Show(p => p.Parent)

            .BeginSection(FormMetadataResources.ConnectionInformations)
                .ShowRequired(p => p.DataProvider)
                .ShowRequired(p => p.TreatBadQualityTagsAsInvalid)
            .EndSection()

            .BeginSection(FormMetadataResources.AcquisitionManagement)
                .Show(p => p.Scheduler)
                .Show(p => p.FirstAcquisitionStrategy)
                .Show(p => p.ReacquisitionWindow)
                .Show(p => p.PredictiveAcquisitionWindow)
                .Show(p => p.WarningPeriodMissingData)
                .Show(p => p.ErrorPeriodMissingData)
            .EndGroup()

            .BeginSection(FormMetadataResources.TimeManagement)
                .Show(p => p.SystemTimeZone)
                .Show(p => p.TimeOffset)
            .EndSection();

        // The OPC UA connector requires only the data provider for its connection; otherwise its
        // layout matches the OPC HDA one.
        service.ForType<OpcUaConnector>(AllFieldsBehavior.EnableAll)
            .ShowRequired(p => p.Name)
            .Show(p => p.Description)
            .Show(p => p.Mnemonic)
            .Show(p => p.Parent)

            .BeginSection(FormMetadataResources.ConnectionInformations)
                .ShowRequired(p => p.DataProvider)
            .EndSection()

            .BeginSection(FormMetadataResources.AcquisitionManagement)
                .Show(p => p.Scheduler)
                .Show(p => p.FirstAcquisitionStrategy)
                .Show(p => p.ReacquisitionWindow)
                .Show(p => p.PredictiveAcquisitionWindow)
                .Show(p => p.WarningPeriodMissingData)
                .Show(p => p.ErrorPeriodMissingData)
            .EndGroup()

            .BeginSection(FormMetadataResources.TimeManagement)
                .Show(p => p.SystemTimeZone)
                .Show(p => p.TimeOffset)
            .EndSection();

        // The database connector has the largest connection section: database connection,
        // acquisition mode, acquisition data provider, maximum connection attempts and maximum
        // simultaneous queries, all five required.
        service.ForType<DatabaseDataConnector>(AllFieldsBehavior.EnableAll)
            .ShowRequired(p => p.Name)
            .Show(p => p.Description)
            .Show(p => p.Mnemonic)
            .Show(p => p.Parent)

            .BeginSection(FormMetadataResources.ConnectionInformations)
                .ShowRequired(p => p.DatabaseConnection)
                .ShowRequired(p => p.AcquisitionMode)
                .ShowRequired(p => p.AcquisitionDataProvider)
                .ShowRequired(p => p.MaxConnectionAttempts)
                .ShowRequired(p => p.MaxSimultaneousQueries)
            .EndSection()

            .BeginSection(FormMetadataResources.AcquisitionManagement)
                .Show(p => p.Scheduler)
                .Show(p => p.FirstAcquisitionStrategy)
                .Show(p => p.ReacquisitionWindow)
                .Show(p => p.PredictiveAcquisitionWindow)
                .Show(p => p.WarningPeriodMissingData)
                .Show(p => p.ErrorPeriodMissingData)
            .EndGroup()

            .BeginSection(FormMetadataResources.TimeManagement)
                .Show(p => p.SystemTimeZone)
                .Show(p => p.TimeOffset)
            .EndSection();

        // SubscriberIdentifier is the only property in this builder shown read-only. The gateway
        // connector name, the subscription flag and the provider are required.
        service.ForType<GatewayDataConnector>(AllFieldsBehavior.EnableAll)
            .ShowRequired(p => p.Name)
            .Show(p => p.Description)
            .Show(p => p.Mnemonic)
            .Show(p => p.Parent)

            .BeginSection(FormMetadataResources.ConnectionInformations)
                .ShowReadOnly(p => p.SubscriberIdentifier)
                .ShowRequired(p => p.GatewayConnectorName)
                .ShowRequired(p => p.UseSubscription)
                .ShowRequired(p => p.Provider)
            .EndSection()

            .BeginSection(FormMetadataResources.AcquisitionManagement)
                .Show(p => p.Scheduler)
                .Show(p => p.FirstAcquisitionStrategy)
                .Show(p => p.ReacquisitionWindow)
                .Show(p => p.PredictiveAcquisitionWindow)
                .Show(p => p.WarningPeriodMissingData)
                .Show(p => p.ErrorPeriodMissingData)
            .EndGroup()

            .BeginSection(FormMetadataResources.TimeManagement)
                .Show(p => p.SystemTimeZone)
                .Show(p => p.TimeOffset)
            .EndSection();

        // Provider and source types from here on list a few properties with no sections. The
        // RabbitMQ gateway provider shows only its routing key.
        service.ForType<RabbitMqGatewayDataProvider>(AllFieldsBehavior.EnableAll)
            .Show(a => a.RoutingKey);

        // The shared database provider base shows MaxBatchSize. The template and custom query
        // providers get their own registrations below.
        service.ForType<DatabaseDataProviderBase>(AllFieldsBehavior.EnableAll)
            .Show(a => a.MaxBatchSize);
        // The template query provider shows schema, table and the time, tag and value field names.
        // It also shows bulk read and the alias and tag formatting options, none of them required.
        service.ForType<DatabaseTemplateQueryDataProvider>(AllFieldsBehavior.EnableAll)
            .Show(p => p.Schema)
            .Show(p => p.Table)
            .Show(p => p.TimeField)
            .Show(p => p.TagField)
            .Show(p => p.ValueField)
            .Show(p => p.EnableBulkRead)
            .Show(p => p.AliasFormatting)
            .Show(p => p.TagsFormatting);
        // The custom query provider shows only the query text.
        service.ForType<DatabaseCustomQueryDataProvider>(AllFieldsBehavior.EnableAll)
            .Show(p => p.CustomQuery);

        // The text file source shows the decimal separator and its owning connector.
        service.ForType<TextFileDataConnectorSource>(AllFieldsBehavior.EnableAll)
            .Show(p => p.DecimalSeparator)
            .Show(p => p.DataConnector);
        // Same as the plain text file source plus the Mnemonic property.
        service.ForType<TextFileDataConnectorSourceWithMnemonic>(AllFieldsBehavior.EnableAll)
            .Show(p => p.Mnemonic)
            .Show(p => p.DecimalSeparator)
            .Show(p => p.DataConnector);
        // Registered on the OPC UA source base type, showing tag and owning connector.
        service.ForType<OpcUaConnectorSourceBase>(AllFieldsBehavior.EnableAll)
            .Show(p => p.Tag)
            .Show(p => p.DataConnector);
        // The OPC HDA source mirrors the OPC UA source: tag and owning connector.
        service.ForType<OpcHdaConnectorSource>(AllFieldsBehavior.EnableAll)
            .Show(p => p.Tag)
            .Show(p => p.DataConnector);
        // Here the connector reference is the DatabaseDataConnector property rather than a
        // DataConnector property.
        service.ForType<DatabaseDataConnectorSource>(AllFieldsBehavior.EnableAll)
            .Show(p => p.DatabaseDataConnector)
            .Show(p => p.Tag);

        // The web API source is identified by Id instead of a tag.
        service.ForType<Em2sWebApiDataConnectorSource>(AllFieldsBehavior.EnableAll)
            .Show(p => p.Id)
            .Show(p => p.DataConnector);

        // Among the source types, only the gateway source marks a field required, namely
        // MeasureIdentifier.
        service.ForType<GatewayDataConnectorSource>(AllFieldsBehavior.EnableAll)
            .ShowRequired(p => p.MeasureIdentifier)
            .Show(p => p.DataConnector);

        // The only source registration that hides a property instead of showing one.
        service.ForType<NoneDataConnectorSource>(AllFieldsBehavior.EnableAll)
            .Hide(p => p.SamplingInterval);

        // Modules
        if (AsyncHelper.RunSynchronously(() => this.featureManager.IsEnabledAsync("MessageBus")))
        {
            // Reached only when IsEnabledAsync("MessageBus") returns true. That async check is
            // wrapped in AsyncHelper.RunSynchronously so its result can drive the condition inside
            // the synchronous Configure. When the flag is off, this builder registers nothing for
            // these three types.
            service.ForType<MessageBusDataConnectorSource>(AllFieldsBehavior.EnableAll)
                .Show(p => p.TimeSeriesId)
                .Show(p => p.DataConnector);

            // The RabbitMQ handler starts from DisableAll and shows prefetch count, message limit
            // and time limit.
            service.ForType<Em2sRabbitMqTimeSeriesDataHandler>(AllFieldsBehavior.DisableAll)
                .Show(p => p.PrefetchCount)
                .Show(p => p.MessageLimit)
                .Show(p => p.TimeLimit);

            // Unlike the other connectors, this one starts from DisableAll and has no acquisition
            // management section. MessageHandler is required and FullSynchronization is optional.
            service.ForType<MessageBusDataConnector>(AllFieldsBehavior.DisableAll)
                .ShowRequired(p => p.Name)
                .Show(p => p.Description)
                .Show(p => p.Mnemonic)
                .Show(p => p.Parent)

                .BeginSection(FormMetadataResources.ConnectionInformations)
                    .Show(p => p.FullSynchronization)
                    .ShowRequired(p => p.MessageHandler)
                .EndSection()

                .BeginSection(FormMetadataResources.TimeManagement)
                    .Show(p => p.SystemTimeZone)
                    .Show(p => p.TimeOffset)
                .EndSection();
        }
    }
}
