/*
 * Base for HTTP authorization schemes with two hooks: one that prepares an HttpClient and one that
 * runs with an acquisition-complete context. Both default to a completed task, so a subclass
 * overrides only the hooks it needs.
 */
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace Lordetro.Em2s.Application.DataConnectors.Json.Providers.Http.Authorization;

[DataContract(Namespace = Constants.Em2sApplicationNamespace)]
public abstract class HttpAuthorizationMethodBase
{
    public virtual Task ApplyAuthorizationsAsync(HttpClient httpClient) => Task.CompletedTask;

    public virtual Task OnAcquisitionCompleteAsync(AcquisitionCompleteContext context) => Task.CompletedTask;
}
