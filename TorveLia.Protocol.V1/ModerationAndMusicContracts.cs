/*
 * Immutable records holding moderation requests, member address status, and music track, playback,
 * control and library data, with no behavior of their own.
 */
namespace TorveLia.Protocol.V1;

public sealed record BanMemberRequest(string Duration);
public sealed record BootMemberRequest(string ChannelId);
public sealed record MemberIpStatus(string Address, DateTimeOffset LastSeen);

/// <summary>
/// LibraryId and SourceExtension default to null, so a track can be built without them.
/// </summary>
public sealed record MusicTrack(
    string Id,
    string Title,
    string RequestedById,
    string RequestedByName,
    double DurationSeconds,
    string? LibraryId = null,
    string? SourceExtension = null);

/// <summary>
/// Current may be null, and RandomPlayback is false when omitted.
/// </summary>
public sealed record MusicState(
    MusicTrack? Current,
    double PositionSeconds,
    bool Paused,
    IReadOnlyList<MusicTrack> Queue,
    bool RandomPlayback = false);

/// <summary>
/// PositionSeconds is 0 when only an Action is given.
/// </summary>
public sealed record MusicControl(string Action, double PositionSeconds = 0);

public sealed record MusicLibraryItem(
    string Id,
    string Title,
    string UploadedById,
    string UploadedByName,
    double DurationSeconds,
    long Bytes,
    DateTimeOffset AddedAt);
