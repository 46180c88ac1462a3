// Stand-in for the maker's other connector packages (text file, web API, OPC HDA/UA, database and
// message bus): their types with the members the module's forms name, and their registration hooks.
// The packages cannot be had; their connectors do not acquire anything here.
using FendaVia.Em2s.Runtime;
using FendaVia.Em2s.TimeSeries;
using Microsoft.Extensions.DependencyInjection;

namespace FendaVia.Em2s.Connectors.TextFile
{
    public class TextFileDataConnector : DataConnector
    {
        public object Provider { get; set; }
        public object BackupPath { get; set; }
        public object BackupRetentionRange { get; set; }
        public object Pattern { get; set; }
        public object DateTimeColumnNumber { get; set; }
        public object StartLine { get; set; }
        public object DateTimeFormat { get; set; }
        public object DataSeparator { get; set; }

        protected override IReadOnlyList<DataConnectorAcquiredDataSamples> OnAcquire(IDataConnectorAcquisitionContext context) => [];
    }

    public class TextFileDataConnectorWithMnemonic : TextFileDataConnector
    {
        public object MnemonicColumnNumber { get; set; }
        public object ValueColumnNumber { get; set; }
    }

    public class TextFileDataConnectorSource : TimeSeriesDataConnectorSource<double>
    {
        public object ColumnHeader { get; set; }
        public object ColumnNumber { get; set; }
        public object DecimalSeparator { get; set; }
        public object FileName { get; set; }
        public object MissingValue { get; set; }
        public TextFileDataConnector DataConnector { get; set; }

        protected override DataConnector DataConnectorCore => DataConnector;
    }

    public class TextFileDataConnectorSourceWithMnemonic : TextFileDataConnectorSource
    {
    }
}

namespace FendaVia.Em2s.Connectors.Em2sWebApi
{
    public class Em2sWebApiDataConnector : DataConnector
    {
        public object BaseAddress { get; set; }

        protected override IReadOnlyList<DataConnectorAcquiredDataSamples> OnAcquire(IDataConnectorAcquisitionContext context) => [];
    }

    public class Em2sWebApiDataConnectorSource : TimeSeriesDataConnectorSource<double>
    {
        public Em2sWebApiDataConnector DataConnector { get; set; }

        protected override DataConnector DataConnectorCore => DataConnector;
    }

    public static class Em2sWebApiConnectorExtensions
    {
        /// <summary>The package's own services are not rebuilt; the module registers the connector type.</summary>
        public static void RegisterEm2sWebApiConnector(this RuntimeInitializationContext context)
        {
        }
    }
}

namespace FendaVia.Em2s.Connectors.Opc
{
    public class OpcUaCertificatesSettings
    {
        public string ApplicationName { get; set; }
        public bool AutoAcceptUntrustedCertificates { get; set; }
        public string ApplicationCertificatePath { get; set; }
        public string RejectedCertificateStorePath { get; set; }
        public string TrustedIssuerCertificatesPath { get; set; }
        public string TrustedPeerCertificatesPath { get; set; }
    }
}

namespace FendaVia.Em2s.Connectors.Opc.HDA
{
    public class OpcHdaConnector : DataConnector
    {
        public object DataProvider { get; set; }
        public object TreatBadQualityTagsAsInvalid { get; set; }

        protected override IReadOnlyList<DataConnectorAcquiredDataSamples> OnAcquire(IDataConnectorAcquisitionContext context) => [];
    }

    public class OpcHdaConnectorSource : TimeSeriesDataConnectorSource<double>
    {
        public object Tag { get; set; }
        public OpcHdaConnector DataConnector { get; set; }

        protected override DataConnector DataConnectorCore => DataConnector;
    }

    public static class OpcHdaConnectorExtensions
    {
        /// <summary>The package's own services are not rebuilt; the module registers the connector type.</summary>
        public static void RegisterOpcHdaConnector(this RuntimeInitializationContext context)
        {
        }
    }
}

namespace FendaVia.Em2s.Connectors.Opc.UA
{
    public class OpcUaConnector : DataConnector
    {
        public object DataProvider { get; set; }

        protected override IReadOnlyList<DataConnectorAcquiredDataSamples> OnAcquire(IDataConnectorAcquisitionContext context) => [];
    }

    public abstract class OpcUaConnectorSourceBase : TimeSeriesDataConnectorSource<double>
    {
        public object Tag { get; set; }
        public OpcUaConnector DataConnector { get; set; }

        protected override DataConnector DataConnectorCore => DataConnector;
    }

    public class OpcUaConnectorNodeIdSource : OpcUaConnectorSourceBase
    {
    }

