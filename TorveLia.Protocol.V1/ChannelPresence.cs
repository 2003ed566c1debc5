/*
 * Lists member summaries for the channel identified by ChannelId.
 */
namespace TorveLia.Protocol.V1;

public sealed record ChannelPresence(
    string ChannelId,
    IReadOnlyList<MemberSummary> Members);
