using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using Lordetro.Em2s.Application.DataConnectors.Json.Providers.Http.Authorization;
using Lordetro.Em2s.Application.DataConnectors.Json.Providers.Http.Exceptions;
using Lordetro.Em2s.Application.DataConnectors.Json.Providers.Http.Requests;

namespace Lordetro.Em2s.Application.DataConnectors.Json.Providers.Http;

/// <summary>
/// Loads the JSON of each source with one HTTP request, through a client that carries the custom
/// headers and the authorization for the whole acquisition.
/// </summary>
[DataContract(Name = "HttpJsonProvider", Namespace = Constants.Em2sApplicationNamespace)]
[LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.GenericDataConnectorDefaultProvider))]
public class HttpJsonProvider : JsonDataProviderBase
{
    [DataMember(Name = "RequestUrl"), Required, ConfigurationPersistable]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.RequestUrl))]
    public string RequestUrl { get; set; }

    /// <summary>
    /// Fills the URL and body for each source; the default resolver is used when none is set.
    /// </summary>
    [DataMember(Name = "RequestParametersResolver"), ConfigurationPersistable]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.RequestParametersResolver))]
    public DefaultRequestParametersResolverBase RequestParametersResolver { get; set; }

    [DataMember(Name = "RequestMethod"), ConfigurationPersistable]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.RequestMethod))]
    public HttpRequestMethod RequestMethod { get; set; }

    /// <summary>
    /// Sent as JSON content with Post and Put; ignored with Get.
    /// </summary>
    [DataMember(Name = "RequestBody"), ConfigurationPersistable]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.RequestBody))]
    public string RequestBody { get; set; }

    [DataMember(Name = "AuthorizationMethod"), ConfigurationPersistable]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.AuthorizationMethod))]
    public HttpAuthorizationMethodBase AuthorizationMethod { get; set; }

    [DataMember(Name = "CustomHeaders"), Required, ConfigurationPersistable]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.CustomHeaders))]
    public Collection<HttpRequestHeader> CustomHeaders { get; set; } = new Collection<HttpRequestHeader>();

    public override async Task<IReadOnlyList<ProviderJsonResult>> AcquireAsync(IDataConnectorAcquisitionContext context)
    {
        var logger = context.GetService<ILogger<HttpJsonProvider>>();
        var resolver = RequestParametersResolver ?? new DefaultRequestParametersResolverBase();
        var results = new List<ProviderJsonResult>();

        using var httpClient = new HttpClient();

        // A failure here, such as a token endpoint that refuses, leaves every source without a
        // result; the connector reports each of them.
        try
        {
            foreach (var header in CustomHeaders ?? new Collection<HttpRequestHeader>())
            {
                httpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
            }

            if (AuthorizationMethod is not null)
            {
                await AuthorizationMethod.ApplyAuthorizationsAsync(httpClient);
            }

            foreach (var source in context.Sources)
            {
                // A failing source is left out of the results and the others go on.
                try
                {
                    results.Add(await RequestAsync(httpClient, resolver, source, context.CancellationToken));
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "The request of the '{TimeSeries}' time series failed", source.TimeSeries.Name);
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Unable to prepare the requests to {RequestUrl}", RequestUrl);
        }

        if (AuthorizationMethod is not null)
        {
            await AuthorizationMethod.OnAcquisitionCompleteAsync(new AcquisitionCompleteContext(httpClient, logger));
        }

        return results;
    }

    private async Task<ProviderJsonResult> RequestAsync(HttpClient httpClient, DefaultRequestParametersResolverBase resolver,
        IDataConnectorAcquisitionSource source, CancellationToken cancellationToken)
    {
        // "Get", "Post" and "Put" give the GET, POST and PUT methods.
        using var request = new HttpRequestMessage(new HttpMethod(RequestMethod.ToString().ToUpperInvariant()), resolver.ResolveUrl(RequestUrl, source));
        if (RequestMethod != HttpRequestMethod.Get && RequestBody is not null)
        {
            request.Content = new StringContent(resolver.ResolveBody(RequestBody, source), Encoding.UTF8, "application/json");
        }

        var response = await httpClient.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpJsonException($"The request to {request.RequestUri} answered {(int)response.StatusCode} {response.ReasonPhrase}.");
        }

        // The content is buffered, so the stream stays readable after the client is disposed.
        return new ProviderJsonResult(source.Source, new DeferredStreamContent(await response.Content.ReadAsStreamAsync(cancellationToken)));
    }
}
