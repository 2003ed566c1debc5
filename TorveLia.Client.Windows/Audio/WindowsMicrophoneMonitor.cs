/*
 * Plays the user's own microphone back to them through the same path that voice takes. The
 * recorder delivers 16-bit PCM blocks to a frame encoder, and each resulting Opus frame is
 * decoded, queued in a 200 ms buffer and played on the chosen speaker through a volume stage. At
 * most every 100 ms, the peak of a decoded frame is raised through LevelChanged. StartAsync and
 * StopAsync take the same semaphore. Callbacks compare their own recorder or player with the
 * current field, so events from an instance that has been torn down are ignored.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace TorveLia.Client.Windows.Audio;

public sealed class WindowsMicrophoneMonitor : IAsyncDisposable
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Holding this lock means blocks are never encoded and decoded at the same time, and it guards
    /// _lastLevelReport.
    /// </summary>
    private readonly object _processing = new();
    private WasapiRecorder? _capture;
    private WasapiPlayer? _output;
    private MMDevice? _microphone;
    private MMDevice? _speaker;
    private string? _microphoneId;
    private string? _speakerId;
    private VolumeSampleProvider? _volumeProvider;
    /// <summary>
    /// This holds the TickCount64 value of the last level report.
    /// </summary>
    private long _lastLevelReport;
    /// <summary>
    /// The volume is kept here so a restarted session starts at the last level set.
    /// </summary>
    private float _volume = 1;

    public event Action<float>? LevelChanged;
    public event Action<Exception>? Failed;
    /// <summary>
    /// The gain is read for each capture block, so a change applies from the next block.
    /// </summary>
    public double MicrophoneGain { get; set; } = 1;
    /// <summary>
    /// This becomes false as soon as StopCoreAsync clears _capture, before the devices have
    /// finished shutting down.
    /// </summary>
    public bool IsRunning => _capture is not null;
    /// <summary>
    /// The value is copied into the encoder at the start of each block.
    /// </summary>
    public int NoiseReduction { get; set; }

    public float Volume
    {
        get => _volume;
        set
        {
            // A value of 3 becomes 2. The level applies at once if a session is running.
            _volume = Math.Clamp(value, 0, 2);
            if (_volumeProvider is not null) _volumeProvider.Volume = _volume;
        }
    }

    public async Task StartAsync(string microphoneId, string speakerId)
    {
        await _gate.WaitAsync();
        try
        {
            // A running session on the same pair of devices is kept; any other call restarts from
            // a clean stop.
            if (IsRunning && _microphoneId == microphoneId && _speakerId == speakerId) return;
            await StopCoreAsync();
            using var enumerator = new MMDeviceEnumerator();
            try
            {
                _microphone = enumerator.GetDevice(microphoneId);
                _speaker = enumerator.GetDevice(speakerId);
                var format = new WaveFormat(Client.Core.Audio.OpusVoiceEncoder.SampleRate, 16, Client.Core.Audio.OpusVoiceEncoder.Channels);
                // When the buffer is full, new audio is dropped instead of throwing. When it is
                // empty, ReadFully returns silence so the player keeps running.
                var buffer = new BufferedWaveProvider(format, bufferDuration: TimeSpan.FromMilliseconds(200))
                {
                    DiscardOnBufferOverflow = true,
                    ReadFully = true
                };
                var encoder = new Client.Core.Audio.PcmVoiceFrameEncoder(Client.Core.Audio.OpusVoiceEncoder.Channels);
                var decoder = new Client.Core.Audio.OpusVoiceDecoder(Client.Core.Audio.OpusVoiceEncoder.Channels);
                var capture = new WasapiRecorderBuilder()
                    .WithDevice(_microphone)
                    .WithSharedMode()
                    .WithEventSync()
                    .WithBufferLength(40)
                    .WithFormat(format)
                    .Build();
                // The recorder is assigned before its handlers are attached so that the check in
                // the handler matches it.
                _capture = capture;
                capture.DataAvailable += (pcm, _, _, _) =>
                {
                    // StopCoreAsync clears _capture first, so blocks that arrive after a stop or
                    // restart are dropped here.
                    if (_capture != capture) return;
                    try
                    {
                        lock (_processing)
                        {
                            encoder.NoiseReduction = NoiseReduction;
                            // A block can yield any number of Opus frames, and each one is decoded
                            // so the speaker plays the codec's output rather than the raw
                            // microphone.
                            foreach (var opus in encoder.AddPcm16(pcm, MicrophoneGain))
                            {
                                var decoded = decoder.Decode(opus);
                                // AsBytes views the decoded samples as bytes without copying them.
                                buffer.AddSamples(MemoryMarshal.AsBytes(decoded.AsSpan()));
                                var now = Environment.TickCount64;
                                // Levels are limited to one report per 100 ms, whatever the frame
                                // rate.
                                if (now - _lastLevelReport >= 100)
                                {
                                    _lastLevelReport = now;
                                    var peak = 0;
                                    // Widening to int avoids the overflow that Math.Abs throws on
                                    // the lowest 16-bit value. A peak of 16384 is reported as 0.5.
                                    foreach (var sample in decoded) peak = Math.Max(peak, Math.Abs((int)sample));
                                    LevelChanged?.Invoke(peak / 32768f);
                                }
                            }
                        }
                    }
                    catch (Exception exception) when (Client.Core.Audio.MicrophoneStartup.IsDeviceFailure(exception))
                    {
                        // Only device failures are reported here; any other exception leaves the
                        // handler.
                        Failed?.Invoke(exception);
                    }
                };
                capture.RecordingStopped += (_, args) =>
                {
                    // Only a failure from the current recorder is reported.
                    if (args.Exception is { } error && _capture == capture) Failed?.Invoke(error);
                };
                _volumeProvider = new VolumeSampleProvider(buffer.ToSampleProvider()) { Volume = _volume };
                var output = new WasapiPlayerBuilder()
                    .WithDevice(_speaker)
                    .WithSharedMode()
                    .WithEventSync()
                    .WithLatency(60)
                    .Build();
                _output = output;
                output.PlaybackStopped += (_, args) =>
                {
                    if (args.Exception is { } error && _output == output) Failed?.Invoke(error);
                };
                // Playback starts before recording, so the player reads silence until the first
                // frames arrive.
                _output.Init(_volumeProvider.ToWaveProvider());
                _output.Play();
                capture.StartRecording();
                // The IDs are stored only after everything has started, so a failed start leaves
                // them null and the next call retries.
                _microphoneId = microphoneId;
                _speakerId = speakerId;
            }
            catch
            {
                // Whatever was created before the failure is torn down, and then the original
                // exception is rethrown.
                await StopCoreAsync();
                throw;
            }
        }
        finally { _gate.Release(); }
    }

    public async Task StopAsync()
    {
        await _gate.WaitAsync();
        try { await StopCoreAsync(); }
        finally { _gate.Release(); }
    }

    private async Task StopCoreAsync()
    {
        // The instances are captured and the fields cleared before teardown, so their late
        // callbacks fail the identity checks.
        var capture = _capture;
        var output = _output;
        var microphone = _microphone;
        var speaker = _speaker;
        _capture = null;
        _output = null;
        _microphone = null;
        _speaker = null;
        _volumeProvider = null;
        _microphoneId = null;
        _speakerId = null;
        try
        {
            if (capture is not null)
            {
                // Device-failure errors during the stop are logged rather than thrown, so the rest
                // of the teardown still runs.
                try { capture.StopRecording(); }
                catch (Exception exception) when (Client.Core.Audio.MicrophoneStartup.IsDeviceFailure(exception))
                {
                    AudioDiagnosticLog.Write("Stopping microphone monitor", exception);
                }
                try { await capture.DisposeAsync(); }
                catch (Exception exception) when (Client.Core.Audio.MicrophoneStartup.IsDeviceFailure(exception))
                {
                    AudioDiagnosticLog.Write("Disposing microphone monitor", exception);
                }
            }
        }
        finally
        {
            // The player and the devices are released even if the recorder teardown throws an
            // error that is not a device failure.
            try
            {
                if (output is not null)
                {
                    try { output.Stop(); }
                    finally { await output.DisposeAsync(); }
                }
            }
            finally
            {
                // The devices are released last, after the recorder and player that used them.
                microphone?.Dispose();
                speaker?.Dispose();
            }
        }
    }

    /// <summary>
    /// Disposal goes through StopAsync, so it waits for any start or stop that is in progress.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync();
}
