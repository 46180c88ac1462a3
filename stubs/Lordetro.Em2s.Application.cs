// Stand-in for the maker's application framework (Lordetro.Em2s.Application.*): module base,
// bus setup hook, and the runtime features (configurator, data connectors, observability) that
// record what a module registers so that a host, here the example, can read it back.
using FendaVia.Em2s.Runtime;
using Lordetro.Em2s.Application.Configurator;
using Lordetro.Em2s.Application.DataConnector;
using Lordetro.Em2s.Application.Observability;
using OpenTelemetry.Metrics;

namespace Lordetro.Em2s.Application.BuildingBlocks
{
    public interface IRabbitMqBusSetupModule
    {
        void Setup(MassTransit.IRabbitMqBusFactoryConfigurator configurator);
    }
}

namespace Lordetro.Em2s.Application.BuildingBlocks.Modularity
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationModuleAttribute(string name) : Attribute
    {
        public string Name => name;
    }

    public abstract class ModuleBase
    {
        /// <summary>The folder of the module's assembly.</summary>
        public string ModuleDirectory => Path.GetDirectoryName(GetType().Assembly.Location);

        public void Initialize(RuntimeInitializationContext context) => OnInitialize(context);

        public void VersionStarted(RuntimeVersionStartedContext context) => OnVersionStarted(context);

        protected virtual void OnInitialize(RuntimeInitializationContext context)
        {
        }

        protected virtual void OnVersionStarted(RuntimeVersionStartedContext context)
        {
        }
    }
}

namespace Lordetro.Em2s.Application.BuildingBlocks.Core
{
    public static class CoreEntitiesConfigurationTreeNodes
    {
        public const string ConnectorsId = "Connectors";
    }
}

namespace Lordetro.Em2s.Application.Configurator
{
    public class ConfiguratorOptions
    {
        public List<Type> TreeBuilders { get; } = [];
        public List<Type> FormMetadataBuilders { get; } = [];
        public List<Type> MassEditTableMetadataBuilders { get; } = [];
        public List<Type> VersionValidators { get; } = [];
        public List<Type> Objects { get; } = [];

        public void RegisterConfiguratorTreeBuilder<T>() => TreeBuilders.Add(typeof(T));
        public void RegisterConfiguratorFormMetadataBuilder<T>() => FormMetadataBuilders.Add(typeof(T));
        public void RegisterConfiguratorMassEditTableMetadataBuilder<T>() => MassEditTableMetadataBuilders.Add(typeof(T));
        public void RegisterConfigurationVersionValidator<T>() => VersionValidators.Add(typeof(T));
        public void RegisterObject<T>() => Objects.Add(typeof(T));
    }

    public static class ConfiguratorRuntimeFeaturesExtensions
    {
        public static void Configurator(this RuntimeFeatures features, Action<ConfiguratorOptions> configure)
            => configure(features.Options<ConfiguratorOptions>());
    }
}

namespace Lordetro.Em2s.Application.DataConnector
{
    public class DataConnectorOptions
    {
        public List<Type> DataConnectorTypes { get; } = [];

        public DataConnectorOptions RegisterDataConnector<T>() where T : FendaVia.Em2s.DataConnector
        {
            DataConnectorTypes.Add(typeof(T));
            return this;
        }
    }

    public static class DataConnectorRuntimeFeaturesExtensions
    {
        public static void DataConnectors(this RuntimeFeatures features, Action<DataConnectorOptions> configure)
            => configure(features.Options<DataConnectorOptions>());
    }

    /// <summary>The configurator's check of sources without a connector; the host runs it, not rebuilt here.</summary>
    public class DataConnectorSourceWithoutConnectorValidator<TSource> where TSource : class
    {
    }

    /// <summary>Metrics instrumentation of the connectors; the host's instruments are not rebuilt here.</summary>
    public class DataConnectorInstrumentation
    {
    }
}

namespace Lordetro.Em2s.Application.DataConnector.DataConnectors.Models
{
    /// <summary>How far back the first acquisition of a connector reads.</summary>
    public class FirstAcquisitionDataConnectorOptions
    {
        public TimeSpan Duration { get; set; }
    }
}

// The module imports this namespace and uses none of its types; a namespace exists in a
// referenced assembly only when it holds one.
namespace Lordetro.Em2s.Application.DataConnector.DataConnectors.QueryBuilder
{
    internal static class NamespaceMarker
    {
    }
}

// The module imports this namespace and uses none of its types; a namespace exists in a
// referenced assembly only when it holds one.
namespace Lordetro.Em2s.Application.Entities
{
    internal static class NamespaceMarker
    {
    }
}

namespace Lordetro.Em2s.Application.Observability
{
    public class ObservabilityOptions
    {
        public List<Action<MeterProviderBuilder>> MetricsConfigurations { get; } = [];

        public void ConfigureMetrics(Action<MeterProviderBuilder> configure) => MetricsConfigurations.Add(configure);
    }

    public static class ObservabilityRuntimeFeaturesExtensions
    {
        public static void Observability(this RuntimeFeatures features, Action<ObservabilityOptions> configure)
            => configure(features.Options<ObservabilityOptions>());
    }

    public static class TraceSourceRegistry
    {
        /// <summary>The host's trace-source registry is not rebuilt; the assembly is kept on the context.</summary>
        public static void RegisterAllTraceSourcesFromAssemblyContainingType<T>(RuntimeInitializationContext context)
            => context.Features.Options<TraceSourceAssemblies>().Add(typeof(T).Assembly);
    }

    public class TraceSourceAssemblies : HashSet<System.Reflection.Assembly>
    {
    }
}
