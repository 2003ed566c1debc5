/*
 * Plays other members' voice and sends the local microphone for one channel on Windows. Incoming
 * frames are queued into a mixer, and a 20 ms loop moves mixed frames into a buffered WASAPI
 * player. Captured PCM is encoded into packets that pass through an unbounded channel to a send
 * loop calling the connection service. Start, stop and dispose calls take one semaphore in turn,
 * while capture callbacks and channel-count changes share a separate lock around the frame
 * encoder. Device and send failures are reported through the status callback instead of being
 * thrown from callbacks.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.AspNetCore.SignalR;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using TorveLia.Client.Core.Audio;
using TorveLia.Client.Core.Connection;
using TorveLia.Protocol.V1;

namespace TorveLia.Client.Windows.Audio;

/// <summary>
/// The status delegate receives user-facing messages when playback, capture or sending fails, or a
/// saved preference cannot be loaded.
/// </summary>
public sealed class WindowsVoiceSession(
    ClientConnectionService connection,
    IMemberAudioPreferenceStore preferences,
    Action<string> status) : IAsyncDisposable
{
    /// <summary>
    /// Read on every capture callback under the capture lock and passed to the encoder with that
    /// buffer.
    /// </summary>
    public double MicrophoneGain { get; set; } = 1;
    /// <summary>
    /// Copied into the encoder before each captured buffer, so a change applies from the next
    /// callback.
    /// </summary>
    public int NoiseReduction { get; set; }
    public void SetAudioChannels(int channels)
    {
        // Only mono or stereo is accepted.
        if (channels is not (1 or 2))
            throw new ArgumentOutOfRangeException(nameof(channels));
        _audioChannels = channels;
        // A running capture keeps its recorder's format, so its encoder stays until the stop makes
        // a fresh one with this count; otherwise the encoder is swapped under the capture lock.
        lock (_captureGate)
            if (_recorder is null) _frameEncoder = new(channels);
    }
    /// <summary>
    /// Owned by this session and disposed in DisposeAsync; the devices taken from it are disposed
    /// by the stop methods.
    /// </summary>
    private readonly MMDeviceEnumerator _enumerator = new();
    private readonly VoiceFrameMixer _mixer = new();
    private readonly ConcurrentDictionary<string, MemberAudioPreference> _preferenceCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Used as a set of member ids whose preference load is in flight; the byte value carries
    /// nothing.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _loadingPreferences = new(StringComparer.Ordinal);
    /// <summary>
    /// Serializes the start, stop and dispose paths; the Core stop methods assume the caller
    /// already holds it.
    /// </summary>
    private readonly SemaphoreSlim _stateGate = new(1, 1);
    private readonly object _captureGate = new();
    private PcmVoiceFrameEncoder _frameEncoder = new(OpusVoiceEncoder.Channels);
    private int _audioChannels = OpusVoiceEncoder.Channels;
    private WasapiPlayer? _player;
    private MMDevice? _playbackDevice;
    private BufferedWaveProvider? _playbackBuffer;
    private CancellationTokenSource? _playbackCancellation;
    private Task? _playbackTask;
    private WasapiRecorder? _recorder;
    private MMDevice? _captureDevice;
    private MMDevice? _echoReferenceDevice;
    private Channel<OutboundFrame>? _outbound;
    private Task? _sendTask;
    /// <summary>
    /// Starts at -1 so the first Interlocked.Increment yields 0; it is never reset, so sequence
    /// numbers keep rising across later transmissions in the same session.
    /// </summary>
    private long _nextSequence = -1;
    private string? _channelId;
    private bool _disposed;
    private long _playbackTicks;

    /// <summary>
    /// True from the moment a recorder is stored, which happens before StartRecording is called,
    /// until StopTransmittingCoreAsync clears it.
    /// </summary>
    public bool IsTransmitting => _recorder is not null;

    public double Volume
    {
        get => _mixer.MasterVolume;
        set => _mixer.MasterVolume = value;
    }

    public async Task StartListeningAsync(string channelId, string speakerId, CancellationToken cancellationToken = default)
    {
        await _stateGate.WaitAsync(cancellationToken);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A request for the same channel and speaker while playback is running is a no-op;
            // anything else tears down and rebuilds.
            if (_channelId == channelId && _playbackDevice?.ID == speakerId && _player?.PlaybackState == PlaybackState.Playing &&
                _playbackTask is { IsCompleted: false })
                return;
            // Transmission stops too, because its send loop is bound to the previous channel id.
            await StopTransmittingCoreAsync();
            await StopListeningCoreAsync();

            _channelId = channelId;
            _mixer.Reset();
            var speaker = _enumerator.GetDevice(speakerId);
            try
            {
                // The buffer holds 500 ms, about 25 of the 20 ms frames the playback loop adds;
                // overflow is discarded, and ReadFully pads missing data with silence so the
                // player keeps running when no one speaks.
                var format = new WaveFormat(OpusVoiceEncoder.SampleRate, 16, VoiceFrameMixer.OutputChannels);
                _playbackBuffer = new(format, TimeSpan.FromMilliseconds(500))
                {
                    DiscardOnBufferOverflow = true,
                    ReadFully = true
                };
                _player = new WasapiPlayerBuilder()
                    .WithDevice(speaker)
                    .WithSharedMode()
                    .WithEventSync()
                    .WithLatency(60)
                    .Build();
                // Only a stop carrying an exception is reported; the Stop call in
                // StopListeningCoreAsync stays silent.
                _player.PlaybackStopped += (_, eventArgs) =>
                {
                    if (eventArgs.Exception is not null && !_disposed)
                        status("Voice playback stopped because the selected speaker became unavailable.");
                };
                _player.Init(_playbackBuffer);
                _player.Play();
                _playbackDevice = speaker;
            }
            catch
            {
                // The speaker is not yet stored in _playbackDevice here, so it is disposed
                // directly; StopListeningCoreAsync would not release it.
                if (_player is not null) await _player.DisposeAsync();
                _player = null;
                speaker.Dispose();
                _playbackBuffer = null;
                throw;
            }
            // The mixing loop starts only after the player is playing.
            _playbackCancellation = new();
            _playbackTask = RunPlaybackAsync(_playbackCancellation.Token);
        }
        finally { _stateGate.Release(); }
    }

    public void Receive(VoiceFrame frame)
    {
        // Frames are dropped after dispose, when not listening, when they belong to another
        // channel, or when they come from the current member.
        if (_disposed || _channelId is null || !string.Equals(frame.ChannelId, _channelId, StringComparison.Ordinal) ||
            string.Equals(frame.SenderId, connection.CurrentMember?.Id, StringComparison.Ordinal))
            return;
        // A default preference holding only the member id is used until a saved one arrives.
        var preference = _preferenceCache.GetOrAdd(frame.SenderId, memberId => new() { MemberId = memberId });
        try
        {
            _mixer.Queue(frame, preference);
            // A load starts only when none is running for this sender; because the key is removed
            // when a load ends, a later frame can start another one.
            if (_loadingPreferences.TryAdd(frame.SenderId, 0))
                _ = LoadPreferenceAsync(frame.SenderId);
        }
        catch (ArgumentException) { }
    }

    public void UpdatePreference(MemberAudioPreference preference)
    {
        // The cache and the mixer both receive the validated result rather than the argument.
        var validated = preference.Validate();
        _preferenceCache[validated.MemberId] = validated;
        _mixer.UpdatePreference(validated);
    }

    public async Task StartTransmittingAsync(string channelId, string microphoneId, string speakerId, CancellationToken cancellationToken = default)
    {
        await _stateGate.WaitAsync(cancellationToken);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Starting transmission replaces any earlier one; playback keeps running beside capture,
            // which uses the speaker as its echo-cancellation reference.
            await StopTransmittingCoreAsync();

            // Setting the channel here also makes Receive accept frames for it.
            _channelId = channelId;
            var microphone = _enumerator.GetDevice(microphoneId);
            MMDevice? echoReference = null;
            // A missing speaker only removes the echo reference; the microphone is then passed in
            // the reference position.
            try { echoReference = _enumerator.GetDevice(speakerId); }
            catch (ArgumentException) { AudioDiagnosticLog.Write("Echo reference unavailable; recording microphone normally", default); }
            // The channel count is fixed for this capture; SetAudioChannels during capture affects
            // only the next start.
            var format = new WaveFormat(OpusVoiceEncoder.SampleRate, 16, _audioChannels);
            var recorder = BuildRecorder(microphone, echoReference ?? microphone, format, out var echoCancellationRequested);
            // Capture callbacks are the only writer and SendFramesAsync the only reader.
            var outbound = Channel.CreateUnbounded<OutboundFrame>(new() { SingleReader = true, SingleWriter = true });

            // All fields are stored before StartRecording so that the outer catch can tear
            // everything down through StopTransmittingCoreAsync.
            AttachRecorder(recorder, outbound.Writer);
            _recorder = recorder;
            _captureDevice = microphone;
            _echoReferenceDevice = echoReference;
            _outbound = outbound;
            _sendTask = SendFramesAsync(channelId, outbound.Reader);
            // Echo-cancelling capture can build yet fail only on start. In that case one retry is
            // made with plain capture on the same outbound channel; a second failure stops the
            // transmission and propagates.
            try { recorder.StartRecording(); }
            catch (Exception error) when (echoCancellationRequested && MicrophoneStartup.IsDeviceFailure(error))
            {
                AudioDiagnosticLog.Write("Echo cancellation unavailable; trying standard capture", error);
                await recorder.DisposeAsync();
                // The replacement is stored in _recorder before it starts, so a second failure is
                // still stopped and disposed by the outer catch.
                recorder = BuildRecorderWithoutEchoCancellation(microphone, format);
                AttachRecorder(recorder, outbound.Writer);
                _recorder = recorder;
                recorder.StartRecording();
            }
        }
        catch { await StopTransmittingCoreAsync(); throw; }
        finally { _stateGate.Release(); }
    }

    public async Task StopTransmittingAsync(CancellationToken cancellationToken = default)
    {
        await _stateGate.WaitAsync(cancellationToken);
        try { await StopTransmittingCoreAsync(); }
        finally { _stateGate.Release(); }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        await _stateGate.WaitAsync(cancellationToken);
        try
        {
            await StopTransmittingCoreAsync();
            await StopListeningCoreAsync();
            // Clearing the channel makes Receive drop every later frame.
            _channelId = null;
        }
        finally { _stateGate.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        // The flag is set before waiting on the gate, so Receive and device-stop handlers stop
        // acting at once; a second call returns immediately.
        _disposed = true;
        await _stateGate.WaitAsync();
        try
        {
            await StopTransmittingCoreAsync();
            await StopListeningCoreAsync();
            _channelId = null;
        }
        finally
        {
            _stateGate.Release();
            _stateGate.Dispose();
            _enumerator.Dispose();
        }
    }

    /// <summary>
    /// Every 20 ms one mixed frame is pulled; a null result means nothing is added and the buffer
    /// pads with silence.
    /// </summary>
    private async Task RunPlaybackAsync(CancellationToken cancellationToken)
    {
        try
        {
            using PeriodicTimer timer = new(TimeSpan.FromMilliseconds(20));
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                Interlocked.Increment(ref _playbackTicks);
                byte[]? samples = _mixer.MixNextFrame();
                if (samples is not null) _playbackBuffer?.AddSamples(samples);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception error) when (error is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            status("Voice playback stopped because the selected speaker became unavailable.");
        }
    }

    /// <summary>
    /// echoCancellationRequested tells the caller whether the echo-cancelling builder succeeded, so
    /// a start-time retry without it is worth making.
    /// </summary>
    private static WasapiRecorder BuildRecorder(MMDevice microphone, MMDevice speaker, WaveFormat format, out bool echoCancellationRequested)
    {
        try
        {
            var recorder = new WasapiRecorderBuilder()
                .WithDevice(microphone)
                .WithSharedMode()
                .WithEventSync()
                .WithBufferLength(40)
                .WithFormat(format)
                .WithCommunicationsMode()
                .WithEchoCancellationReferenceEndpoint(speaker)
                .Build();
            echoCancellationRequested = true;
            return recorder;
        }
        catch (Exception error) when (MicrophoneStartup.IsDeviceFailure(error))
        {
            // A device failure while building falls back to plain capture at once.
            echoCancellationRequested = false;
            return BuildRecorderWithoutEchoCancellation(microphone, format);
        }
    }

    private static WasapiRecorder BuildRecorderWithoutEchoCancellation(MMDevice microphone, WaveFormat format)
        => new WasapiRecorderBuilder()
            .WithDevice(microphone)
            .WithSharedMode()
            .WithEventSync()
            .WithBufferLength(40)
            .WithFormat(format)
            .Build();

    /// <summary>
    /// Each recorder gets its own handlers bound to the given writer, including the retry recorder.
    /// </summary>
    private void AttachRecorder(WasapiRecorder recorder, ChannelWriter<OutboundFrame> writer)
    {
        recorder.DataAvailable += (buffer, _, _, _) => Capture(buffer, writer);
        recorder.RecordingStopped += (_, eventArgs) =>
        {
            // An unexpected stop schedules the gated public stop on the thread pool instead of
            // running it inside the device callback.
            if (eventArgs.Exception is not null && !_disposed)
            {
                status("Voice transmission stopped because the selected microphone became unavailable.");
                _ = Task.Run(() => StopTransmittingAsync());
            }
        };
    }

    /// <summary>
    /// The encoder may return zero or more packets per buffer, each stamped with the next sequence
    /// number; TryWrite on an unbounded channel fails only after completion, so packets arriving
    /// after stop are dropped.
    /// </summary>
    private void Capture(ReadOnlySpan<byte> input, System.Threading.Channels.ChannelWriter<OutboundFrame> writer)
    {
        lock (_captureGate)
        {
            _frameEncoder.NoiseReduction = NoiseReduction;
            foreach (var packet in _frameEncoder.AddPcm16(input, MicrophoneGain))
                writer.TryWrite(new(Interlocked.Increment(ref _nextSequence), packet));
        }
    }

    private async Task SendFramesAsync(string channelId, System.Threading.Channels.ChannelReader<OutboundFrame> reader)
    {
        // Frames are sent one at a time in sequence order, after the loop drains what was queued
        // before completion.
        try { await foreach (var item in reader.ReadAllAsync().ConfigureAwait(false)) await connection.SendVoiceFrameAsync(channelId, item.Sequence, item.Packet).ConfigureAwait(false); }
        catch (Exception error) when (error is InvalidOperationException or HttpRequestException or HubException)
        {
            status("Microphone audio is not reaching the server. Check your connection and podcast speaking permission.");
            // The gated stop waits for this loop, so it is scheduled separately rather than
            // awaited here.
            _ = Task.Run(() => StopTransmittingAsync());
        }
    }

    private async Task LoadPreferenceAsync(string memberId)
    {
        try
        {
            // Goes through UpdatePreference, so the loaded value is validated, cached and applied
            // to the mixer.
            UpdatePreference(await preferences.GetAsync(memberId));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            status("A saved personal audio setting could not be loaded; normal volume is being used.");
        }
        finally { _loadingPreferences.TryRemove(memberId, out _); }
    }

    private async Task StopTransmittingCoreAsync()
    {
        if (_recorder is null) return;
        // Fields are cleared before the awaits, so a nested stop that takes the gate later finds
        // nothing to stop.
        var recorder = _recorder;
        var outbound = _outbound;
        var sendTask = _sendTask;
        _recorder = null;
        _captureDevice?.Dispose();
        _captureDevice = null;
        _echoReferenceDevice?.Dispose();
        _echoReferenceDevice = null;
        _outbound = null;
        _sendTask = null;
        // The recorder is stopped and disposed before the writer is completed, so no callback
        // writes after completion.
        recorder.StopRecording();
        await recorder.DisposeAsync();
        outbound!.Writer.TryComplete();
        // Waits until every queued packet has been sent or sending has failed.
        await sendTask!;
        // A fresh encoder drops any leftover partial PCM and picks up the current channel count.
        lock (_captureGate)
            _frameEncoder = new(_audioChannels);
    }

    private async Task StopListeningCoreAsync()
    {
        if (_playbackCancellation is not null)
        {
            // The loop is cancelled and awaited before the player is disposed, so it no longer
            // adds samples to a player that is going away.
            await _playbackCancellation.CancelAsync();
            if (_playbackTask is not null) await _playbackTask;
            _playbackCancellation.Dispose();
        }
        _playbackCancellation = null;
        _playbackTask = null;
        if (_player is not null)
        {
            _player.Stop();
            await _player.DisposeAsync();
        }
        _player = null;
        _playbackDevice?.Dispose();
        _playbackDevice = null;
        _playbackBuffer = null;
        // Reset drops queued frames from the previous session.
        _mixer.Reset();
    }

    /// <summary>
    /// Carries one encoded packet with its sequence number from the capture callback to the send
    /// loop.
    /// </summary>
    private sealed record OutboundFrame(long Sequence, byte[] Packet);
}
