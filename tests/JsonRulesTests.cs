using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using FendaVia.Em2s;
using Lordetro.Em2s.Application.DataConnectors.Json;
using Lordetro.Em2s.Application.DataConnectors.Json.JsonDataDecoders.TimeDecoder;
using Lordetro.Em2s.Application.DataConnectors.Json.JsonDataDecoders.TimeSeriesDecoders;
using Lordetro.Em2s.Application.DataConnectors.Json.Providers.Http;
using Lordetro.Em2s.Application.DataConnectors.Json.Providers.Http.Authorization;
using Lordetro.Em2s.Application.DataConnectors.Json.Providers.Http.Requests;
using Lordetro.Em2s.Application.DataConnectors.Json.Sources;
using static Lordetro.Em2s.Application.DataConnectors.Tests.JsonAcquisitionTests;

namespace Lordetro.Em2s.Application.DataConnectors.Tests;

public class JsonRulesTests
{
    /// <summary>
    /// Pressure has one value for two timestamps. This mismatch is what makes its path give no
    /// samples.
    /// </summary>
    internal const string Document = """{"data": {"time": ["2026-12-01T10:00:00", "2026-12-01T10:00:01"], "temperature": ["20.5", "21"], "pressure": [1.5]}}""";

    /// <summary>
    /// The window runs from 00:00 to 10:00 on 2026-12-01. The request resolvers write these bounds
    /// into the URL and body.
    /// </summary>
    private static readonly DateTime Start = new(2026, 12, 1, 0, 0, 0), End = new(2026, 12, 1, 10, 0, 0);

    /// <summary>Acquires the sources over Start..End as the host does.</summary>
    internal static List<DataConnectorAcquiredDataSamples<double>> Acquire(JsonDataConnector connector,
        out DataConnectorAcquisitionContext context, params JsonDataConnectorSource[] sources)
    {
        using var services = TestHost.Services();
        context = TestHost.Acquisition(services, Start, End, sources);
        return connector.Acquire(context).Cast<DataConnectorAcquiredDataSamples<double>>().ToList();
    }

    [Fact]
    public void Acquire_gives_nothing_for_a_path_whose_counts_differ_or_a_source_without_selected_path()
    {
        using var server = new LocalHttpServer(_ => (200, Document));
        var connector = Connector(server.Url);
        var temperature = Source(connector, "temperature");

        // pressure has one value for two timestamps; the third source selects no path.
        var results = Acquire(connector, out var context, temperature, Source(connector, "pressure"), Source(connector, null));

        // A count mismatch and a missing selected path are not reported as errors. A request is
        // still sent for each of the three sources.
        Assert.Empty(context.Errors);
        Assert.Equal(3, server.Requests.Count);
        var result = Assert.Single(results);
        Assert.Same(temperature.TimeSeries, result.TimeSeries);
        Assert.Equal([20.5, 21], result.Samples.Select(s => s.Value));
    }

    [Fact]
    public void Acquire_gives_nothing_when_the_filter_selects_no_token()
    {
        using var server = new LocalHttpServer(_ => (200, Document));
        var connector = Connector(server.Url);
        ((JsonPathTimeSeriesDataDecoder)connector.DataDecoder).FilterJsonPath = "$.missing";

        var results = Acquire(connector, out var context, Source(connector, "temperature"));

        // One request is made, and a filter matching nothing gives neither samples nor an error.
        Assert.Single(server.Requests);
        Assert.Empty(results);
        Assert.Empty(context.Errors);
    }

    [Fact]
    public void Acquire_reports_an_invalid_json_body_against_the_source_time_series()
    {
        using var server = new LocalHttpServer(_ => (200, "{not json"));
        var connector = Connector(server.Url);
        var source = Source(connector, "temperature");

        var results = Acquire(connector, out var context, source);

        Assert.Empty(results);
        var error = Assert.Single(context.Errors);
        Assert.Same(source.TimeSeries, error.TimeSeries);
        Assert.IsType<JsonDataFormatException>(error.Exception);
    }

    [Fact]
    public void Acquire_reports_a_source_whose_request_answers_404_and_goes_on_with_the_others()
    {
        // Only the source carrying id=missing in its query gets a 404. The error for it does not
        // stop the other source.
        using var server = new LocalHttpServer(r => r.PathAndQuery.Contains("missing") ? (404, "") : (200, Document));
        var connector = Connector(server.Url);
        var missing = Source(connector, "temperature");
        missing.Parameters = [new JsonConnectorQueryParameter { Token = "id", Value = "missing" }];
        var found = Source(connector, "temperature");

        var results = Acquire(connector, out var context, missing, found);

        Assert.Same(found.TimeSeries, Assert.Single(results).TimeSeries);
        var error = Assert.Single(context.Errors);
        Assert.StartsWith("No results for the 'temperature' time series", error.Message);
    }

