/*
 * Immutable record pairing an HttpClient with a logger for HttpJsonProvider.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;

namespace Lordetro.Em2s.Application.DataConnectors.Json.Providers.Http;

public record AcquisitionCompleteContext(HttpClient HttpClient, ILogger<HttpJsonProvider> Logger)
{ }
