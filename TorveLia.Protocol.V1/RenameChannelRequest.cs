/*
 * Holds only the new name for a channel rename request.
 */
namespace TorveLia.Protocol.V1;

public sealed record RenameChannelRequest(string Name);
