/*
 * Keeps per-member sound overrides as one JSON object mapping member ID to preference. Every read
 * and save runs under one lock; a save reloads the whole file, validates the incoming entry,
 * replaces any entry with the same ID and rewrites the file through a temporary copy. Entries
 * loaded from disk are validated again and re-keyed by their own member ID.
 */
namespace TorveLia.Client.Core.Audio;

using System.Text.Json;

/// <summary>Stores per-member local sound overrides in a JSON file keyed by protocol <c>MemberId</c>.</summary>
/// <remarks>
/// Overrides never enter <see cref="AudioDevicePreference"/>: they are intentionally a separate
/// local adjustment. Lookups for a member with no saved override return
/// <see cref="MemberAudioPreference"/> defaults.
/// </remarks>
public sealed class JsonMemberAudioPreferenceStore : IMemberAudioPreferenceStore
{
    /// <summary>
    /// Web defaults write camel-case names and read them case-insensitively; indentation keeps the
    /// file readable when opened by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _filePath;

    public JsonMemberAudioPreferenceStore(string filePath)
    {
        _filePath = Path.GetFullPath(string.IsNullOrWhiteSpace(filePath)
            ? throw new ArgumentException("A preference file path is required.", nameof(filePath))
            : filePath);
    }

    public async Task<MemberAudioPreference> GetAsync(string memberId, CancellationToken cancellationToken = default)
    {
        // Normalizing before the gate lets a blank ID fail at once without waiting on the lock.
        var normalizedMemberId = NormalizeMemberId(memberId);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var all = await ReadAllAsync(cancellationToken);
            return all.TryGetValue(normalizedMemberId, out var existing)
                ? existing
                : new MemberAudioPreference { MemberId = normalizedMemberId };
        }
        finally { _gate.Release(); }
    }

    public async Task SaveAsync(MemberAudioPreference preference, CancellationToken cancellationToken = default)
    {
        // Validation runs before the lock, and the entry is stored under the validated MemberId
        // rather than anything from the caller's object.
        var validated = preference.Validate();
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var all = await ReadAllAsync(cancellationToken);
            all[validated.MemberId] = validated;
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            var temporaryPath = _filePath + ".new";
            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.WriteThrough | FileOptions.Asynchronous))
                await JsonSerializer.SerializeAsync(stream, all, JsonOptions, cancellationToken);
            File.Move(temporaryPath, _filePath, overwrite: true);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Takes no lock itself; both public methods call it while holding the gate.
    /// </summary>
    private async Task<Dictionary<string, MemberAudioPreference>> ReadAllAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_filePath)) return new(StringComparer.Ordinal);
        await using var stream = new FileStream(
            _filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 4096,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        // Keys in the file are discarded; if two entries validate to the same MemberId,
        // ToDictionary throws an ArgumentException and the whole read fails.
        var loaded = await JsonSerializer.DeserializeAsync<Dictionary<string, MemberAudioPreference>>(stream, JsonOptions, cancellationToken)
            ?? new Dictionary<string, MemberAudioPreference>();
        // Re-key on the protocol MemberId so a hand-edited or older file cannot drift from its key.
        return loaded
            .Select(pair => pair.Value.Validate())
            .ToDictionary(item => item.MemberId, StringComparer.Ordinal);
    }

    private static string NormalizeMemberId(string memberId)
    {
        if (string.IsNullOrWhiteSpace(memberId))
            throw new ArgumentException("A stable member ID is required.", nameof(memberId));
        // Only surrounding whitespace is removed and keys compare ordinally, so " m1 " finds "m1"
        // but "M1" is a different member.
        return memberId.Trim();
    }
}
