/*
 * Immutable member record with username, role, disabled flag and creation time.
 */
namespace TorveLia.Protocol.V1;

public sealed record AdminMemberSummary(
    string Id,
    string Username,
    string DisplayName,
    string Role,
    bool IsDisabled,
    DateTimeOffset CreatedAt);
