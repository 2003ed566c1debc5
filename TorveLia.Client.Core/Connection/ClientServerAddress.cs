namespace TorveLia.Client.Core.Connection;

/// <summary>
/// Resolves the TorveLia server address used by client APIs and realtime hubs.
/// </summary>
public static class ClientServerAddress
{
    /// <summary>
    /// Gets the official public test server address.
    /// </summary>
    public static readonly Uri OfficialTestServer = new("https://voice-chat.example/client-test/", UriKind.Absolute);

    /// <summary>
    /// Resolves a complete HTTPS server address from command-line arguments before environment values and the official test address.
    /// </summary>
    /// <param name="arguments">The command-line arguments.</param>
    /// <param name="environmentValue">The optional environment fallback value.</param>
    /// <param name="defaultAddress">The server address used when the launcher provides neither input; when omitted, resolves to <see cref="OfficialTestServer"/>.</param>
    /// <returns>An HTTPS server address with a trailing slash.</returns>
    /// <exception cref="ArgumentException">Argument is missing, malformed, or uses an unsafe address form.</exception>
    public static Uri Resolve(IReadOnlyList<string> arguments, string? environmentValue = null, Uri? defaultAddress = null)
    {
        ArgumentNullException.ThrowIfNull(arguments);

        string? value = null;
        for (var i = 0; i < arguments.Count; i++)
        {
            // The first server option wins, so a later one is ignored; "--server=" with nothing
            // after it falls through to the environment value.
            if (arguments[i].StartsWith("--server=", StringComparison.OrdinalIgnoreCase))
            {
                value = arguments[i]["--server=".Length..];
                break;
            }
            if (string.Equals(arguments[i], "--server", StringComparison.OrdinalIgnoreCase))
            {
                // A bare "--server" as the last argument is an error rather than a silent fallback
                // to the default.
                if (++i >= arguments.Count) throw new ArgumentException("The --server option requires an HTTPS address.", nameof(arguments));
                value = arguments[i];
                break;
            }
        }
        if (string.IsNullOrWhiteSpace(value)) value = environmentValue;

        // Whitespace-only input counts as absent, and the default address goes through the same
        // HTTPS checks as parsed input.
        var address = string.IsNullOrWhiteSpace(value) ? defaultAddress ?? OfficialTestServer : Parse(value);
        return Normalize(address);
    }

    private static Uri Parse(string value)
    {
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var address)) throw new ArgumentException("The TorveLia server address is invalid.", nameof(value));
        return address;
    }

    private static Uri Normalize(Uri address)
    {
        // Credentials, query and fragment are rejected so relative API and hub paths resolve
        // against a plain base.
        if (address.Scheme != Uri.UriSchemeHttps || address.UserInfo.Length > 0 || address.Query.Length > 0 || address.Fragment.Length > 0)
            throw new ArgumentException("The TorveLia server address must be a clean HTTPS address.", nameof(address));
        // Relative paths only append under the base when it ends in a slash, e.g.
        // ".../client-test" becomes ".../client-test/".
        var builder = new UriBuilder(address) { Path = address.AbsolutePath.TrimEnd('/') + "/" };
        return builder.Uri;
    }
}
