/*
 * Runs a stop step and then an apply step as one switch, letting only one switch run at a time
 * while IsChanging reports it.
 */
namespace TorveLia.Client.Core.Audio;

/// <summary>Serializes device switches and reports whether a switch is in progress.</summary>
public sealed class AudioSettingsTransition
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private int _changing;

    public bool IsChanging => Volatile.Read(ref _changing) != 0;

    public async Task ApplyAsync(Func<Task> stop, Func<Task> apply)
    {
        await _gate.WaitAsync();
        try
        {
            Volatile.Write(ref _changing, 1);
            await stop();
            await apply();
        }
        finally
        {
            // Cleared in finally, so a step that throws still ends the switch.
            Volatile.Write(ref _changing, 0);
            _gate.Release();
        }
    }
}
