// Stand-in for the TorveLia chat server: builds the app, guards every route but sign-in with a
// bearer token and answers the sign-in, account and channel routes the client calls.
using Microsoft.AspNetCore.SignalR;
using TorveLia.Protocol.V1;

namespace TorveLia.Stubs.Server;

public static class StandInServer {
    /// <summary>Routes under api/v1/auth that work without a token.</summary>
    static readonly string[] OpenRoutes =
        ["/api/v1/auth/login", "/api/v1/auth/register", "/api/v1/auth/registration-status", "/api/v1/auth/recover-password"];

    /// <summary>Builds the server; <paramref name="configure"/> lets tests swap in the test host.</summary>
    public static WebApplication Create(string[] args, Action<WebApplicationBuilder>? configure = null) {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<ChatState>();
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<VoiceRelay>();
        builder.Services.AddHostedService(services => services.GetRequiredService<VoiceRelay>());
        configure?.Invoke(builder);
        var app = builder.Build();
        var state = app.Services.GetRequiredService<ChatState>();
        app.Use(async (context, next) => {
            var path = context.Request.Path;
            if ((path.StartsWithSegments("/api") || path.StartsWithSegments("/hubs"))
                && !OpenRoutes.Any(open => path.Equals(open, StringComparison.OrdinalIgnoreCase))) {
                Session? session;
                lock (state) session = state.Authenticate(context);
                if (session is null) {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                context.Items[typeof(Session)] = session;
            }
            await next();
        });
        app.MapHub<ChatHub>("hubs/chat");
        MapAccount(app.MapGroup("api/v1"), state);
        AdminEndpoints.Map(app.MapGroup("api/v1"), state);
        StudioEndpoints.Map(app.MapGroup("api/v1"), state);
        MusicEndpoints.Map(app.MapGroup("api/v1"), state);
        return app;
    }

    public static Session CallerSession(HttpContext context) => (Session)context.Items[typeof(Session)]!;

    public static Account Caller(ChatState state, HttpContext context) => state.Accounts[CallerSession(context).AccountId];

    public static IResult Error(string message) => Results.BadRequest(new { error = message });

    /// <summary>Pushes AccountSessionRevoked to the live connections of each ended session.</summary>
    public static Task RevokedAsync(IHubContext<ChatHub> hub, IEnumerable<string> tokens) =>
        Task.WhenAll(tokens.Select(token => hub.Clients.Group("session:" + token).SendAsync("AccountSessionRevoked")));

    static void MapAccount(RouteGroupBuilder api, ChatState state) {
        api.MapPost("auth/login", (LoginRequest login, HttpContext context) => {
            lock (state) {
                var account = state.FindByUsername(login.Username);
                if (account is null) {
                    // A correct password for a request still under review is a pending account.
                    var pending = state.Registrations.Values.Any(r => r.Status == "pending"
                        && string.Equals(r.Request.Username, login.Username, StringComparison.OrdinalIgnoreCase)
                        && r.Request.Password == login.Password);
                    return Results.StatusCode(pending ? StatusCodes.Status403Forbidden : StatusCodes.Status401Unauthorized);
                }
                var now = DateTimeOffset.UtcNow;
                if (account.Password != login.Password || account.IsDisabled || account.BannedUntil > now) {
                    return Results.Unauthorized();
                }
                // One session per device: signing in again on a device replaces its token.
                state.EndSessions(account.Id, login.DeviceId);
                var session = new Session(ChatState.NewToken(), account.Id, login.DeviceId, login.DeviceName, now, now.AddDays(30));
                state.Sessions[session.Token] = session;
                if (context.Connection.RemoteIpAddress is { } address) {
                    account.LastIp = new MemberIpStatus(address.ToString(), now);
                }
                return Results.Ok(new LoginResponse(session.Token, session.ExpiresAt, state.Summary(account)));
            }
        });
        api.MapPost("auth/logout", (HttpContext context) => {
            lock (state) state.Sessions.Remove(CallerSession(context).Token);
            return Results.NoContent();
        });
        api.MapGet("auth/sessions", (HttpContext context) => {
            var caller = CallerSession(context);
            lock (state) {
                return state.Sessions.Values.Where(s => s.AccountId == caller.AccountId)
                    .Select(s => new DeviceSessionSummary(s.DeviceId, s.DeviceName, s.CreatedAt, s.ExpiresAt, s.Token == caller.Token))
                    .ToArray();
            }
        });
        api.MapDelete("auth/sessions/{deviceId}", async (string deviceId, HttpContext context, IHubContext<ChatHub> hub) => {
            List<string> ended;
            lock (state) ended = state.EndSessions(CallerSession(context).AccountId, deviceId);
            if (ended.Count == 0) return Results.NotFound();
            await RevokedAsync(hub, ended);
            return Results.NoContent();
        });
        api.MapPost("auth/register", async (RegistrationRequest request, IHubContext<ChatHub> hub) => {
            Registration registration;
            string[] staff;
            lock (state) {
                if (string.IsNullOrWhiteSpace(request.Username)) return Error("Choose a username.");
                if (state.FindByUsername(request.Username) is not null || state.Registrations.Values.Any(r => r.Status == "pending"
                        && string.Equals(r.Request.Username, request.Username, StringComparison.OrdinalIgnoreCase))) {
                    return Error("That username is already taken.");
                }
                if (request.Password.Length < 12) return Error("The password must be at least 12 characters long.");
                registration = new Registration { Id = ChatState.NewId(), Token = ChatState.NewToken(), Request = request };
                state.Registrations[registration.Id] = registration;
                staff = [.. state.Accounts.Values.Where(a => a.Administers).Select(a => "member:" + a.Id)];
            }
            await hub.Clients.Groups(staff).SendAsync("RegistrationSubmitted");
            return Results.Ok(new RegistrationReceipt(registration.Token));
        });
        api.MapPost("auth/registration-status", (RegistrationStatusRequest request) => {
            lock (state) {
                var registration = state.Registrations.Values.FirstOrDefault(r => r.Token == request.Token);
                return registration is null ? Results.NotFound() : Results.Ok(new RegistrationStatus(registration.Status));
            }
        });
        api.MapPost("auth/recover-password", async (RecoverPasswordRequest request, IHubContext<ChatHub> hub) => {
            List<string> ended;
            lock (state) {
                var account = state.FindByUsername(request.Username);
                if (account is null || state.RecoveryTrust.GetValueOrDefault((account.Id, request.DeviceId)) != request.Token) {
                    return Results.Unauthorized();
                }
                if (request.Password.Length < 12) return Error("The password must be at least 12 characters long.");
                account.Password = request.Password;
                ended = state.EndSessions(account.Id);
                foreach (var key in state.RecoveryTrust.Keys.Where(k => k.AccountId == account.Id).ToList()) {
                    state.RecoveryTrust.Remove(key);
                }
            }
            await RevokedAsync(hub, ended);
            return Results.NoContent();
        });
        api.MapPost("account/trust-recovery", (HttpContext context) => {
            var caller = CallerSession(context);
            var credential = new TrustedRecoveryCredential(ChatState.NewToken());
            lock (state) state.RecoveryTrust[(caller.AccountId, caller.DeviceId)] = credential.Token;
            return credential;
        });
        api.MapDelete("account/trust-recovery", (HttpContext context) => {
            var caller = CallerSession(context);
            lock (state) state.RecoveryTrust.Remove((caller.AccountId, caller.DeviceId));
            return Results.NoContent();
        });
        api.MapPut("account/display-name", async (ChangeDisplayNameRequest request, HttpContext context, IHubContext<ChatHub> hub) => {
            var name = request.DisplayName.Trim();
            if (name.Length is < 1 or > 80) return Error("A display name has 1 to 80 characters.");
            MemberSummary member;
            lock (state) {
                var account = Caller(state, context);
                account.DisplayName = name;
                member = state.Summary(account);
            }
            await ChatHub.ProfileChangedAsync(hub.Clients, state, member);
            return Results.Ok(member);
        });
        api.MapGet("people", () => {
            lock (state) return state.Accounts.Values.Select(state.Summary).OrderBy(m => m.DisplayName).ToArray();
        });
        api.MapGet("channels", () => {
            lock (state) return state.Channels.Values.Select(c => c.Summary).ToArray();
        });
        api.MapGet("channels/{channelId}/members", (string channelId) => {
            lock (state) {
                return state.Channels.TryGetValue(channelId, out var channel)
                    ? Results.Ok(new ChannelMembersResponse(channel.Summary, state.Presence(channelId).Members))
                    : Results.NotFound();
            }
        });
        api.MapGet("activity", () => {
            lock (state) return state.Activity.ToArray();
        });
    }
}
