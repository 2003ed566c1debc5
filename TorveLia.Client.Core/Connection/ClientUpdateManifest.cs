namespace TorveLia.Client.Core.Connection;

/// <summary>Provides server-controlled update metadata.</summary>
public sealed record ClientUpdateManifest(string Version, string Url, string Sha256, long Size)
{
    /// <summary>Returns an update only after strictly validating version, size, digest, and same-origin HTTPS artifact metadata. Unexpected values fail closed.</summary>
    /// <exception cref="System.IO.InvalidDataException">Throws when manifest artifact metadata is malformed or untrusted.</exception>
    public Version? NewerVersion(Version current, Uri trustedOrigin)
    {
        if (!System.Version.TryParse(Version, out var parsed) || parsed.Revision > 0 || parsed.Build < 0)
            return null;
        var normalized = new Version(parsed.Major, parsed.Minor, parsed.Build, 0);
        if (normalized <= current) return null;
        // Artifact checks run only once the version is newer, so stale manifests never throw.
        if (Size is < 1_000_000 or > 200_000_000 || Sha256?.Length != 64 || !Sha256.All(Uri.IsHexDigit))
            throw new System.IO.InvalidDataException("Invalid update file metadata.");
        // The download must share the server's host and port and sit under the fixed downloads
        // path.
        if (!Uri.TryCreate(Url, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.Host != trustedOrigin.Host || uri.Port != trustedOrigin.Port || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 || !uri.AbsolutePath.StartsWith("/chat-client/downloads/", StringComparison.Ordinal) || !uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new System.IO.InvalidDataException("Untrusted update address.");
        return parsed;
    }
}
