/*
 * Declares immutable positional records used as request and response payloads for account
 * administration, device sessions, registration and password recovery; they hold data only,
 * compare by value and do no validation.
 */
namespace TorveLia.Protocol.V1;

public sealed record ResetMemberPasswordRequest(string Password);

public sealed record DeviceSessionSummary(
    string DeviceId,
    string DeviceName,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    bool IsCurrent);

public sealed record ChangeDisplayNameRequest(string DisplayName);

public sealed record RegistrationReceipt(string Token);

public sealed record RegistrationStatusRequest(string Token);

/// <summary>
/// Status is a plain string, so nothing here limits which values it can carry.
/// </summary>
public sealed record RegistrationStatus(string Status);

public sealed record RegistrationRequest(string Username, string DisplayName, string Password);

public sealed record RegistrationSummary(string Id, string Username, string DisplayName, DateTimeOffset CreatedAt);

public sealed record TrustedRecoveryCredential(string Token);

/// <summary>
/// Recovery needs all four values together, with the token sent as a plain string.
/// </summary>
public sealed record RecoverPasswordRequest(string Username, string DeviceId, string Token, string Password);
