namespace Lordetro.Em2s.Application.DataConnectors.Json;

/// <summary>
/// Values shared by the JSON connector's serialized types.
/// </summary>
public static class Constants
{
    /// <summary>
    /// Data contract namespace of the application's serialized types.
    /// </summary>
    public const string Em2sApplicationNamespace = "http://schemas.lordetro.com/em2s/application/1.0.0";
}
