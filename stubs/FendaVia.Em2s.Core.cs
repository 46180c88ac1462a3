// Stand-in for the host platform's core library (FendaVia.Em2s): service lookup, helpers,
// localization, the entity and data connector model, the acquisition context and the entity store.
// The real platform cannot be had; this keeps only what the module and the example call.
using System.Linq.Expressions;
using System.Reflection;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Em2s
{
    public interface IServiceProvider
    {
        object? TryGetService(Type serviceType);
    }

    public static class ServiceProviderExtensions
    {
        public static T GetService<T>(this IServiceProvider provider) => (T)provider.TryGetService(typeof(T));
    }

    /// <summary>Forwards lookups to a runtime service provider.</summary>
    public abstract class ServiceProviderContext(System.IServiceProvider services) : IServiceProvider
    {
        public object? TryGetService(Type serviceType) => services.GetService(serviceType);
    }

    public static class ApplicationNamespaces
    {
        public const string ApplicationNamespace = "http://schemas.fendavia.com/em2s/1.0.0";
    }

    public static class AsyncHelper
    {
        // Runs on the thread pool so a captured synchronization context cannot deadlock the wait.
        public static T RunSynchronously<T>(Func<Task<T>> function) => Task.Run(function).GetAwaiter().GetResult();

        public static void RunSynchronously(Func<Task> function) => Task.Run(function).GetAwaiter().GetResult();
    }

    public static class ValidationHelper
    {
        public static void IsNotNull<T>(this T value, string parameterName = null)
        {
            if (value is null)
            {
                throw new ArgumentNullException(parameterName);
            }
        }

        public static void IsNotNullOrWhiteSpace(string value, string parameterName = null)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("The value must not be null, empty or white space.", parameterName);
            }
        }
    }

    public static class DateTimeHelper
    {
        /// <summary>Rounds to the nearest second (half a second rounds up), keeping the kind.</summary>
        public static DateTime RoundToSeconds(this DateTime value)
        {
            var seconds = (value.Ticks + TimeSpan.TicksPerSecond / 2) / TimeSpan.TicksPerSecond;
            return new DateTime(seconds * TimeSpan.TicksPerSecond, value.Kind);
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field)]
    public class LocalizableDisplayNameAttribute(Type resourceType, string resourceName) : Attribute
    {
        /// <summary>The text of the resource class's static property, public or not.</summary>
        public string DisplayName => (string)resourceType
            .GetProperty(resourceName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            ?.GetValue(null) ?? resourceName;
    }

    public class LocalizableString(Func<string> value)
    {
        public string Value => value();

        public static LocalizableString FromResource(Expression<Func<string>> resource) => new(resource.Compile());

        public override string ToString() => Value;
    }

    public abstract class Entity
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Description { get; set; }
        public string Mnemonic { get; set; }
        public object Parent { get; set; }

        public void Save(IEntitySavingContext context) => OnSave(context);

        protected virtual void OnSave(IEntitySavingContext context)
        {
        }
    }

    public abstract class Connector : Entity
    {
        public object ExecutionFaultTimeSeries { get; set; }
    }

    public class ConnectorFaultAlarms
    {
        public object EnableAlarmGeneration { get; set; }
        public object AlarmGenerationDelay { get; set; }
        public object Name { get; set; }
        public object Description { get; set; }
        public object AlarmGroup { get; set; }
        public object AlarmLevel { get; set; }
    }

    public abstract class DataConnector : Connector
    {
        public object Scheduler { get; set; }
        public object FirstAcquisitionStrategy { get; set; }
        public object ReacquisitionWindow { get; set; }
        public object PredictiveAcquisitionWindow { get; set; }
        public object WarningPeriodMissingData { get; set; }
        public object ErrorPeriodMissingData { get; set; }
        public object SystemTimeZone { get; set; }
        public object TimeOffset { get; set; }

        public IReadOnlyList<DataConnectorAcquiredDataSamples> Acquire(IDataConnectorAcquisitionContext context) => OnAcquire(context);

        protected abstract IReadOnlyList<DataConnectorAcquiredDataSamples> OnAcquire(IDataConnectorAcquisitionContext context);

        /// <summary>The store's sources whose connector is this one.</summary>
        public IEnumerable<IDataConnectorTimeSeriesSource> GetTimeSeriesSources(IEntityStore store)
            => store.Entities.OfType<IConnectedSource>().Where(s => s.Connector == this).Cast<IDataConnectorTimeSeriesSource>();
    }

    internal interface IConnectedSource
    {
        DataConnector Connector { get; }
    }

    public interface IEntitySavingContext : IServiceProvider
    {
    }

    public class EntitySavingContext(System.IServiceProvider services) : ServiceProviderContext(services), IEntitySavingContext
    {
    }

    public class EntityReference<T> where T : class
    {
        public EntityReference()
        {
        }

        /// <summary>Whether the reference must be set is checked by the host's validation, not rebuilt here.</summary>
        public EntityReference(bool isRequired)
        {
        }

        public T Instance { get; set; }
    }

    public interface IDataConnectorTimeSeriesSource
    {
        TimeSeriesBase TimeSeries { get; }
    }

    public interface IDataConnectorAcquisitionSource
    {
        IDataConnectorTimeSeriesSource? Source { get; }
        TimeSeriesBase TimeSeries { get; }
        DateTime StartTime { get; }
        DateTime EndTime { get; }
    }

    public record DataConnectorAcquisitionSource(IDataConnectorTimeSeriesSource Source, DateTime StartTime, DateTime EndTime)
        : IDataConnectorAcquisitionSource
    {
        public TimeSeriesBase TimeSeries => Source.TimeSeries;
    }

    public interface IDataConnectorAcquisitionContext : IServiceProvider
    {
        IReadOnlyList<IDataConnectorAcquisitionSource> Sources { get; }
        CancellationToken CancellationToken { get; }
        void ReportWarning(string format, params object[] args);
        void ReportError(string message);
        void ReportError(TimeSeriesBase timeSeries, Exception exception);
    }

    public record AcquisitionError(TimeSeriesBase? TimeSeries, string Message, Exception? Exception);

    /// <summary>One acquisition run: the sources with their windows, and what the connector reported.</summary>
    public class DataConnectorAcquisitionContext(
        System.IServiceProvider services,
        IReadOnlyList<IDataConnectorAcquisitionSource> sources,
        CancellationToken cancellationToken = default) : ServiceProviderContext(services), IDataConnectorAcquisitionContext
    {
        public IReadOnlyList<IDataConnectorAcquisitionSource> Sources => sources;
        public CancellationToken CancellationToken => cancellationToken;
        public List<string> Warnings { get; } = [];
        public List<AcquisitionError> Errors { get; } = [];

        public void ReportWarning(string format, params object[] args)
            => Warnings.Add(args.Length == 0 ? format : string.Format(format, args));

        public void ReportError(string message) => Errors.Add(new(null, message, null));

        public void ReportError(TimeSeriesBase timeSeries, Exception exception) => Errors.Add(new(timeSeries, exception.Message, exception));
    }

    public class DataConnectorAcquiredDataSample<T>(DateTime time, T value, bool isMissing = false)
    {
        public DateTime Time => time;
        public T Value => value;
        public bool IsMissing => isMissing;

        public static DataConnectorAcquiredDataSample<T> CreateMissing(DateTime time) => new(time, default, true);

        public override string ToString() => $"{Time:yyyy-MM-dd HH:mm:ss} {(IsMissing ? "missing" : Value)}";
    }

    public abstract class DataConnectorAcquiredDataSamples
    {
        public abstract TimeSeriesBase TimeSeries { get; }

        public static DataConnectorAcquiredDataSamples<T> Create<T>(TimeSeriesBase<T> timeSeries, IReadOnlyList<DataConnectorAcquiredDataSample<T>> samples)
            => new(timeSeries, samples);
    }

    public class DataConnectorAcquiredDataSamples<T>(TimeSeriesBase<T> timeSeries, IReadOnlyList<DataConnectorAcquiredDataSample<T>> samples)
        : DataConnectorAcquiredDataSamples
    {
        public override TimeSeriesBase TimeSeries => timeSeries;
        public IReadOnlyList<DataConnectorAcquiredDataSample<T>> Samples => samples;
    }
}

