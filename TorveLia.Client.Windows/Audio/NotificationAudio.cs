/*
 * Plays short cue files on a chosen output device, one cue at a time. Each call cancels the
 * previous cue's token and creates its own token that expires after 2 s. A semaphore makes
 * playbacks run one after another, so a newer cue waits until the older one has stopped.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace TorveLia.Client.Windows.Audio;

public sealed class NotificationAudio : IAsyncDisposable
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private CancellationTokenSource? _current;
    private DateTimeOffset _lastDirectMessage;
    public async Task PlayAsync(string cue, string deviceId, float volume, bool suppressAfterDirectMessage = true)
    {
        // Channel message and mention cues are skipped for 5 s after a direct message cue, without
        // cutting short the cue that is playing.
        if (suppressAfterDirectMessage && cue is Client.Core.Audio.MessageSoundCue.ChannelMessage or Client.Core.Audio.MessageSoundCue.ChannelMention && DateTimeOffset.UtcNow - _lastDirectMessage < TimeSpan.FromSeconds(5)) return;
        // Cancelling cuts the older cue's delay short, so it stops and releases the gate for this
        // call.
        _current?.Cancel();
        // The 2000 ms timeout limits both the wait for the gate and the playback itself.
        var token = new CancellationTokenSource(2000);
        _current = token;
        if (cue == Client.Core.Audio.MessageSoundCue.DirectMessage) _lastDirectMessage = DateTimeOffset.UtcNow;
        using var enumerator = new MMDeviceEnumerator();
        using var device = enumerator.GetDevice(deviceId);
        // Clamping means a volume of 0 still plays at 5%.
        using var source = new AudioFileReader(NotificationSound.ResourcePath(cue)) { Volume = Math.Clamp(volume, .05f, 1f) };
        await using var output = new WasapiPlayerBuilder().WithDevice(device).WithSharedMode().WithEventSync().WithLatency(60).Build();
        // If this wait is cancelled by a newer cue or by the timeout, OperationCanceledException
        // escapes to the caller and the using declarations dispose the output.
        await _gate.WaitAsync(token.Token);
        try
        {
            output.Init(source);
            output.Play();
            try
            {
                // A 700 ms clip waits 700 ms, and a 5 s clip is cut off at 2000 ms.
                await Task.Delay(Math.Min(2000, (int)source.TotalTime.TotalMilliseconds), token.Token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            output.Stop();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        _current?.Cancel();
        // Waiting for the gate lets any cue that is playing finish stopping before disposal
        // returns.
        await _gate.WaitAsync();
        _gate.Release();
    }

    public void Stop() => _current?.Cancel();
}
