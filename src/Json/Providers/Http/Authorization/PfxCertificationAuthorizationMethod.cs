/*
 * Loads a PFX certificate from PFXFile with PFXPassword and sends its raw data as a hex string in
 * an X-ARR-ClientCert default header. No token is fetched, and the acquisition-complete hook keeps
 * the base behaviour.
 */
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;

namespace Lordetro.Em2s.Application.DataConnectors.Json.Providers.Http.Authorization;

[DataContract(Namespace = Constants.Em2sApplicationNamespace)]
[LocalizableDisplayName(typeof(JsonDataConnectorResources),
    nameof(JsonDataConnectorResources.PfxCertificationAuthorizationMethod))]
public class PfxCertificationAuthorizationMethod : HttpAuthorizationMethodBase
{
    [DataMember(Name = "PFXFile"), Required, ConfigurationPersistable]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.PFXFile))]
    public string PFXFile { get; set; }

    [DataMember(Name = "PFXPassword"), Required, ConfigurationPersistable]
    [LocalizableDisplayName(typeof(JsonDataConnectorResources), nameof(JsonDataConnectorResources.PFXPassword))]
    public string PFXPassword { get; set; }

    public override Task ApplyAuthorizationsAsync(HttpClient httpClient)
    {
        // The file is read on every call. A missing file or wrong password throws a
        // CryptographicException before any header is set.
        var certificate = new X509Certificate2(PFXFile, PFXPassword);

        // Headers.Add appends rather than replaces, so each call on the same client adds another
        // value under this header name.
        httpClient.DefaultRequestHeaders.Add("X-ARR-ClientCert", certificate.GetRawCertDataString());

        return Task.CompletedTask;
    }
}
