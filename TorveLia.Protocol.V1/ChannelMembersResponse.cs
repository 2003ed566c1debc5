/*
 * Pairs one channel's summary with the summaries of its members.
 */
namespace TorveLia.Protocol.V1;

public sealed record ChannelMembersResponse(
    ChannelSummary Channel,
    IReadOnlyList<MemberSummary> Members);
