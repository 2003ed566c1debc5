/*
 * Holds a new channel's name, kind, optional lifetime in minutes and audio channel count, which
 * defaults to one.
 */
namespace TorveLia.Protocol.V1;

public sealed record CreateChannelRequest(
    string Name,
    string Kind,
    int? LifetimeMinutes,
    int AudioChannels = 1);
