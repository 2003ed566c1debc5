/*
 * Pairs an endpoint ID with its friendly name, and ToString returns the name so lists display it.
 */
using NAudio.CoreAudioApi;

namespace TorveLia.Client.Windows.Models;

public sealed class AudioDeviceViewModel(string id, string name)
{
    public string Id { get; } = id;
    public string Name { get; } = name;

    public override string ToString() => Name;

    public static AudioDeviceViewModel From(MMDevice device) => new(device.ID, device.FriendlyName);
}
