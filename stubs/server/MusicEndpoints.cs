// Stand-in for the TorveLia chat server: room music per channel and the music library. It keeps
// uploaded bytes as they came and beside them the song as Ogg Opus at 48 kHz, decoded and encoded
// with FFmpeg through the SoundFlow.Codecs.FFMpeg package; the decoded samples give the song's
// length, and once that has played the next song becomes current, as a skip does.
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.SignalR;
using SoundFlow.Codecs.FFMpeg;
using SoundFlow.Codecs.FFMpeg.Exceptions;
using SoundFlow.Enums;
using SoundFlow.Structs;
using SoundFlow.Utils;
using TorveLia.Protocol.V1;
using static TorveLia.Stubs.Server.StandInServer;

namespace TorveLia.Stubs.Server;

/// <summary>An uploaded song as the library keeps it: the bytes as they came and the Ogg Opus the window plays.</summary>
public sealed record LibrarySong(MusicLibraryItem Item, string Extension, byte[] Bytes, byte[] Opus);

/// <summary>One channel's music: the current song, the waiting songs in arrival order and the last few played.</summary>
public sealed class MusicRoom {
    double _offset;
    DateTimeOffset _since;
    public MusicTrack? Current { get; private set; }
    public List<MusicTrack> Waiting { get; } = [];
    public List<MusicTrack> Played { get; } = [];
    /// <summary>True while a song is paused, and with no current song while the queue is stopped.</summary>
    public bool Paused { get; private set; }
    public bool RandomOrder { get; set; }

    /// <summary>Wall-clock seconds since the current song started, less the time it spent paused.</summary>
    public double Position {
        get => Current is null ? 0 : _offset + (Paused ? 0 : (DateTimeOffset.UtcNow - _since).TotalSeconds);
        set => (_offset, _since) = (value, DateTimeOffset.UtcNow);
    }

    /// <summary>Makes the song current from its start; the one it replaces joins the history unless forgotten.</summary>
    public void Play(MusicTrack? track, bool remember = true) {
        if (remember && Current is not null) {
            Played.Add(Current);
            if (Played.Count > 10) Played.RemoveAt(0);
        }
        (Current, Paused, Position) = (track, false, 0);
    }

    /// <summary>Moves on to the next song, as a skip does, once the current one has played its whole length.</summary>
    public bool Advance() {
        if (Current is null || Paused || Position < Current.DurationSeconds) return false;
        Play(TakeNext());
        return true;
    }

    public void Pause() => (_offset, Paused) = (Position, true);

    /// <summary>Continues the paused song, or starts the next one when the queue was stopped.</summary>
    public void Resume() {
        if (Current is null) Play(TakeNext());
        else (_since, Paused) = (DateTimeOffset.UtcNow, false);
    }

    /// <summary>Ends the song and holds the queue until someone resumes it.</summary>
    public void Stop() {
        Play(null);
        Paused = true;
    }

    /// <summary>Clears the queue and replays the song played before the current one.</summary>
    public bool PlayPrevious() {
        if (Played.Count == 0) return false;
        var previous = Played[^1];
        Played.RemoveAt(Played.Count - 1);
        Waiting.Clear();
        // Not remembered, so pressing it again steps further back.
        Play(previous, remember: false);
        return true;
    }

    /// <summary>Adds a waiting song, which starts at once when nothing plays and the queue isn't stopped.</summary>
    public void Add(MusicTrack track) {
        Waiting.Add(track);
        if (Current is null && !Paused) Play(TakeNext());
    }

    /// <summary>
    /// The waiting songs in play order: people take turns, whoever played longest ago (or never)
    /// first in every round, and each person's songs keep their own order.
    /// </summary>
    public MusicTrack[] Queue() {
        List<string?> played = [.. Played.Append(Current).Select(t => t?.RequestedById)];
        return [.. Waiting.GroupBy(t => t.RequestedById).OrderBy(songs => played.LastIndexOf(songs.Key))
            .SelectMany((songs, turn) => songs.Select((track, round) => (track, round, turn)))
            .OrderBy(s => s.round).ThenBy(s => s.turn).Select(s => s.track)];
    }

