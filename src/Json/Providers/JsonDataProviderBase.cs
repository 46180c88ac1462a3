using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading.Tasks;

using FendaVia.Em2s;

namespace Lordetro.Em2s.Application.DataConnectors.Json.Providers
{
    /// <summary>
    /// Represents the base class of the providers that load json.
    /// </summary>
    [DataContract(Namespace = ApplicationNamespaces.ApplicationNamespace)]
    public abstract class JsonDataProviderBase
    {
        /// <summary>
        /// Acquires asynchronously the data from the provider.
        /// </summary>
        /// <param name="context">Acquisition context of type <see cref="IDataConnectorAcquisitionContext" />.</param>
        /// <returns>The acquisition result of type <see cref="ProviderJsonResult" />.</returns>
        public abstract Task<IReadOnlyList<ProviderJsonResult>> AcquireAsync(IDataConnectorAcquisitionContext context);
    }
}
