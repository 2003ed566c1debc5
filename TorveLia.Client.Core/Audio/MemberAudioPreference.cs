/*
 * Holds one member's personal playback settings (volume, balance, personal mute, normalization) as
 * an immutable record, and defines an async store that loads and saves them by member ID. Validate
 * rejects a blank ID, volume outside 0 to 200 and balance outside −100 to 100. It returns a copy
 * with the ID trimmed, so callers keep using the returned instance.
 */
namespace TorveLia.Client.Core.Audio;

public sealed record MemberAudioPreference
{
    public const int DefaultVolumePercent = 100;

    public required string MemberId { get; init; }
    public int VolumePercent { get; init; } = DefaultVolumePercent;
    public int BalancePercent { get; init; }
    public bool IsPersonallyMuted { get; init; }
    public bool NormalizeVolume { get; init; }

    public MemberAudioPreference Validate()
    {
        if (string.IsNullOrWhiteSpace(MemberId))
        {
            throw new ArgumentException("A stable member ID is required.", nameof(MemberId));
        }

        if (VolumePercent is < 0 or > 200)
        {
            throw new ArgumentOutOfRangeException(
                nameof(VolumePercent),
                "Volume must be between 0 and 200 percent.");
        }

        if (BalancePercent is < -100 or > 100)
        {
            throw new ArgumentOutOfRangeException(
                nameof(BalancePercent),
                "Balance must be between -100 and 100 percent.");
        }

        // The original instance keeps its untrimmed ID; only the copy is normalized.
        return this with { MemberId = MemberId.Trim() };
    }
}

public interface IMemberAudioPreferenceStore
{
    Task<MemberAudioPreference> GetAsync(
        string memberId,
        CancellationToken cancellationToken = default);

    Task SaveAsync(
        MemberAudioPreference preference,
        CancellationToken cancellationToken = default);
}
