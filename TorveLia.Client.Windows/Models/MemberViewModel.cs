/*
 * Holds one member's display data and personal audio settings for binding. Each setter raises
 * PropertyChanged only when the value changes. Apply loads a saved MemberAudioPreference and
 * ToPreference builds one from the current values, so the two convert in both directions.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TorveLia.Client.Windows.Models;

public sealed class MemberViewModel : INotifyPropertyChanged
{
    private int _volumePercent = Client.Core.Audio.MemberAudioPreference.DefaultVolumePercent;
    private int _balancePercent;
    private bool _isPersonallyMuted;
    private bool _normalizeVolume;
    private string _status = string.Empty;
    public required string MemberId { get; init; }
    public required string DisplayName { get; init; }
    public string Role { get; init; } = "member";
    /// <summary>
    /// AccessibleName and Name are both built from Status, so a change raises all three
    /// notifications, while an unchanged value raises none.
    /// </summary>
    public required string Status { get => _status; set { if (_status == value) return; _status = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AccessibleName))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name))); } }
    public string AccessibleName => DisplayName + ", " + Status;

    public string Name => AccessibleName;
    public int VolumePercent { get => _volumePercent; set => SetField(ref _volumePercent, value); }
    public int BalancePercent { get => _balancePercent; set => SetField(ref _balancePercent, value); }
    public bool IsPersonallyMuted { get => _isPersonallyMuted; set => SetField(ref _isPersonallyMuted, value); }
    public bool NormalizeVolume { get => _normalizeVolume; set => SetField(ref _normalizeVolume, value); }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Apply(Client.Core.Audio.MemberAudioPreference preference)
    {
        // Each value is assigned through its property setter, so only the settings that differ
        // raise notifications.
        VolumePercent = preference.VolumePercent;
        BalancePercent = preference.BalancePercent;
        IsPersonallyMuted = preference.IsPersonallyMuted;
        NormalizeVolume = preference.NormalizeVolume;
    }

    public Client.Core.Audio.MemberAudioPreference ToPreference() => new()
    {
        MemberId = MemberId,
        VolumePercent = VolumePercent,
        BalancePercent = BalancePercent,
        IsPersonallyMuted = IsPersonallyMuted,
        NormalizeVolume = NormalizeVolume
    };

    /// <summary>
    /// CallerMemberName supplies the calling property's name. Equal values return early with no
    /// event.
    /// </summary>
    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    { if (EqualityComparer<T>.Default.Equals(field, value)) return; field = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); }
}
