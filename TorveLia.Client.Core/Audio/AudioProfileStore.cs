/*
 * Keeps named audio presets in one JSON array file. Saves take a lock, reload the list, drop any
 * preset with the same name and rewrite the whole list sorted by name.
 */
using System.Text.Json;

namespace TorveLia.Client.Core.Audio;

public sealed record AudioProfile(string Name, AudioDevicePreference Devices);

/// <summary>Persists deliberately named device and sound presets in application storage.</summary>
public sealed class AudioProfileStore
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string _filePath;

    public AudioProfileStore(string filePath)
    {
        _filePath = filePath;
    }

    public async Task<IReadOnlyList<AudioProfile>> GetAsync()
    {
        if (!File.Exists(_filePath))
            return [];
        await using var stream = File.OpenRead(_filePath);
        return await JsonSerializer.DeserializeAsync<AudioProfile[]>(stream) ?? [];
    }

    public async Task SaveAsync(AudioProfile profile)
    {
        var name = profile.Name.Trim();
        // Length is checked after trimming, so a name of only spaces fails as zero characters;
        // control characters also fail, though the message mentions only length.
        if (name.Length is < 1 or > 60 || name.Any(char.IsControl))
            throw new ArgumentException("Profile names must contain 1 through 60 characters.");
        await _gate.WaitAsync();
        try
        {
            // GetAsync takes no lock, so calling it inside the gate cannot deadlock; matching
            // ignores case, so saving "Calm" replaces "calm".
            var profiles = (await GetAsync()).Where(item =>
                !string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
            profiles.Add(profile with { Name = name });
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_filePath))!);
            // Writing to a .new file and then moving it over the target leaves the old file whole
            // if serialization fails.
            var temporary = _filePath + ".new";
            await using (var stream = File.Create(temporary))
                await JsonSerializer.SerializeAsync(stream, profiles.OrderBy(item => item.Name).ToArray());
            File.Move(temporary, _filePath, true);
        }
        finally { _gate.Release(); }
    }
}
