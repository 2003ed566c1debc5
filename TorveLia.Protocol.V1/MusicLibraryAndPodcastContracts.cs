/*
 * Immutable positional records that carry music library usage, podcast studio state, participants,
 * actions, recording summaries and studio chat messages. They hold no logic; equality and copying
 * come from record semantics.
 */
namespace TorveLia.Protocol.V1;

public sealed record MusicLibraryState(
    IReadOnlyList<MusicLibraryItem> Items,
    long StoredBytes,
    long LimitBytes);

public sealed record PodcastParticipant(
    string MemberId,
    string Name,
    string Role,
    bool Consented,
    bool HandRaised,
    bool AudioCaptured = false);

public sealed record PodcastState(
    bool Recording,
    bool Paused,
    string RecordingId,
    double ElapsedSeconds,
    IReadOnlyList<PodcastParticipant> Participants,
    IReadOnlyList<string> Markers,
    long AvailableStorageBytes = 0);

/// <summary>
/// Action is a free-form string. MemberId, Role and Text default to null, so one record shape
/// serves any action that needs only some of them.
/// </summary>
public sealed record PodcastAction(
    string Action,
    string? MemberId = null,
    string? Role = null,
    string? Text = null);

public sealed record RecordingSummary(
    string Id,
    string ChannelId,
    DateTimeOffset CreatedAt,
    long Bytes,
    int AudioTracks = -1);

public sealed record StudioMessage(string SenderName, string Text);
