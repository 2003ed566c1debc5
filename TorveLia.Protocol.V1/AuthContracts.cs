/*
 * A login request carries credentials plus device identity, and its response returns an access
 * token, its expiry and a member summary.
 */
namespace TorveLia.Protocol.V1;

public sealed record LoginRequest(
    string Username,
    string Password,
    string DeviceId,
    string DeviceName);

public sealed record LoginResponse(
    string AccessToken,
    DateTimeOffset ExpiresAt,
    MemberSummary Member);

public sealed record MemberSummary(
    string Id,
    string DisplayName,
    string Role,
    string Presence);