namespace FendaVia.Em2s.Configuration
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurationPersistableAttribute : Attribute
    {
    }
}

namespace FendaVia.Em2s.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Property)]
    public class EntityReferenceRequiredAttribute : Attribute
    {
    }
}

namespace FendaVia.Em2s.Metadata
{
    public interface IModelMetadata
    {
        IEnumerable<TypeMetadata> Types { get; }
    }

    public class TypeMetadata(Type clrType, IEnumerable<Type> modelTypes)
    {
        public Type ClrType => clrType;
        public string Name => clrType.Name;

        /// <summary>The type's localizable display name, else its name.</summary>
        public LocalizableString DisplayName => new(() => clrType.GetCustomAttribute<LocalizableDisplayNameAttribute>()?.DisplayName ?? Name);

        /// <summary>The model types that derive from this one, directly or not.</summary>
        public IEnumerable<TypeMetadata> DerivedTypes => modelTypes.Where(t => t.IsSubclassOf(clrType)).Select(t => new TypeMetadata(t, modelTypes));
    }

    /// <summary>The metadata of a list of model types.</summary>
    public class ModelMetadata(IEnumerable<Type> types) : IModelMetadata
    {
        public IEnumerable<TypeMetadata> Types => types.Select(t => new TypeMetadata(t, types));
    }
}

