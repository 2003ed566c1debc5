using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using TorveLia.Client.Core.Connection;
using TorveLia.Protocol.V1;

namespace TorveLia.Client.Windows.Audio;

/// <summary>Synchronizes one cached track to the room's music position.</summary>
public sealed class WindowsMusicPlayer : IAsyncDisposable
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private WasapiPlayer? _player;
    private WaveStream? _reader;
    private VolumeSampleProvider? _volume;
    private MMDevice? _device;
    private string? _path;
    private string? _trackId;
    private string? _speakerId;
    // Survives local playback restarts.
    private float _requestedVolume = .6f;

    /// <summary>Sets the local music level.</summary>
    public float Volume
    {
        // Volatile, because Volume may be read and written outside the gate.
        get => Volatile.Read(ref _requestedVolume);
        set
        {
            var clamped = Math.Clamp(value, 0f, 1f);
            Volatile.Write(ref _requestedVolume, clamped);
            // Applies at once when playback exists; otherwise it is used on the next start.
            _volume?.Volume = clamped;
        }
    }

    /// <summary>
    /// Calls are serialized, so playback is never torn down and rebuilt concurrently.
    /// </summary>
    public async Task SynchronizeAsync(ClientConnectionService connection, string channelId, string speakerId, MusicState state)
    {
        await _gate.WaitAsync();
        try { await SynchronizeCoreAsync(connection, channelId, speakerId, state); }
        finally { _gate.Release(); }
    }

    private async Task SynchronizeCoreAsync(ClientConnectionService connection, string channelId, string speakerId, MusicState state)
    {
        // Anything other than a current song that is not paused stops playback and releases it.
        if (state.Current is null || state.Paused)
        {
            await DisposeCoreAsync();
            return;
        }
        // The same track on the same speaker that is still playing has its volume refreshed, and
        // follows a seek once the room's position is more than about two seconds from its own.
        if (_player is not null && _volume is not null && _trackId == state.Current.Id && _speakerId == speakerId
            && _player.PlaybackState == PlaybackState.Playing)
        {
            _volume.Volume = Volume;
            var position = TimeSpan.FromSeconds(state.PositionSeconds);
            if ((_reader!.CurrentTime - position).Duration() > TimeSpan.FromSeconds(2))
                _reader.CurrentTime = position < _reader.TotalTime ? position : _reader.TotalTime;
            return;
        }
        // Any other change rebuilds playback from scratch.
        await DisposeCoreAsync();
        _trackId = state.Current.Id;
        _speakerId = speakerId;
        try
        {
            // Unique temporary file per start; DisposeCoreAsync deletes it.
            _path = Path.Combine(Path.GetTempPath(), $"torvelia-music-{Guid.NewGuid():N}.opus");
            await connection.DownloadDecodedSongAsync(channelId, state.Current.Id, _path);
            _reader = new MediaFoundationReader(_path);
            using var deviceEnumerator = new MMDeviceEnumerator();
            _device = deviceEnumerator.GetDevice(speakerId);
            // Seeks to the room's position: 12 s into the song starts at 12 s, and a position past
            // the end clamps to the end.
            var elapsed = TimeSpan.FromSeconds(state.PositionSeconds);
            if (elapsed > TimeSpan.Zero)
                _reader.CurrentTime = elapsed < _reader.TotalTime ? elapsed : _reader.TotalTime;
            InitializePlayback();
            _player!.Play();
        }
        catch
        {
            await DisposeCoreAsync();
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync();
        try { await DisposeCoreAsync(); }
        finally { _gate.Release(); }
    }

    private void InitializePlayback()
    {
        var playback = _reader!.ToSampleProvider();
        using var audioClient = _device!.CreateAudioClient();
        // Resamples to the device mix rate, for example a 48 kHz track on a 44.1 kHz device.
        if (playback.WaveFormat.SampleRate != audioClient.MixFormat.SampleRate)
            playback = new WdlResamplingSampleProvider(playback, audioClient.MixFormat.SampleRate);
        _volume = new VolumeSampleProvider(playback) { Volume = Volume };
        _player = new WasapiPlayerBuilder().WithDevice(_device).WithSharedMode().WithEventSync().WithLatency(100).Build();
        _player.Init(_volume.ToWaveProvider());
    }

    private async Task DisposeCoreAsync()
    {
        // Clears all state, so the next synchronize always rebuilds.
        if (_player is not null)
        {
            _player.Stop();
            await _player.DisposeAsync();
        }
        _reader?.Dispose();
        _device?.Dispose();
        _player = null;
        _reader = null;
        _device = null;
        _volume = null;
        _trackId = null;
        _speakerId = null;
        // The file is deleted only after the reader that held it is disposed.
        if (_path is not null && File.Exists(_path)) File.Delete(_path);
        _path = null;
    }
}
