/*
 * Bundles seven 64-bit counts into one immutable value that can be passed around and compared as a
 * whole.
 */
namespace TorveLia.Protocol.V1;

/// <summary>
/// Being a positional record, two instances are equal only when all seven counts match.
/// </summary>
public sealed record DatagramVoiceCounters(long Received,
                                           long QueueDrops,
                                           long Expired,
                                           long Relayed,
                                           long SentCopies,
                                           long SendFailures,
                                           long RecipientNotReady);
