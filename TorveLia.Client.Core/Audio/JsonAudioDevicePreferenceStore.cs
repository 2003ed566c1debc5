/*
 * Loads and saves the single device and sound preference as JSON, with one lock covering both
 * reads and writes.
 */
namespace TorveLia.Client.Core.Audio;

using System.Text.Json;

/// <summary>Stores local voice and music devices and sound settings in a JSON file.</summary>
public sealed class JsonAudioDevicePreferenceStore(string filePath)
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Resolved once, so a later change of working directory does not redirect the file.
    /// </summary>
    private readonly string _filePath = Path.GetFullPath(filePath);

    public async Task<AudioDevicePreference> GetAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // A missing file, or one holding JSON null, yields null devices with every other
            // setting at its default.
            if (!File.Exists(_filePath)) return new(null, null);
            await using var stream = File.OpenRead(_filePath);
            return await JsonSerializer.DeserializeAsync<AudioDevicePreference>(stream, cancellationToken: cancellationToken)
                ?? new(null, null);
        }
        finally { _gate.Release(); }
    }
    public async Task SaveAsync(AudioDevicePreference preference, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            var temporary = _filePath + ".new";
            // Written to .new with write-through and then moved over the target, so a failed write
            // leaves the previous file in place.
            await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
                await JsonSerializer.SerializeAsync(stream, preference, cancellationToken: cancellationToken);
            File.Move(temporary, _filePath, true);
        }
        finally { _gate.Release(); }
    }
}
