/*
 * Immutable record of one text message in a channel, with sender and send time.
 */
namespace TorveLia.Protocol.V1;

public sealed record ChannelMessage(
    string Id,
    string ChannelId,
    string SenderId,
    string SenderDisplayName,
    string Text,
    DateTimeOffset SentAt);
