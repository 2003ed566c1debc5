/*
 * Immutable record of one direct message from a sender to a recipient, with send time.
 */
namespace TorveLia.Protocol.V1;

public sealed record PrivateMessage(
    string Id,
    string SenderId,
    string SenderDisplayName,
    string RecipientId,
    string Text,
    DateTimeOffset SentAt);
