// Stand-in for the TorveLia chat server: the studio of channels of kind "podcast": recording
// consent, raised hands, studio roles, the recording's running state and markers, production
// messages, and the saved recordings of the speakers' relayed voice frames. Refusals answer a
// plain-text body, which the client shows as it is.
using System.IO.Compression;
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
    DateTimeOffset _since, _started;
    public Dictionary<string, StudioSeat> Seats { get; } = [];
    /// <summary>The running recording, or empty when none runs.</summary>
    public string RecordingId { get; private set; } = "";
    public bool Paused { get; private set; }
    public List<string> Markers { get; } = [];
    /// <summary>The running recording's frames of each captured member, by widened sequence.</summary>
    public Dictionary<string, SortedList<long, byte[]>> Captured { get; } = [];
    public List<(RecordingSummary Summary, byte[] Archive)> Recordings { get; } = [];

    public double ElapsedSeconds => RecordingId == "" ? 0 : _elapsed + (Paused ? 0 : (DateTimeOffset.UtcNow - _since).TotalSeconds);

    public StudioSeat Seat(string memberId) => Seats.TryGetValue(memberId, out var seat) ? seat : Seats[memberId] = new();

    public void Start() {
        (RecordingId, Paused, _elapsed, _since) = (ChatState.NewId(), false, 0, DateTimeOffset.UtcNow);
        _started = _since;
        Markers.Clear();
        Captured.Clear();
    }

    /// <summary>Keeps a relayed frame while recording and not paused, from a member who consented to speak.</summary>
    public void Capture(string memberId, long sequence, ReadOnlySpan<byte> opus) {
        if (RecordingId == "" || Paused || !Seats.TryGetValue(memberId, out var seat) || !seat.Consented || seat.Role == "audience") return;
        (Captured.TryGetValue(memberId, out var frames) ? frames : Captured[memberId] = new())[sequence] = opus.ToArray();
    }

    public void Pause() => (_elapsed, Paused) = (ElapsedSeconds, true);

    public void Resume() => (_since, Paused) = (DateTimeOffset.UtcNow, false);

    /// <summary>
    /// Saves the recording as a zip with one entry per captured member, named by member id, that
    /// holds the member's Opus frames in order, each after its length as a big-endian 16-bit number.
    /// </summary>
    public void Stop(string channelId) {
        using var archive = new MemoryStream();
        using (var zip = new ZipArchive(archive, ZipArchiveMode.Create)) {
            foreach (var (memberId, frames) in Captured) {
                using var entry = zip.CreateEntry(memberId + ".opus-frames").Open();
                foreach (var frame in frames.Values) {
                    entry.WriteByte((byte)(frame.Length >> 8));
                    entry.WriteByte((byte)frame.Length);
                    entry.Write(frame);
                }
            }
        }
        var bytes = archive.ToArray();
        Recordings.Add((new RecordingSummary(RecordingId, channelId, _started, bytes.Length, Captured.Count), bytes));
        (RecordingId, Paused) = ("", false);
        Captured.Clear();
    }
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
                    return new PodcastParticipant(member.Id, member.DisplayName, seat.Role, seat.Consented, seat.HandRaised, studio.Captured.ContainsKey(member.Id));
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
                        studio.Stop(channelId);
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
        api.MapGet("channels/{channelId}/podcast/recordings", (string channelId, HttpContext context) => {
            lock (state) {
                return RecordingsRefusal(state, context, channelId, out var studio) ?? Results.Ok(studio.Recordings.Select(r => r.Summary).ToList());
            }
        });
        api.MapGet("channels/{channelId}/podcast/recordings/{id}", (string channelId, string id, HttpContext context) => {
            lock (state) {
                var refused = RecordingsRefusal(state, context, channelId, out var studio);
                if (refused is not null) return refused;
                var archive = studio.Recordings.FirstOrDefault(r => r.Summary.Id == id).Archive;
                return archive is null ? Results.NotFound() : Results.File(archive, "application/zip", id + ".zip");
            }
        });
        api.MapDelete("channels/{channelId}/podcast/recordings/{id}", (string channelId, string id, HttpContext context) => {
            lock (state) {
                return RecordingsRefusal(state, context, channelId, out var studio)
                    ?? (studio.Recordings.RemoveAll(r => r.Summary.Id == id) > 0 ? Results.NoContent() : Results.NotFound());
            }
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

    /// <summary>Saved recordings are for administrators, as the window fetches them only for them.</summary>
    static IResult? RecordingsRefusal(ChatState state, HttpContext context, string channelId, out Studio studio) =>
        Refusal(state, context, channelId, out var caller, out studio)
        ?? (caller.Administers ? null : Refused("Saved recordings are for administrators."));

    static bool Manages(Account caller, StudioSeat seat) =>
        caller.Administers || seat.Role is "host" or "co-host" or "producer";

    static IResult Refused(string reason, int status = StatusCodes.Status403Forbidden) => Results.Text(reason, statusCode: status);
}
