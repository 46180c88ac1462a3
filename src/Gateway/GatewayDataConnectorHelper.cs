/*
 * Makes arbitrary text safe for identifiers by replacing each character outside ASCII letters,
 * digits and underscore with one underscore, so "a.b c-é" becomes "a_b_c__".
 */
#pragma warning disable CA1307 // Specify StringComparison
#pragma warning disable CA1310 // Specify StringComparison

namespace Lordetro.Em2s.Application.DataConnectors.Gateway;

using System.Text.RegularExpressions;

public static partial class GatewayDataConnectorHelper
{
    private const string ReplacementCharacter = "_";

    [GeneratedRegex("[^A-Za-z0-9_]", RegexOptions.Singleline)]
    internal static partial Regex UnsupportedCharacters();

    internal static string ReplaceUnsupportedCharacters(this string input)
    {
        return UnsupportedCharacters().Replace(input, ReplacementCharacter);
    }
}
