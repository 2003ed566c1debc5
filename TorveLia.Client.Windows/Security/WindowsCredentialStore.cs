using System.Security.Cryptography;
using System.Text.Json;

namespace TorveLia.Client.Windows.Security;

/// <summary>
/// One saved username and secret (sign-in, registration receipt or recovery trust) in a file that
/// only the current Windows user can decrypt (DPAPI), with JSON inside.
/// </summary>
public sealed class WindowsCredentialStore(string path)
{
    /// <summary>
    /// The sign-in file in the default folder; MainWindow replaces this store with one in its data
    /// folder.
    /// </summary>
    public WindowsCredentialStore() : this(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorveLia", "sign-in.dat")) { }

    /// <summary>
    /// Null when nothing is saved. A file that cannot be decrypted or parsed throws, so callers can
    /// clear it.
    /// </summary>
    public async Task<SavedCredential?> GetAsync()
    {
        if (!File.Exists(path)) return null;
        var json = ProtectedData.Unprotect(await File.ReadAllBytesAsync(path), null, DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize<SavedCredential>(json);
    }

    public async Task SaveAsync(string username, string secret)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var json = JsonSerializer.SerializeToUtf8Bytes(new SavedCredential(username, secret));
        await File.WriteAllBytesAsync(path, ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// Checking first keeps a missing folder from throwing, since sign-out clears stores that may
    /// never have been written.
    /// </summary>
    public void Clear()
    {
        if (File.Exists(path)) File.Delete(path);
    }
}

/// <summary>
/// Password holds whichever secret the store keeps: a password or a server token.
/// </summary>
public sealed record SavedCredential(string Username, string Password);
