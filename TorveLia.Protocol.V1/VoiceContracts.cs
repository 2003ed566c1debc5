/*
 * Declares positional records for voice messages: Opus audio frames, speaking flags, member
 * sources, and SDP offer and answer exchanges. A datagram answer variant carries a session id, a
 * port and two byte arrays.
 */
namespace TorveLia.Protocol.V1;

public sealed record VoiceFrame(
    string ChannelId,
    string SenderId,
    long Sequence,
    byte[] OpusData,
    string? StreamId = null);

public sealed record SpeakingState(
    string ChannelId,
    string MemberId,
    bool IsSpeaking);

public sealed record VoiceSource(
    string ChannelId,
    string MemberId,
    uint SourceId,
    string StreamId,
    ushort SequenceBase = 0);

public sealed record VoiceOffer(
    string ChannelId,
    string Sdp,
    ushort SequenceBase = 0);

public sealed record VoiceAnswer(
    string Sdp,
    IReadOnlyList<VoiceSource> Sources);

/// <summary>
/// Unlike VoiceAnswer, this answer carries no SDP string.
/// </summary>
public sealed record DatagramVoiceAnswer(
    Guid SessionId,
    int Port,
    byte[] ToServer,
    byte[] ToClient,
    IReadOnlyList<VoiceSource> Sources);
