/*
 * Immutable payload for creating a member, including the initial password and role.
 */
namespace TorveLia.Protocol.V1;

public sealed record CreateMemberRequest(
    string Username,
    string DisplayName,
    string Password,
    string Role);
