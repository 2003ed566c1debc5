// Stand-in for the TorveLia chat server: the administration routes, open to owners and
// administrators. The owner and the caller are protected from update, delete, ban and boot;
// permanent bans and IP status are the owner's alone.
using Microsoft.AspNetCore.SignalR;
using TorveLia.Protocol.V1;
using static TorveLia.Stubs.Server.StandInServer;

namespace TorveLia.Stubs.Server;

public static class AdminEndpoints {
    static readonly string[] Roles = ["owner", "administrator", "member"];
    static readonly string[] ChannelKinds = ["voice", "podcast", "music", "playlist"];

    public static void Map(RouteGroupBuilder api, ChatState state) {
        api.MapGet("owner/members/{memberId}/ip", (string memberId, HttpContext context) => {
            lock (state) {
                if (Caller(state, context).Role != "owner") return Results.StatusCode(StatusCodes.Status403Forbidden);
                return state.Accounts.GetValueOrDefault(memberId)?.LastIp is { } ip ? Results.Ok(ip) : Results.NotFound();
            }
        });

        var admin = api.MapGroup("admin").AddEndpointFilter(async (context, next) => {
            lock (state) {
                if (!Caller(state, context.HttpContext).Administers) {
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                }
            }
            return await next(context);
        });
        admin.MapGet("members", () => {
            lock (state) {
                return state.Accounts.Values.OrderBy(a => a.Username)
                    .Select(a => new AdminMemberSummary(a.Id, a.Username, a.DisplayName, a.Role, a.IsDisabled, a.CreatedAt)).ToArray();
            }
        });
        admin.MapPut("members/{memberId}", async (string memberId, UpdateMemberRequest update, HttpContext context, IHubContext<ChatHub> hub) => {
            MemberSummary member;
            List<string> ended = [];
            lock (state) {
                var refused = Protect(state, context, memberId);
                if (refused is not null) return refused;
                var account = state.Accounts[memberId];
                if (!Roles.Contains(update.Role) || string.IsNullOrWhiteSpace(update.Username) || string.IsNullOrWhiteSpace(update.DisplayName)) {
                    return Error("Give a username, a display name and a role of owner, administrator or member.");
                }
                if (update.Role == "owner" && Caller(state, context).Role != "owner") return Results.StatusCode(StatusCodes.Status403Forbidden);
                if (state.FindByUsername(update.Username) is { } other && other != account) return Error("That username is already taken.");
                (account.Username, account.DisplayName, account.Role, account.IsDisabled) =
                    (update.Username, update.DisplayName, update.Role, update.IsDisabled);
                if (account.IsDisabled) ended = state.EndSessions(memberId);
                member = state.Summary(account);
            }
            await ChatHub.ProfileChangedAsync(hub.Clients, state, member);
            await RevokedAsync(hub, ended);
            return Results.NoContent();
        });
        admin.MapDelete("members/{memberId}", async (string memberId, HttpContext context, IHubContext<ChatHub> hub) => {
            List<string> ended;
            lock (state) {
                var refused = Protect(state, context, memberId);
                if (refused is not null) return refused;
                state.Accounts.Remove(memberId);
                ended = state.EndSessions(memberId);
            }
            await RevokedAsync(hub, ended);
            return Results.NoContent();
        });
        admin.MapGet("registrations", () => {
            lock (state) {
                return state.Registrations.Values.Where(r => r.Status == "pending").OrderBy(r => r.CreatedAt)
                    .Select(r => new RegistrationSummary(r.Id, r.Request.Username, r.Request.DisplayName, r.CreatedAt)).ToArray();
            }
        });
        admin.MapPost("registrations/{id}/approve", (string id) => {
            lock (state) {
                if (state.Registrations.GetValueOrDefault(id) is not { Status: "pending" } registration) return Results.NotFound();
                var request = registration.Request;
                if (state.FindByUsername(request.Username) is not null) return Error("That username is already taken.");
                state.Add(new Account {
                    Id = ChatState.NewId(), Username = request.Username, Role = "member", Password = request.Password,
                    DisplayName = string.IsNullOrWhiteSpace(request.DisplayName) ? request.Username : request.DisplayName
                });
                registration.Status = "approved";
                return Results.NoContent();
            }
        });
        admin.MapDelete("registrations/{id}", (string id) => {
            lock (state) {
                if (state.Registrations.GetValueOrDefault(id) is not { Status: "pending" } registration) return Results.NotFound();
                registration.Status = "declined";
                return Results.NoContent();
            }
        });
        admin.MapPost("members/{memberId}/ban", async (string memberId, BanMemberRequest ban, HttpContext context, IHubContext<ChatHub> hub) => {
            List<string> ended;
            lock (state) {
                var refused = Protect(state, context, memberId);
                if (refused is not null) return refused;
                var now = DateTimeOffset.UtcNow;
                DateTimeOffset? until = ban.Duration switch {
                    "24h" => now.AddHours(24),
                    "week" => now.AddDays(7),
                    "permanent" => DateTimeOffset.MaxValue,
                    _ => null
                };
                if (until is null) return Error("A ban lasts 24h, a week or is permanent.");
                if (ban.Duration == "permanent" && Caller(state, context).Role != "owner") return Results.StatusCode(StatusCodes.Status403Forbidden);
                state.Accounts[memberId].BannedUntil = until;
                ended = state.EndSessions(memberId);
            }
            await RevokedAsync(hub, ended);
            return Results.NoContent();
        });
        admin.MapDelete("members/{memberId}/ban", (string memberId) => {
            lock (state) {
                if (!state.Accounts.TryGetValue(memberId, out var account)) return Results.NotFound();
                account.BannedUntil = null;
                return Results.NoContent();
            }
        });
        admin.MapPost("members/{memberId}/boot", async (string memberId, BootMemberRequest boot, HttpContext context, IHubContext<ChatHub> hub) => {
            string[] connections;
            string name;
            lock (state) {
                var refused = Protect(state, context, memberId);
                if (refused is not null) return refused;
                connections = [.. state.Joined.Where(j => j.Value == boot.ChannelId && state.AccountOfConnection(j.Key)?.Id == memberId).Select(j => j.Key)];
                if (connections.Length == 0) return Results.NotFound();
                foreach (var connection in connections) state.Joined.Remove(connection);
                name = state.Accounts[memberId].DisplayName;
            }
            foreach (var connection in connections) await hub.Groups.RemoveFromGroupAsync(connection, "channel:" + boot.ChannelId);
            await hub.Clients.Group("member:" + memberId).SendAsync("ChannelBooted", boot.ChannelId);
            await ChatHub.PresenceChangedAsync(hub.Clients, state, boot.ChannelId, $"{name} was removed from the channel.");
            return Results.NoContent();
        });
        admin.MapPost("channels", async (CreateChannelRequest request, IHubContext<ChatHub> hub) => {
            var name = request.Name.Trim();
            if (name.Length is < 2 or > 80 || !ChannelKinds.Contains(request.Kind) || request.AudioChannels is not (1 or 2)) {
                return Error("A channel needs a name of 2 to 80 characters, a kind of voice, podcast, music or playlist, and mono or stereo audio.");
            }
            var expires = request.LifetimeMinutes is > 0 ? DateTimeOffset.UtcNow.AddMinutes(request.LifetimeMinutes.Value) : (DateTimeOffset?)null;
            var summary = new ChannelSummary(ChatState.NewId(), name, request.Kind, expires, request.AudioChannels);
            lock (state) state.Channels[summary.Id] = new Channel(summary);
            if (expires is not null) {
                // A temporary channel goes away by itself once its lifetime passes.
                _ = Task.Delay(expires.Value - DateTimeOffset.UtcNow).ContinueWith(_ => RemoveChannelAsync(state, hub, summary.Id));
            }
            await ChannelsChangedAsync(state, hub, $"Channel {name} was created.");
            return Results.Ok(summary);
        });
        admin.MapPut("channels/{channelId}/name", async (string channelId, RenameChannelRequest request, IHubContext<ChatHub> hub) => {
            var name = request.Name.Trim();
            if (name.Length is < 2 or > 80) return Error("A channel name has 2 to 80 characters.");
            string old;
            lock (state) {
                if (!state.Channels.TryGetValue(channelId, out var channel)) return Results.NotFound();
                old = channel.Summary.Name;
                channel.Summary = channel.Summary with { Name = name };
            }
            await ChannelsChangedAsync(state, hub, $"Channel {old} was renamed to {name}.");
            return Results.NoContent();
        });
        admin.MapDelete("channels/{channelId}", async (string channelId, IHubContext<ChatHub> hub) => {
            if (channelId == ChatState.DefaultChannelId) return Error("The community channel can't be deleted.");
            return await RemoveChannelAsync(state, hub, channelId) ? Results.NoContent() : Results.NotFound();
        });
        admin.MapPut("channels/{channelId}/audio/{channels:int}", async (string channelId, int channels, IHubContext<ChatHub> hub) => {
            if (channels is not (1 or 2)) return Error("A channel is mono (1) or stereo (2).");
            string name;
            lock (state) {
                if (!state.Channels.TryGetValue(channelId, out var channel)) return Results.NotFound();
                channel.Summary = channel.Summary with { AudioChannels = channels };
                name = channel.Summary.Name;
            }
            await ChannelsChangedAsync(state, hub, $"Channel {name} is now {(channels == 2 ? "stereo" : "mono")}.");
            return Results.NoContent();
        });
    }