    public class OpcUaConnectorDisplayNameSource : OpcUaConnectorSourceBase
    {
    }

    public class OpcUaConnectorOptions
    {
        public Opc.OpcUaCertificatesSettings OpcUaCertificates { get; set; }
    }

    public static class OpcUaConnectorExtensions
    {
        /// <summary>Runs the configuration at once and keeps the options in the services.</summary>
        public static void RegisterOpcUaConnector(this RuntimeInitializationContext context, Action<OpcUaConnectorOptions> configure)
        {
            var options = new OpcUaConnectorOptions();
            configure(options);
            context.Services.AddSingleton(options);
        }
    }
}

namespace FendaVia.Em2s.Connectors.Database
{
    public class DatabaseDataConnector : DataConnector
    {
        public object DatabaseConnection { get; set; }
        public object AcquisitionMode { get; set; }
        public object AcquisitionDataProvider { get; set; }
        public object MaxConnectionAttempts { get; set; }
        public object MaxSimultaneousQueries { get; set; }

        protected override IReadOnlyList<DataConnectorAcquiredDataSamples> OnAcquire(IDataConnectorAcquisitionContext context) => [];
    }

    public class DatabaseDataConnectorSource : TimeSeriesDataConnectorSource<double>
    {
        public object Tag { get; set; }
        public DatabaseDataConnector DatabaseDataConnector { get; set; }

        protected override DataConnector DataConnectorCore => DatabaseDataConnector;
    }

    public static class DatabaseConnectorExtensions
    {
        /// <summary>The package's own services are not rebuilt; the module registers the connector type.</summary>
        public static void RegisterDatabaseConnector(this RuntimeInitializationContext context)
        {
        }
    }
}

// The module imports this namespace and uses none of its types; a namespace exists in a
// referenced assembly only when it holds one.
namespace FendaVia.Em2s.Connectors.Database.Connection
{
    internal static class NamespaceMarker
    {
    }
}

namespace FendaVia.Em2s.Connectors.Database.DataProvider
{
    public abstract class DatabaseDataProviderBase
    {
        public object MaxBatchSize { get; set; }
    }

    public class DatabaseTemplateQueryDataProvider : DatabaseDataProviderBase
    {
        public object Schema { get; set; }
        public object Table { get; set; }
        public object TimeField { get; set; }
        public object TagField { get; set; }
        public object ValueField { get; set; }
        public object EnableBulkRead { get; set; }
        public object AliasFormatting { get; set; }
        public object TagsFormatting { get; set; }
    }

    public class DatabaseCustomQueryDataProvider : DatabaseDataProviderBase
    {
        public object CustomQuery { get; set; }
    }
}

namespace FendaVia.Em2s.Connectors.MessageBus
{
    public class MessageBusDataConnector : DataConnector
    {
        public object FullSynchronization { get; set; }
        public object MessageHandler { get; set; }

        protected override IReadOnlyList<DataConnectorAcquiredDataSamples> OnAcquire(IDataConnectorAcquisitionContext context) => [];
    }

    public class MessageBusDataConnectorSource : TimeSeriesDataConnectorSource<double>
    {
        public object TimeSeriesId { get; set; }
        public MessageBusDataConnector DataConnector { get; set; }

        protected override DataConnector DataConnectorCore => DataConnector;
    }
}

// The module imports this namespace and uses none of its types; a namespace exists in a
// referenced assembly only when it holds one.
namespace FendaVia.Em2s.Connectors.MessageBus.TimeSeriesData
{
    internal static class NamespaceMarker
    {
    }
}

namespace FendaVia.Em2s.Connectors.MessageBus.RabbitMq
{
    public class Em2sRabbitMqTimeSeriesDataHandler
    {
        public object PrefetchCount { get; set; }
        public object MessageLimit { get; set; }
        public object TimeLimit { get; set; }
    }

    public interface IRabbitMqMessageBusConnectorManager
    {
        void ConfigureBus(IEnumerable<MessageBusDataConnector> connectors);
    }

    /// <summary>Keeps the connectors it was last given; no bus is started.</summary>
    public class RabbitMqMessageBusConnectorManager : IRabbitMqMessageBusConnectorManager
    {
        public IReadOnlyList<MessageBusDataConnector> Connectors { get; private set; } = [];

        public void ConfigureBus(IEnumerable<MessageBusDataConnector> connectors) => Connectors = connectors.ToList();
    }

    public static class RabbitMqMessageBusExtensions
    {
        public static void AddRabbitMqMessageBusDataConnectorHandler(this RuntimeInitializationContext context)
        {
            context.Services.AddSingleton<IRabbitMqMessageBusConnectorManager, RabbitMqMessageBusConnectorManager>();
        }
    }
}
