/*
 * Describes a channel; ExpiresAt defaults to null and AudioChannels to one.
 */
namespace TorveLia.Protocol.V1;

public sealed record ChannelSummary(
    string Id,
    string Name,
    string Kind,
    DateTimeOffset? ExpiresAt = null,
    int AudioChannels = 1);
