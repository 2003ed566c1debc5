// Stand-in for the TorveLia chat server: the studio of channels of kind "podcast": recording
// consent, raised hands, studio roles, the recording's running state and markers, and production
// messages. Refusals answer a plain-text body, which the client shows as it is.
using Microsoft.AspNetCore.SignalR;
using TorveLia.Protocol.V1;
using static TorveLia.Stubs.Server.StandInServer;

namespace TorveLia.Stubs.Server;

/// <summary>One member's place in a studio; someone who says yes on entering speaks as a guest.</summary>
public sealed class StudioSeat {
    public string Role { get; set; } = "guest";
    public bool Consented { get; set; }
    public bool HandRaised { get; set; }
}

public sealed class Studio {
    double _elapsed;
    DateTimeOffset _since;
    public Dictionary<string, StudioSeat> Seats { get; } = [];
    /// <summary>The running recording, or empty when none runs.</summary>
    public string RecordingId { get; private set; } = "";
    public bool Paused { get; private set; }
    public List<string> Markers { get; } = [];

    public double ElapsedSeconds => RecordingId == "" ? 0 : _elapsed + (Paused ? 0 : (DateTimeOffset.UtcNow - _since).TotalSeconds);

    public StudioSeat Seat(string memberId) => Seats.TryGetValue(memberId, out var seat) ? seat : Seats[memberId] = new();

    public void Start() {
        (RecordingId, Paused, _elapsed, _since) = (ChatState.NewId(), false, 0, DateTimeOffset.UtcNow);
        Markers.Clear();
    }

    public void Pause() => (_elapsed, Paused) = (ElapsedSeconds, true);

    public void Resume() => (_since, Paused) = (DateTimeOffset.UtcNow, false);

    public void Stop() => (RecordingId, Paused) = ("", false);
}

public static class StudioEndpoints {
    static readonly string[] Roles = ["audience", "guest", "host", "co-host", "producer"];

    public static void Map(RouteGroupBuilder api, ChatState state) {
        api.MapGet("channels/{channelId}/podcast", (string channelId) => {
            lock (state) {
                if (!IsStudio(state, channelId)) return Results.NotFound();
                var studio = StudioOf(state, channelId);
                var participants = state.Presence(channelId).Members.Select(member => {
                    var seat = studio.Seat(member.Id);
                    return new PodcastParticipant(member.Id, member.DisplayName, seat.Role, seat.Consented, seat.HandRaised);
                });
                return Results.Ok(new PodcastState(studio.RecordingId != "", studio.Paused, studio.RecordingId,
                    studio.ElapsedSeconds, [.. participants], [.. studio.Markers]));
            }
        });
        api.MapPost("channels/{channelId}/podcast/action", async (string channelId, PodcastAction action, HttpContext context, IHubContext<ChatHub> hub) => {
            lock (state) {
                var refused = Refusal(state, context, channelId, out var caller, out var studio);
                if (refused is not null) return refused;
                var seat = studio.Seat(caller.Id);
                var manages = Manages(caller, seat);
                switch (action.Action) {
                    case "consent" or "withdraw":
                        seat.Consented = action.Action == "consent";
                        break;
                    case "hand":
                        seat.HandRaised = !seat.HandRaised;
                        break;
                    case "role" when !manages:
                        return Refused("Only hosts, co-hosts, producers and administrators assign studio roles.");
                    case "role":
                        if (!Roles.Contains(action.Role)) return Refused("A studio role is audience, guest, host, co-host or producer.", StatusCodes.Status400BadRequest);
                        if (!state.Presence(channelId).Members.Any(m => m.Id == action.MemberId)) return Refused("That member is not in the studio.", StatusCodes.Status400BadRequest);
                        studio.Seat(action.MemberId!).Role = action.Role!;
                        break;
                    case "start" or "pause" or "resume" or "stop" or "marker" when !manages:
                        return Refused("Only hosts, co-hosts, producers and administrators control the recording.");
                    case "start":
                        if (studio.RecordingId != "") return Refused("A recording is already running.", StatusCodes.Status400BadRequest);
                        studio.Start();
                        break;
                    case "pause" or "resume" or "stop" or "marker" when studio.RecordingId == "":
                        return Refused("No recording is running.", StatusCodes.Status400BadRequest);
                    case "pause" or "resume" when studio.Paused == (action.Action == "pause"):
                        return Refused(studio.Paused ? "The recording is already paused." : "The recording is not paused.", StatusCodes.Status400BadRequest);
                    case "pause":
                        studio.Pause();
                        break;
                    case "resume":
                        studio.Resume();
                        break;
                    case "stop":
                        studio.Stop();
                        break;
                    case "marker":
                        studio.Markers.Add($"{TimeSpan.FromSeconds(studio.ElapsedSeconds):hh\\:mm\\:ss} {action.Text}".TrimEnd());
                        break;
                    default:
                        return Refused("That is not a studio action.", StatusCodes.Status400BadRequest);
                }
            }
            await hub.Clients.Group("channel:" + channelId).SendAsync("StudioChanged", action.Action);
            return Results.NoContent();
        });
        api.MapPost("channels/{channelId}/podcast/production", async (string channelId, StudioMessage message, HttpContext context, IHubContext<ChatHub> hub) => {
            string name;
            lock (state) {
                var refused = Refusal(state, context, channelId, out var caller, out var studio);
                if (refused is not null) return refused;
                if (!Manages(caller, studio.Seat(caller.Id))) return Refused("Production messages are for hosts, co-hosts, producers and administrators.");
                if (string.IsNullOrWhiteSpace(message.Text)) return Refused("Write a message first.", StatusCodes.Status400BadRequest);
                name = caller.DisplayName;
            }
            await hub.Clients.Group("channel:" + channelId).SendAsync("ProductionMessage", new StudioMessage(name, message.Text));
            return Results.NoContent();
        });
    }

    static bool IsStudio(ChatState state, string channelId) =>
        state.Channels.TryGetValue(channelId, out var channel) && channel.Summary.Kind == "podcast";

    static Studio StudioOf(ChatState state, string channelId) =>
        state.Studios.TryGetValue(channelId, out var studio) ? studio : state.Studios[channelId] = new();

    /// <summary>Why the caller can't act in this studio, or null with the caller and the studio.</summary>
    static IResult? Refusal(ChatState state, HttpContext context, string channelId, out Account caller, out Studio studio) {
        caller = Caller(state, context);
        studio = null!;
        if (!IsStudio(state, channelId)) return Refused("That is not a podcast channel.", StatusCodes.Status404NotFound);
        studio = StudioOf(state, channelId);
        var callerId = caller.Id;
        return state.Presence(channelId).Members.Any(m => m.Id == callerId) ? null : Refused("Join the studio first.");
    }

    static bool Manages(Account caller, StudioSeat seat) =>
        caller.Administers || seat.Role is "host" or "co-host" or "producer";

    static IResult Refused(string reason, int status = StatusCodes.Status403Forbidden) => Results.Text(reason, statusCode: status);
}
