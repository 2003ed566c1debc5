/*
 * Wraps a single device enumerator to list active endpoints sorted by name and to find the default
 * communications endpoint. It also reads an endpoint's peak meter and plays a 700 ms test tone.
 * The four kinds of endpoint change notification are merged into one parameterless DevicesChanged
 * event, so subscribers re-query the lists instead of inspecting what changed.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using TorveLia.Client.Windows.Models;

namespace TorveLia.Client.Windows.Audio;

public sealed class WindowsAudioService : IDisposable
{
    private readonly MMDeviceEnumerator _enumerator = new();
    private readonly MMDeviceNotificationClient _notifications;

    public event Action? DevicesChanged;

    public WindowsAudioService()
    {
        _notifications = _enumerator.CreateNotificationClient(true);
        _notifications.DeviceAdded += (_, _) => DevicesChanged?.Invoke();
        _notifications.DeviceRemoved += (_, _) => DevicesChanged?.Invoke();
        _notifications.DeviceStateChanged += (_, _) => DevicesChanged?.Invoke();
        _notifications.DefaultDeviceChanged += (_, _) => DevicesChanged?.Invoke();
    }

    /// <summary>
    /// Only active endpoints are listed, ordered by friendly name.
    /// </summary>
    public IReadOnlyList<AudioDeviceViewModel> GetDevices(DataFlow flow)
        => _enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active)
            .Select(AudioDeviceViewModel.From)
            .OrderBy(device => device.Name)
            .ToArray();

    public string? GetDefaultDeviceId(DataFlow flow)
    {
        // This uses the Communications role rather than the console default, and a COM error, such
        // as no endpoint existing for the flow, gives null.
        try { using var device = _enumerator.GetDefaultAudioEndpoint(flow, Role.Communications); return device.ID; }
        catch (System.Runtime.InteropServices.COMException) { return null; }
    }

    public float GetPeak(string deviceId)
    {
        using var device = _enumerator.GetDevice(deviceId);
        // The meter value runs from 0 for silence to 1 for full scale.
        return device.AudioMeterInformation.MasterPeakValue;
    }

    public async Task PlaySpeakerTestAsync(string deviceId, CancellationToken cancellationToken = default)
    {
        using var device = _enumerator.GetDevice(deviceId);
        await using var output = new WasapiPlayerBuilder()
            .WithDevice(device)
            .WithSharedMode()
            .WithEventSync()
            .WithLatency(100)
            .Build();
        // The tone is a 660 Hz mono sine at 48 kHz and gain 0.15, ended after 700 ms by Take.
        ISampleProvider provider = new SignalGenerator(48000, 1)
        {
            Gain = 0.15,
            Frequency = 660,
            Type = SignalGeneratorType.Sin,
        }.Take(TimeSpan.FromMilliseconds(700));
        output.Init(provider.ToWaveProvider());
        output.Play();
        // The 850 ms wait runs 150 ms past the tone so the buffered tail plays out. Cancelling
        // throws here, which skips Stop, but the await using still disposes the player.
        await Task.Delay(850, cancellationToken);
        output.Stop();
    }

    public void Dispose()
    {
        // The notification client is disposed before the enumerator that created it.
        _notifications.Dispose();
        _enumerator.Dispose();
    }
}
