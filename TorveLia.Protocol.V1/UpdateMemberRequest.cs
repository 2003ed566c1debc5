/*
 * Update payload has no password field but can set the disabled flag.
 */
namespace TorveLia.Protocol.V1;

public sealed record UpdateMemberRequest(
    string Username,
    string DisplayName,
    string Role,
    bool IsDisabled);