    /// <summary>Refuses changes to an unknown member, the owner or the caller; null when allowed.</summary>
    static IResult? Protect(ChatState state, HttpContext context, string memberId) {
        if (!state.Accounts.TryGetValue(memberId, out var target)) return Results.NotFound();
        return target.Role == "owner" || target.Id == CallerSession(context).AccountId
            ? Results.StatusCode(StatusCodes.Status403Forbidden) : null;
    }

    static async Task<bool> RemoveChannelAsync(ChatState state, IHubContext<ChatHub> hub, string channelId) {
        string[] connections;
        string name;
        lock (state) {
            if (!state.Channels.Remove(channelId, out var channel)) return false;
            name = channel.Summary.Name;
            connections = [.. state.Joined.Where(j => j.Value == channelId).Select(j => j.Key)];
            foreach (var connection in connections) state.Joined.Remove(connection);
        }
        foreach (var connection in connections) await hub.Groups.RemoveFromGroupAsync(connection, "channel:" + channelId);
        await ChannelsChangedAsync(state, hub, $"Channel {name} was removed.");
        return true;
    }

    static async Task ChannelsChangedAsync(ChatState state, IHubContext<ChatHub> hub, string activity) {
        ActivityEvent entry;
        lock (state) entry = state.Record(activity);
        await hub.Clients.All.SendAsync("ChannelsChanged");
        await hub.Clients.All.SendAsync("ActivityReceived", entry);
    }
}