    /// <summary>Takes the next song off the queue; random order picks any song of the person whose turn it is.</summary>
    public MusicTrack? TakeNext() {
        if (Queue().FirstOrDefault() is not { } next) return null;
        if (RandomOrder) {
            MusicTrack[] theirs = [.. Waiting.Where(t => t.RequestedById == next.RequestedById)];
            next = theirs[Random.Shared.Next(theirs.Length)];
        }
        Waiting.Remove(next);
        return next;
    }

    /// <summary>Reorders one person's waiting songs among the places they already hold, so turns stay put.</summary>
    public void Rearrange(string memberId, Func<List<MusicTrack>, IEnumerable<MusicTrack>> order) {
        int[] places = [.. Enumerable.Range(0, Waiting.Count).Where(i => Waiting[i].RequestedById == memberId)];
        MusicTrack[] songs = [.. order([.. places.Select(i => Waiting[i])])];
        for (var i = 0; i < places.Length; i++) Waiting[places[i]] = songs[i];
    }
}

public static class MusicEndpoints {
    // The client counts against these same numbers before it uploads.
    const int MemberWaitingLimit = 10;
    const int RoomWaitingLimit = 60;

    public static void Map(RouteGroupBuilder api, ChatState state) {
        var configuration = ((IEndpointRouteBuilder)api).ServiceProvider.GetRequiredService<IConfiguration>();
        var limit = configuration.GetValue("Music:StorageLimitBytes", 512L * 1024 * 1024);
        // Held per app, under the state's lock like everything else.
        Dictionary<string, MusicRoom> rooms = [];
        Dictionary<string, LibrarySong> library = [];

        MusicRoom Room(string channelId) => rooms.TryGetValue(channelId, out var room) ? room : rooms[channelId] = new();

        // Runs one change to a channel's music under the lock (null from the change means it went
        // through; reads and refusals answer their own result), then tells the channel, recording a
        // new current song as activity. A song that has played its length first gives way to the
        // next, which the channel hears of as a skip even when the change itself was only a read.
        async Task<IResult> Change(string channelId, HttpContext context, IHubContext<ChatHub> hub, string action,
                Func<MusicRoom, Account, IResult?> change) {
            ActivityEvent? song = null;
            IResult? answer;
            lock (state) {
                if (!state.Channels.TryGetValue(channelId, out var channel)) return Results.NotFound();
                var room = Room(channelId);
                var before = room.Current;
                var advanced = room.Advance();
                answer = change(room, Caller(state, context));
                if (answer is not null && !advanced) return answer;
                if (room.Current is { } now && now != before) {
                    song = state.Record($"Now playing in {channel.Summary.Name}: {now.Title}, added by {now.RequestedByName}.", "song");
                }
            }
            await hub.Clients.Group("channel:" + channelId).SendAsync("MusicControl", channelId, answer is null ? action : "skip");
            if (song is not null) await hub.Clients.Group("channel:" + channelId).SendAsync("ActivityReceived", song);
            return answer ?? Results.NoContent();
        }

        IResult Download(string channelId, string trackId, Func<LibrarySong, byte[]> bytes) {
            lock (state) {
                var room = rooms.GetValueOrDefault(channelId);
                var track = room?.Waiting.Append(room.Current).FirstOrDefault(t => t?.Id == trackId);
                return track?.LibraryId is { } id && library.TryGetValue(id, out var song)
                    ? Results.Bytes(bytes(song), "application/octet-stream") : Results.NotFound();
            }
        }

        var music = api.MapGroup("channels/{channelId}/music");
        // A read goes through Change so that a song which has played its length moves the room on.
        music.MapGet("", (string channelId, HttpContext context, IHubContext<ChatHub> hub) =>
            Change(channelId, context, hub, "skip", (room, _) =>
                Results.Ok(new MusicState(room.Current, room.Position, room.Paused, room.Queue(), room.RandomOrder))));
        music.MapPost("upload", async (string channelId, HttpContext context, IHubContext<ChatHub> hub) => {
            // Kestrel's default 30 MB body cap would refuse long songs; the storage limit is the bound.
            if (context.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } size) size.MaxRequestBodySize = limit;
            var name = Uri.UnescapeDataString(context.Request.Headers["X-Track-Name"].ToString()).Trim();
            using var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body);
            if (name.Length == 0 || body.Length == 0) return Error("A song needs a file name and some bytes.");
            // Transcoded before taking the lock, since a long song takes seconds.
            if (Transcode(body.ToArray()) is not (var opus, var seconds)) {
                return Error($"{name} could not be read as audio. Choose an MP3, WAV, FLAC, Ogg, Opus, M4A or AAC file.");
            }
            return await Change(channelId, context, hub, "upload", (room, caller) => {
                if (QueueFull(room, caller) is { } full) return full;
                if (library.Values.Sum(s => s.Item.Bytes) + body.Length + opus.Length > limit) {
                    return Error("Music storage is full. An administrator can delete songs from the music library to make room.");
                }
                var item = new MusicLibraryItem(ChatState.NewId(), Path.GetFileNameWithoutExtension(name), caller.Id,
                    caller.DisplayName, seconds, body.Length + opus.Length, DateTimeOffset.UtcNow);
                library[item.Id] = new LibrarySong(item, Path.GetExtension(name), body.ToArray(), opus);
                room.Add(Track(library[item.Id], caller));
                return null;
            });
        });
        music.MapPost("control", (string channelId, MusicControl control, HttpContext context, IHubContext<ChatHub> hub) =>
            Change(channelId, context, hub, control.Action, (room, caller) => {
                // Anyone may pause, resume or stop; a member skips only the song they added.
                var allowed = caller.Administers || control.Action switch {
                    "pause" or "resume" or "stop" => true,
                    "skip" => room.Current is null || room.Current.RequestedById == caller.Id,
                    _ => false
                };
                if (!allowed) return Results.StatusCode(StatusCodes.Status403Forbidden);
                switch (control.Action) {
                    case "pause": room.Pause(); break;
                    case "resume": room.Resume(); break;
                    case "stop": room.Stop(); break;
                    case "skip": room.Play(room.TakeNext()); break;
                    case "previous":
                        if (!room.PlayPrevious()) return Error("No song has played before this one.");
                        break;
                    case "seek":
                        if (room.Current is null) return Error("No song is playing.");
                        room.Position = Math.Max(0, control.PositionSeconds);
                        break;
                    // The client sends 1 for on and 0 for off.
                    case "random": room.RandomOrder = control.PositionSeconds != 0; break;
                    default: return Error("Unknown music action.");
                }
                return null;
            }));
        // The source is the file as it came; the decoded audio is its Ogg Opus.
        music.MapGet("{trackId}/source", (string channelId, string trackId) => Download(channelId, trackId, song => song.Bytes));
        music.MapGet("{trackId}/audio", (string channelId, string trackId) => Download(channelId, trackId, song => song.Opus));
        music.MapDelete("mine", (string channelId, HttpContext context, IHubContext<ChatHub> hub) =>
            Change(channelId, context, hub, "clear", (room, caller) => {
                room.Waiting.RemoveAll(t => t.RequestedById == caller.Id);
                return null;
            }));
        music.MapPost("shuffle-mine", (string channelId, HttpContext context, IHubContext<ChatHub> hub) =>
            Change(channelId, context, hub, "shuffle", (room, caller) => {
                room.Rearrange(caller.Id, songs => songs.OrderBy(_ => Random.Shared.Next()));
                return null;
            }));
        music.MapDelete("{trackId}", (string channelId, string trackId, HttpContext context, IHubContext<ChatHub> hub) =>
            Change(channelId, context, hub, "remove", (room, caller) => Own(room, caller, trackId, track => room.Waiting.Remove(track))));
        // Direction moves the song that many places among its requester's own waiting songs.
        music.MapPut("{trackId}/move/{direction:int}", (string channelId, string trackId, int direction, HttpContext context, IHubContext<ChatHub> hub) =>
            Change(channelId, context, hub, "move", (room, caller) => Own(room, caller, trackId, track =>
                room.Rearrange(track.RequestedById, songs => {
                    var from = songs.IndexOf(track);
                    songs.RemoveAt(from);
                    songs.Insert(Math.Clamp(from + direction, 0, songs.Count), track);
                    return songs;
                }))));
        music.MapPost("library/{id}", (string channelId, string id, HttpContext context, IHubContext<ChatHub> hub) =>
            Change(channelId, context, hub, "queue", (room, caller) => {
                if (!library.TryGetValue(id, out var song)) return Results.NotFound();
                if (QueueFull(room, caller) is { } full) return full;
                room.Add(Track(song, caller));
                return null;
            }));

        api.MapGet("music-library", () => {
            lock (state) {
                return new MusicLibraryState([.. library.Values.Select(s => s.Item).OrderBy(i => i.AddedAt)],
                    library.Values.Sum(s => s.Item.Bytes), limit);
            }
        });
        api.MapDelete("music-library/{id}", (string id, HttpContext context) => {
            lock (state) {
                if (!Caller(state, context).Administers) return Results.StatusCode(StatusCodes.Status403Forbidden);
                if (!library.ContainsKey(id)) return Results.NotFound();
                // Rooms of deleted channels play to nobody, so their songs don't hold the library.
                if (rooms.Where(r => state.Channels.ContainsKey(r.Key))
                        .Any(r => r.Value.Waiting.Append(r.Value.Current).Any(t => t?.LibraryId == id))) {
                    return Results.Conflict();
                }
                library.Remove(id);
                // Its bytes are gone, so "previous" must not bring it back.
                foreach (var room in rooms.Values) room.Played.RemoveAll(t => t.LibraryId == id);
                return Results.NoContent();
            }
        });
    }

    static MusicTrack Track(LibrarySong song, Account caller) =>
        new(ChatState.NewId(), song.Item.Title, caller.Id, caller.DisplayName, song.Item.DurationSeconds, song.Item.Id, song.Extension);

    static readonly FFmpegCodecFactory Codecs = new();

    /// <summary>
    /// The song as Ogg Opus at 48 kHz, the only rate Opus takes, and its length in seconds; null
    /// when FFmpeg finds no audio in it or can't encode what it found.
    /// </summary>
    static (byte[] Opus, double Seconds)? Transcode(byte[] song) {
        try {
            // The decoder gives 32-bit floats (the DvdHq hint) at the file's own rate and channels,
            // though format still names the file's own sample type.
            using var decoder = Codecs.TryCreateDecoder(new MemoryStream(song), out var format, AudioFormat.DvdHq);
            if (decoder is null) return null;
            List<float> pcm = [];
            var buffer = new float[4096 * format.Channels];
            int read;
            while ((read = decoder.Decode(buffer)) > 0) pcm.AddRange(buffer.AsSpan(0, read));
            if (pcm.Count == 0) return null;
            using var opus = new MemoryStream();
            // Disposing the encoder writes the last Ogg pages.
            using (var encoder = Codecs.CreateEncoder(opus, "opus", format with { Format = SampleFormat.F32, SampleRate = 48000 })!) {
                encoder.Encode(MathHelper.ResampleLinear([.. pcm], format.Channels, format.SampleRate, 48000));
            }
            return (opus.ToArray(), (double)pcm.Count / format.Channels / format.SampleRate);
        }
        catch (FFmpegException) { return null; }
    }

    static IResult? QueueFull(MusicRoom room, Account caller) =>
        room.Waiting.Count(t => t.RequestedById == caller.Id) >= MemberWaitingLimit
            ? Error($"The queue is full: you already have {MemberWaitingLimit} songs waiting. Clear some before adding more.")
            : room.Waiting.Count >= RoomWaitingLimit
                ? Error($"The queue is full: this room already has {RoomWaitingLimit} songs waiting.")
                : null;

    /// <summary>Changes a waiting song for its requester or an administrator; null when it went through.</summary>
    static IResult? Own(MusicRoom room, Account caller, string trackId, Action<MusicTrack> change) {
        if (room.Waiting.FirstOrDefault(t => t.Id == trackId) is not { } track) return Results.NotFound();
        if (track.RequestedById != caller.Id && !caller.Administers) return Results.StatusCode(StatusCodes.Status403Forbidden);
        change(track);
        return null;
    }
}
