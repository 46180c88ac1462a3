/*
 * Registers mass-edit table metadata for nine data-connector source types. For each type it
 * declares, in order, which properties become columns. It then registers the same nine types as
 * source filters. Most types share the trailing offset, scale, unit and time-offset columns plus a
 * connector reference column that is flagged as displayed. The user-input time-series source is
 * the exception: it has only its own period and limit columns and no connector column.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Connectors.Database;
using FendaVia.Em2s.Connectors.Opc.HDA;
using FendaVia.Em2s.Connectors.Opc.UA;
using FendaVia.Em2s.Connectors.TextFile;
using Lordetro.Em2s.Configuration.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Lordetro.Em2s.Configuration.Services;
using Lordetro.Em2s.Application.DataConnectors.Gateway;
using FendaVia.Em2s.Connectors.Em2sWebApi;
using FendaVia.Em2s.TimeSeries;

namespace Lordetro.Em2s.Application.DataConnectors.Configuration
{
    [ExcludeFromCodeCoverage]
    public class DataConnectorsMassEditFormMetadataBuilder : IMassEditTableMetadataBuilder
    {
        public void Configure(IMassEditionBuilderContext service)
        {
            service.IsNotNull(nameof(service));

            // The two OPC UA converters below repeat this OPC HDA column list exactly: the tag,
            // the four value adjustments, and the displayed connector reference. A change to one
            // list is not applied to the others automatically.
            service.AddObjectColumnConverter<OpcHdaConnectorSource>()
                .Add(c => c.Tag)
                .Add(c => c.DataOffset)
                .Add(c => c.DataScale)
                .Add(c => c.DataUnit)
                .Add(c => c.TimeOffset)
                .Add(c => c.DataConnector, isDisplayed: true);

            service.AddObjectColumnConverter<OpcUaConnectorNodeIdSource>()
                .Add(c => c.Tag)
                .Add(c => c.DataOffset)
                .Add(c => c.DataScale)
                .Add(c => c.DataUnit)
                .Add(c => c.TimeOffset)
                .Add(c => c.DataConnector, isDisplayed: true);

            service.AddObjectColumnConverter<OpcUaConnectorDisplayNameSource>()
                .Add(c => c.Tag)
                .Add(c => c.DataOffset)
                .Add(c => c.DataScale)
                .Add(c => c.DataUnit)
                .Add(c => c.TimeOffset)
                .Add(c => c.DataConnector, isDisplayed: true);

            // This text-file source locates its value by column header or column number. It also
            // adds file-format settings (decimal separator, file name, missing-value marker) ahead
            // of the shared columns.
            service.AddObjectColumnConverter<TextFileDataConnectorSource>()
                .Add(c => c.ColumnHeader)
                .Add(c => c.ColumnNumber)
                .Add(c => c.DecimalSeparator)
                .Add(c => c.FileName)
                .Add(c => c.MissingValue)
                .Add(c => c.DataOffset)
                .Add(c => c.DataScale)
                .Add(c => c.DataUnit)
                .Add(c => c.TimeOffset)
                .Add(c => c.DataConnector, isDisplayed: true);

            // This variant has a Mnemonic column in place of the column header and column number.
            // It also lists the decimal separator and missing-value marker before the file name.
            service.AddObjectColumnConverter<TextFileDataConnectorSourceWithMnemonic>()
                .Add(c => c.DecimalSeparator)
                .Add(c => c.MissingValue)
                .Add(c => c.FileName)
                .Add(c => c.Mnemonic)
                .Add(c => c.DataOffset)
                .Add(c => c.DataScale)
                .Add(c => c.DataUnit)
                .Add(c => c.TimeOffset)
                .Add(c => c.DataConnector, isDisplayed: true);

            // Only the input period and the warning and error limits are listed here. No offset,
            // scale, unit, time-offset or connector column is registered for this type.
            service.AddObjectColumnConverter<UserInputTimeSeriesSource>()
                .Add(c => c.InputPeriod)
                .Add(c => c.MaximumErrorValue)
                .Add(c => c.MaximumWarningValue)
                .Add(c => c.MinimumErrorValue)
                .Add(c => c.MinimumWarningValue);

            // The reference column here is DatabaseDataConnector rather than DataConnector. It is
            // still the one flagged as displayed.
            service.AddObjectColumnConverter<DatabaseDataConnectorSource>()
                .Add(c => c.Tag)
                .Add(c => c.DataOffset)
                .Add(c => c.DataScale)
                .Add(c => c.DataUnit)
                .Add(c => c.TimeOffset)
                .Add(c => c.DatabaseDataConnector, isDisplayed: true);

            // Id is both displayed and non-editable, so it can be seen but not changed in a mass
            // edit.
            service.AddObjectColumnConverter<Em2sWebApiDataConnectorSource>()
                .Add(c => c.Id, isDisplayed: true, isEditable:false)
                .Add(c => c.DataOffset)
                .Add(c => c.DataScale)
                .Add(c => c.DataUnit)
                .Add(c => c.TimeOffset)
                .Add(c => c.DataConnector, isDisplayed: true);

            // MeasureIdentifier gets the same displayed, non-editable treatment as Id does for the
            // web API source.
            service.AddObjectColumnConverter<GatewayDataConnectorSource>()
                .Add(c => c.MeasureIdentifier, isDisplayed: true, isEditable:false)
                .Add(c => c.DataOffset)
                .Add(c => c.DataScale)
                .Add(c => c.DataUnit)
                .Add(c => c.TimeOffset)
                .Add(c => c.DataConnector, isDisplayed: true);

            // Each converter type above also gets a source filter. The order of these calls
            // differs from the converter order.
            service.AddSourceFilter<OpcHdaConnectorSource>();
            service.AddSourceFilter<OpcUaConnectorDisplayNameSource>();
            service.AddSourceFilter<OpcUaConnectorNodeIdSource>();
            service.AddSourceFilter<UserInputTimeSeriesSource>();
            service.AddSourceFilter<TextFileDataConnectorSource>();
            service.AddSourceFilter<TextFileDataConnectorSourceWithMnemonic>();
            service.AddSourceFilter<DatabaseDataConnectorSource>();

            // Both remaining types, the web API source and the gateway source, have filters
            // registered, completing the set of nine.
            service.AddSourceFilter<Em2sWebApiDataConnectorSource>();
            service.AddSourceFilter<GatewayDataConnectorSource>();
        }
    }
}
