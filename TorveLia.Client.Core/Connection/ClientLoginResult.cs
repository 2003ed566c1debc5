using TorveLia.Protocol.V1;

namespace TorveLia.Client.Core.Connection;

/// <summary>A sign-in outcome: rejected sign-ins carry only a message, so Member is null and Channels empty.</summary>
public sealed record ClientLoginResult(
    bool Succeeded,
    string Message,
    MemberSummary? Member,
    IReadOnlyList<ChannelSummary> Channels);