    [Theory]
    [InlineData(null, false, "1796119200")]
    [InlineData(null, true, "1796119200000")]
    [InlineData("yyyy-MM-ddTHH:mm:sszzz", false, "\"2026-12-01T12:00:00+02:00\"")]
    public void Time_decoders_give_utc_time_and_samples_of_unspecified_kind(string? format, bool milliseconds, string time)
    {
        JsonResultTimeDecoder decoder = format is null
            ? new EpochTimeDecoder { IsMilliseconds = milliseconds }
            : new FormattedTimeDecoder { TimeFormat = format };
        // The $$$ raw string needs triple braces to interpolate, so the single braces of the JSON
        // stay literal.
        using var server = new LocalHttpServer(_ => (200, $$$"""{"data": {"time": [{{{time}}}], "temperature": [20.5]}}"""));
        var connector = Connector(server.Url, decoder);

        var results = Acquire(connector, out _, Source(connector, "temperature"));

        var expected = new DateTime(2026, 12, 1, 10, 0, 0);
        using var services = TestHost.Services();
        // The JSON body holds the formatted time with quotes, but the decoder is given the bare
        // text.
        var decoded = decoder.Decode(new JsonTimeDecoderContext(TestHost.Acquisition(services, Start, End), time.Trim('"')));
        Assert.Equal(expected, decoded);
        // The decoder returns UTC, and the acquired sample keeps the same clock time with
        // Unspecified kind.
        Assert.Equal(DateTimeKind.Utc, decoded!.Value.Kind);
        var sample = Assert.Single(Assert.Single(results).Samples);
        Assert.Equal(expected, sample.Time);
        Assert.Equal(DateTimeKind.Unspecified, sample.Time.Kind);
    }

    [Theory]
    [InlineData(false, "1796083200", "1796119200")]
    [InlineData(true, "1796083200000", "1796119200000")]
    public void Unix_resolver_writes_the_window_in_the_url_and_appends_the_escaped_parameters(bool milliseconds, string from, string to)
    {
        using var server = new LocalHttpServer(_ => (200, Document));
        var connector = Connector(server.Url + "data?from={StartTime}&to={EndTime}");
        ((HttpJsonProvider)connector.Provider).RequestParametersResolver = new UnixTimeFormattedRequestPatternParameters { UseMilliseconds = milliseconds };
        var source = Source(connector, "temperature");
        // The space must become %20 and the & must become %26, so the value does not split into a
        // second parameter.
        source.Parameters = [new JsonConnectorQueryParameter { Token = "site id", Value = "A&B" }];

        Acquire(connector, out _, source);

        // The placeholders are replaced in place, and the source parameters are appended with &
        // because the URL already has a query.
        Assert.Equal($"/data?from={from}&to={to}&site%20id=A%26B", Assert.Single(server.Requests).PathAndQuery);
    }

    [Fact]
    public void Post_sends_the_resolved_body_as_json_with_the_custom_headers()
    {
        using var server = new LocalHttpServer(_ => (200, Document));
        var connector = Connector(server.Url);
        var provider = (HttpJsonProvider)connector.Provider;
        provider.RequestMethod = HttpRequestMethod.Post;
        // The placeholders inside the body are resolved to local times written without a zone, as
        // the expected body shows.
        provider.RequestBody = """{"from": "{StartTime}", "to": "{EndTime}"}""";
        provider.CustomHeaders.Add(new HttpRequestHeader { Key = "X-Api-Key", Value = "k1" });

        var results = Acquire(connector, out _, Source(connector, "temperature"));

        Assert.Single(results);
        var request = Assert.Single(server.Requests);
        Assert.Equal("POST", request.Method);
        Assert.Equal("""{"from": "2026-12-01T00:00:00", "to": "2026-12-01T10:00:00"}""", request.Body);
        // StartsWith allows a charset suffix on the content type.
        Assert.StartsWith("application/json", request.Headers["Content-Type"]);
        Assert.Equal("k1", request.Headers["X-Api-Key"]);
    }
}

public class HttpAuthorizationTests
{
    private const string Token = """{"access_token":"abc","token_type":"Bearer","expires_in":3600}""";

