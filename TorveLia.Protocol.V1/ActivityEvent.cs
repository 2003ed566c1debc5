/*
 * Immutable activity entry with id, timestamp and text; Kind defaults to "status" when omitted.
 */
namespace TorveLia.Protocol.V1;

public sealed record ActivityEvent(
    string Id,
    DateTimeOffset At,
    string Text,
    string Kind = "status");