namespace FendaVia.Em2s.Execution
{
    public interface IEntityStore
    {
        IEnumerable<Entity> Entities { get; }
        IEnumerable<T> GetAll<T>();
    }

    /// <summary>The entities of a started version, read from the list given (later additions included).</summary>
    public class EntityStore(List<Entity> entities) : IEntityStore
    {
        public IEnumerable<Entity> Entities => entities;
        public IEnumerable<T> GetAll<T>() => entities.OfType<T>();
    }
}

namespace FendaVia.Em2s.Runtime
{
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;

    public class RuntimeInitializationContext(IConfiguration configuration, IServiceCollection services)
    {
        public IConfiguration Configuration => configuration;
        public IServiceCollection Services => services;
        public RuntimeFeatures Features { get; } = new();
    }

    /// <summary>Holds one options object of each kind per context; the feature extensions use them.</summary>
    public class RuntimeFeatures
    {
        private readonly Dictionary<Type, object> options = [];

        public T Options<T>() where T : new()
        {
            if (!options.TryGetValue(typeof(T), out var value))
            {
                options[typeof(T)] = value = new T();
            }

            return (T)value;
        }
    }

    public class RuntimeVersionStartedContext(System.IServiceProvider serviceProvider, IEntityStore entityStore)
    {
        public System.IServiceProvider ServiceProvider => serviceProvider;
        public IEntityStore EntityStore => entityStore;
    }

    public interface IRuntimeApplicationInformation
    {
        string ApplicationName { get; }
    }

    public record RuntimeApplicationInformation(string ApplicationName) : IRuntimeApplicationInformation;
}

namespace FendaVia.Em2s.TimeSeries
{
    public abstract class TimeSeriesBase : Entity
    {
        public string GetFullName() => Parent is Entity parent ? $"{parent.Name}.{Name}" : Name;
    }

    public abstract class TimeSeriesBase<T> : TimeSeriesBase
    {
    }

    public class NumericTimeSeries : TimeSeriesBase<double>
    {
    }

    public abstract class TimeSeriesDataConnectorSource<T> : Entity, IDataConnectorTimeSeriesSource, IConnectedSource
    {
        public TimeSeriesBase<T> TimeSeries { get; set; }
        public object DataOffset { get; set; }
        public object DataScale { get; set; }
        public object DataUnit { get; set; }
        public object TimeOffset { get; set; }

        TimeSeriesBase IDataConnectorTimeSeriesSource.TimeSeries => TimeSeries;

        DataConnector IConnectedSource.Connector => DataConnectorCore;

        protected abstract DataConnector DataConnectorCore { get; }
    }

    public class UserInputTimeSeriesSource
    {
        public object InputPeriod { get; set; }
        public object MaximumErrorValue { get; set; }
        public object MaximumWarningValue { get; set; }
        public object MinimumErrorValue { get; set; }
        public object MinimumWarningValue { get; set; }
    }

    public class NoneDataConnectorSource
    {
        public object SamplingInterval { get; set; }
    }
}