    private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    /// <summary>Acquires one source from {url}data with the method, the server answering {url}token with the status.</summary>
    private static (LocalHttpServer Server, DataConnectorAcquisitionContext Context, int Results) Run(
        Func<string, HttpAuthorizationMethodBase> authorization, int tokenStatus = 200)
    {
        // One server answers both the token endpoint and the data URL. A non-200 token reply has
        // an empty body.
        var server = new LocalHttpServer(r => r.PathAndQuery == "/token" ? (tokenStatus, tokenStatus == 200 ? Token : "") : (200, JsonRulesTests.Document));
        var connector = JsonAcquisitionTests.Connector(server.Url + "data");
        ((HttpJsonProvider)connector.Provider).AuthorizationMethod = authorization(server.Url + "token");
        var results = JsonRulesTests.Acquire(connector, out var context, JsonAcquisitionTests.Source(connector, "temperature"));
        return (server, context, results.Count);
    }

    [Fact]
    public void Basic_sends_the_base64_credentials()
    {
        var (server, context, results) = Run(_ => new BasicAuthorizationMethod { Username = "user", Password = "p@ss" });
        // A deconstructed variable cannot be declared in a using, so the server is disposed
        // through a discard.
        using var _ = server;

        Assert.Equal(1, results);
        Assert.Empty(context.Errors);
        Assert.Equal("Basic " + Base64("user:p@ss"), Assert.Single(server.Requests).Headers["Authorization"]);
    }

    [Theory]
    [InlineData(false, "grant_type=client_credentials")]
    [InlineData(true, "grant_type=password&username=user&password=p%40ss+w%26rd")]
    public void Bearer_methods_get_the_token_then_send_it_on_the_data_request(bool password, string form)
    {
        var (server, context, results) = Run(endpoint => password
            ? new PasswordBasedBearerAuthorizationMethod { TokenEndpoint = endpoint, Username = "user", Password = "p@ss w&rd" }
            : new OAuth2AuthorizationMethod { TokenEndpoint = endpoint, ClientId = "id", ClientSecret = "secret" });
        using var _ = server;

        Assert.Equal(1, results);
        Assert.Empty(context.Errors);
        Assert.Equal(2, server.Requests.Count);
        var (token, data) = (server.Requests[0], server.Requests[1]);
        Assert.Equal(("POST", "/token", form), (token.Method, token.PathAndQuery, token.Body));
        Assert.StartsWith("application/x-www-form-urlencoded", token.Headers["Content-Type"]);
        // Client credentials go as Basic id:secret on the token request, while the password grant
        // sends no Authorization header there.
        Assert.Equal(password ? null : "Basic " + Base64("id:secret"), token.Headers["Authorization"]);
        Assert.Equal("/data", data.PathAndQuery);
        Assert.Equal("Bearer abc", data.Headers["Authorization"]);
    }

    [Fact]
    public void Failing_token_endpoint_leaves_the_source_without_samples_and_reports_it()
    {
        var (server, context, results) = Run(endpoint => new OAuth2AuthorizationMethod { TokenEndpoint = endpoint, ClientId = "id", ClientSecret = "secret" }, 401);
        using var _ = server;

        Assert.Equal(0, results);
        // After the 401 from the token endpoint, the data request is never sent.
        Assert.Equal("/token", Assert.Single(server.Requests).PathAndQuery);
        Assert.StartsWith("No results for the 'temperature' time series", Assert.Single(context.Errors).Message);
    }

    [Fact]
    public void Pfx_certificate_is_sent_in_the_client_cert_header()
    {
        // The certificate is valid from one day before now to one day after, so it is valid
        // whenever the test runs.
        using var rsa = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=JsonRulesTests", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var file = Path.GetTempFileName();
        try
        {
            // The PFX is written to a temporary file, and the finally block deletes it even when
            // an assertion fails.
            File.WriteAllBytes(file, certificate.Export(X509ContentType.Pfx, "pw"));

            var (server, context, results) = Run(_ => new PfxCertificationAuthorizationMethod { PFXFile = file, PFXPassword = "pw" });
            using var _ = server;

            Assert.Equal(1, results);
            Assert.Empty(context.Errors);
            // GetRawCertDataString gives the certificate's DER bytes as hexadecimal, and that text
            // is what the header must carry.
            Assert.Equal(certificate.GetRawCertDataString(), Assert.Single(server.Requests).Headers["X-ARR-ClientCert"]);
        }
        finally
        {
            File.Delete(file);
        }
    }
}
