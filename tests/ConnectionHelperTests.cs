/*
 * Covers three connection helpers: choosing and checking the server address, deciding when an
 * update manifest offers an update, and the device identity kept in a file.
 * ClientServerAddress.Resolve takes the command-line arguments, an environment value and a
 * fallback Uri, in that priority. Its built-in official test server is the last resort.
 * ClientUpdateManifest.NewerVersion compares against the running version first and validates the
 * manifest only when it is newer. DeviceIdentityStore creates an ID once and refuses to replace a
 * damaged one.
 */
using TorveLia.Client.Core.Connection;

namespace TorveLia.Client.Core.Tests;

public sealed class ConnectionHelperTests
{
    /// <summary>
    /// Turns the fallback text into a Uri and returns the resolved address as AbsoluteUri, so the
    /// expected strings include the trailing slash.
    /// </summary>
    private static string Resolve(string[] arguments, string? environment = null, string? fallback = null) =>
        ClientServerAddress.Resolve(arguments, environment, fallback is null ? null : new Uri(fallback)).AbsoluteUri;

    [Fact]
    public void ServerAddressComesFromArgumentThenEnvironmentThenDefault()
    {
        const string environment = "https://env.example/chat";
        // Both "--server value" and "--server=value" work. The option name ignores case, and the
        // first occurrence wins over later ones and over the environment.
        Assert.Equal("https://arg.example:8443/voice/", Resolve(["--no-update-check", "--server", "https://arg.example:8443/voice"], environment));
        Assert.Equal("https://arg.example/", Resolve(["--SERVER=https://arg.example", "--server=https://later.example"], environment));
        Assert.Equal("https://env.example/chat/", Resolve(["--no-auto-sign-in"], environment, "https://default.example/"));
        // An empty "--server=" counts as absent and falls through to the environment, and a blank
        // environment value falls through to the fallback.
        Assert.Equal("https://env.example/chat/", Resolve(["--server="], environment, "https://default.example/"));
        Assert.Equal("https://default.example/", Resolve([], " ", "https://default.example"));
        Assert.Equal(ClientServerAddress.OfficialTestServer.AbsoluteUri, Resolve([]));
        // Extra trailing slashes collapse to one so relative API paths stay under the base.
        Assert.Equal("https://arg.example/voice/", Resolve(["--server=https://arg.example/voice//"]));
    }

    [Fact]
    public void OnlyACleanHttpsServerAddressIsAccepted()
    {
        // These are refused: --server with no value, plain http, credentials, a query, a fragment
        // and a bare host. Environment and fallback values face the same https rule.
        string[][] refused = [["--server"], ["--server=http://arg.example/"], ["--server=https://user:pw@arg.example/"],
            ["--server=https://arg.example/?tenant=1"], ["--server=https://arg.example/#top"], ["--server=arg.example"]];
        foreach (var arguments in refused)
            Assert.Throws<ArgumentException>(() => Resolve(arguments));
        Assert.Throws<ArgumentException>(() => Resolve([], "ftp://env.example/"));
        Assert.Throws<ArgumentException>(() => Resolve([], null, "http://default.example/"));
    }

    private static readonly Uri Origin = new("https://chat.example:8443/");
    private static readonly Version Current = new(1, 2, 3, 0);
    private static readonly ClientUpdateManifest Good =
        new("1.2.4", "https://chat.example:8443/chat-client/downloads/setup.exe", new string('a', 32) + new string('F', 32), 5_000_000);

    [Fact]
    public void AnUpdateIsOfferedOnlyWhenNewer()
    {
        Assert.Equal(new Version(1, 2, 4), Good.NewerVersion(Current, Origin));
        Assert.Equal(new Version(1, 3, 0, 0), (Good with { Version = "1.3.0.0" }).NewerVersion(Current, Origin));
        // Same, older and malformed versions are no update, and a stale manifest never throws.
        foreach (var version in new[] { "1.2.3", "1.2.2", "1.2.4.1", "1.3", "one" })
            Assert.Null((Good with { Version = version, Size = 0, Sha256 = "", Url = "" }).NewerVersion(Current, Origin));
    }

    [Fact]
    public void ANewerUpdateWithBadSizeDigestOrAddressIsRefused()
    {
        // Every manifest here is newer and must throw InvalidDataException. The cases are a size
        // of 999,999 or 200,000,001, and a 63-digit, non-hex or null digest. The rest are URLs
        // that leave https, the host, port 8443 or the downloads path, add user info, a query or a
        // fragment, end other than .exe, or are relative.
        ClientUpdateManifest[] refused =
        [
            Good with { Size = 999_999 }, Good with { Size = 200_000_001 },
            Good with { Sha256 = Good.Sha256[1..] }, Good with { Sha256 = "g" + Good.Sha256[1..] }, Good with { Sha256 = null! },
            .. new[]
            {
                "http://chat.example:8443/chat-client/downloads/setup.exe", "https://other.example:8443/chat-client/downloads/setup.exe",
                "https://chat.example/chat-client/downloads/setup.exe", "https://me@chat.example:8443/chat-client/downloads/setup.exe",
                "https://chat.example:8443/chat-client/downloads/setup.exe?v=2", "https://chat.example:8443/chat-client/downloads/setup.exe#x",
                "https://chat.example:8443/other/setup.exe", "https://chat.example:8443/chat-client/downloads/setup.msi", "/chat-client/downloads/setup.exe",
            }.Select(url => Good with { Url = url }),
        ];
        foreach (var manifest in refused)
            Assert.Throws<InvalidDataException>(() => manifest.NewerVersion(Current, Origin));
        // The 200,000,000 limit itself passes, and the .exe ending is matched without case.
        Assert.NotNull((Good with { Size = 200_000_000, Url = Good.Url.Replace(".exe", ".EXE") }).NewerVersion(Current, Origin));
    }

    [Fact]
    public void TheDeviceIdentityIsCreatedOnceAndKept()
    {
        using var folder = new TempFolder();
        var path = folder.File("TorveLia", "device-id");

        // The ID is 32 lowercase hex characters, and a second store reads the same one back.
        var id = new DeviceIdentityStore(path).GetOrCreate();

        Assert.Matches("^[0-9a-f]{32}$", id);
        Assert.Equal(id, new DeviceIdentityStore(path).GetOrCreate());
        // Only the ID file is left in its folder, so creating it leaves no other files behind.
        Assert.Equal([Path.GetFileName(path)], Directory.GetFiles(Path.GetDirectoryName(path)!).Select(Path.GetFileName));
        // A damaged file is reported, never silently replaced with a new identity.
        File.WriteAllText(path, id[1..]);
        Assert.Throws<InvalidDataException>(() => new DeviceIdentityStore(path).GetOrCreate());
        Assert.Equal(id[1..], File.ReadAllText(path));
    }
}
