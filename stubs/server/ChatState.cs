// Stand-in for the TorveLia chat server: everything the server knows, held in memory. Callers
// lock the instance around every read and change.
using System.Security.Cryptography;
using TorveLia.Protocol.V1;

namespace TorveLia.Stubs.Server;

public sealed class Account {
    public required string Id { get; init; }
    public required string Username { get; set; }
    public required string DisplayName { get; set; }
    public required string Role { get; set; }
    public required string Password { get; set; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public bool IsDisabled { get; set; }
    public DateTimeOffset? BannedUntil { get; set; }
    public MemberIpStatus? LastIp { get; set; }
    public bool Administers => Role is "owner" or "administrator";
}

public sealed record Session(string Token, string AccountId, string DeviceId, string DeviceName,
    DateTimeOffset CreatedAt, DateTimeOffset ExpiresAt);

public sealed class Registration {
    public required string Id { get; init; }
    public required string Token { get; init; }
    public required RegistrationRequest Request { get; init; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public string Status { get; set; } = "pending";
}

public sealed class Channel(ChannelSummary summary) {
    public ChannelSummary Summary { get; set; } = summary;
    public List<ChannelMessage> Messages { get; } = [];
}

public sealed class ChatState {
    public const string DefaultChannelId = "community";
    public Dictionary<string, Account> Accounts { get; } = [];
    public Dictionary<string, Session> Sessions { get; } = [];
    public Dictionary<string, Registration> Registrations { get; } = [];
    public Dictionary<string, Channel> Channels { get; } = [];
    /// <summary>Recovery tokens keyed by account id and device id.</summary>
    public Dictionary<(string AccountId, string DeviceId), string> RecoveryTrust { get; } = [];
    /// <summary>Live hub connections and the session token each one signed in with.</summary>
    public Dictionary<string, string> Connections { get; } = [];
    /// <summary>The channel each hub connection has joined.</summary>
    public Dictionary<string, string> Joined { get; } = [];
    /// <summary>Private messages not yet acknowledged by their recipient.</summary>
    public Dictionary<string, PrivateMessage> PendingPrivate { get; } = [];
    public List<ActivityEvent> Activity { get; } = [];
    /// <summary>The studio of each podcast channel that has been used.</summary>
    public Dictionary<string, Studio> Studios { get; } = [];

    public ChatState(IConfiguration configuration) {
        var username = configuration["Owner:Username"];
        var password = configuration["Owner:Password"];
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password)) {
            throw new InvalidOperationException("Set Owner:Username and Owner:Password for the seeded owner account.");
        }
        Add(new Account {
            Id = NewId(), Username = username, DisplayName = configuration["Owner:DisplayName"] ?? username,
            Role = "owner", Password = password
        });
        Channels[DefaultChannelId] = new Channel(new ChannelSummary(DefaultChannelId, "Community", "voice"));
    }

    public static string NewId() => Guid.NewGuid().ToString("N");
    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    public void Add(Account account) => Accounts[account.Id] = account;

    public Account? FindByUsername(string username) =>
        Accounts.Values.FirstOrDefault(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase));

    /// <summary>The live session named by a bearer header, or by access_token as SignalR may send it.</summary>
    public Session? Authenticate(HttpContext context) {
        var header = context.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.Ordinal)
            ? header["Bearer ".Length..]
            : context.Request.Query["access_token"].ToString();
        return Sessions.TryGetValue(token, out var session) && session.ExpiresAt > DateTimeOffset.UtcNow
            && Accounts.ContainsKey(session.AccountId) ? session : null;
    }

    public Account? AccountOfConnection(string connectionId) =>
        Connections.TryGetValue(connectionId, out var token) && Sessions.TryGetValue(token, out var session)
            ? Accounts.GetValueOrDefault(session.AccountId) : null;

    public bool IsOnline(string accountId) =>
        Connections.Values.Any(token => Sessions.TryGetValue(token, out var s) && s.AccountId == accountId);

    public MemberSummary Summary(Account account) =>
        new(account.Id, account.DisplayName, account.Role, IsOnline(account.Id) ? "online" : "offline");

    public ChannelPresence Presence(string channelId) => new(channelId, [.. Joined
        .Where(j => j.Value == channelId)
        .Select(j => AccountOfConnection(j.Key))
        .OfType<Account>()
        .DistinctBy(a => a.Id)
        .Select(Summary)]);

    public ActivityEvent Record(string text, string kind = "status") {
        var entry = new ActivityEvent(NewId(), DateTimeOffset.UtcNow, text, kind);
        Activity.Add(entry);
        return entry;
    }

    /// <summary>Ends the account's sessions (all of them, or those of one device) and answers their tokens.</summary>
    public List<string> EndSessions(string accountId, string? deviceId = null) {
        var ended = Sessions.Values
            .Where(s => s.AccountId == accountId && (deviceId is null || s.DeviceId == deviceId))
            .Select(s => s.Token).ToList();
        ended.ForEach(token => Sessions.Remove(token));
        return ended;
    }
}
