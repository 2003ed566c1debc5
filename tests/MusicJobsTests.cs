/*
 * Runs the shared music player of the community channel through live clients on a host from
 * StartAsync. Songs are WAV files written by Song. They are uploaded, queued in turns between
 * members, and played with a wall-clock position. They are controlled by pause, resume, seek,
 * skip, previous, stop and random. Further tests pin the per-member and total queue limits, the
 * storage limit and its refusal text, and the library that keeps uploads for queuing again.
 */
using System.Net;
using System.Text;
using TorveLia.Client.Core.Connection;
using TorveLia.Protocol.V1;
using static TorveLia.Client.Core.Tests.StandInHost;

namespace TorveLia.Client.Core.Tests;

public sealed class MusicJobsTests
{
    [Fact]
    public async Task UploadedSongsPlayInTurnsFollowTheControlsAndDownloadAsUploaded()
    {
        await using var host = await StartAsync();
        using var folder = new TempFolder();
        var owner = await host.OwnerAsync();
        var bob = await host.MemberAsync(owner, "bob");
        await owner.JoinChannelAsync("community");
        await bob.JoinChannelAsync("community");
        // Both handlers are attached before the upload, so neither push is missed. The song
        // handler ignores every activity kind but song.
        var pushed = Next<(string, string)>(h => bob.MusicControlChanged += (channel, action) => h((channel, action)));
        var song = Next<ActivityEvent>(h => bob.ActivityReceived += e => { if (e.Kind == "song") h(e); });
        await owner.UploadSongAsync("community", Song(folder, "first.mp3"));
        // The upload pushes an upload control for the channel, and with nothing playing the song
        // starts at once.
        Assert.Equal(("community", "upload"), await pushed);
        Assert.Equal("Now playing in Community: first, added by owner.", (await song).Text);

        await owner.UploadSongAsync("community", Song(folder, "second.mp3"));
        await bob.UploadSongAsync("community", Song(folder, "third.ogg"));
        var state = await bob.GetMusicAsync("community");
        // Bob hasn't had a turn yet, so his song comes before the owner's second.
        Assert.Equal(("first", 5.0, false), (state.Current!.Title, state.Current.DurationSeconds, state.Paused));
        Assert.Equal(["third", "second"], state.Queue.Select(t => t.Title));
        // The decoded audio the window plays is Ogg Opus; the source is the file as uploaded.
        await bob.DownloadDecodedSongAsync("community", state.Current.Id, folder.File("decoded"));
        var decoded = File.ReadAllBytes(folder.File("decoded"));
        // The first Ogg page header is 27 bytes plus one lacing byte, so the OpusHead packet
        // starts at byte 28, after the OggS capture pattern at byte 0.
        Assert.Equal(("OggS", "OpusHead"), (Encoding.ASCII.GetString(decoded, 0, 4), Encoding.ASCII.GetString(decoded, 28, 8)));
        await bob.DownloadSongAsync("community", state.Queue[0].Id, folder.File("source"));
        // The queued third.ogg downloads byte for byte as the WAV that was uploaded under that
        // name.
        Assert.Equal(File.ReadAllBytes(folder.File("third.ogg")), File.ReadAllBytes(folder.File("source")));

        // The position runs with the wall clock, stands still while paused and jumps on a seek.
        await Task.Delay(300);
        // After 300 ms the position has passed 0.25 s, and the song's 5 s length is the upper
        // bound.
        Assert.InRange((await bob.GetMusicAsync("community")).PositionSeconds, 0.25, 5);
        await bob.ControlMusicAsync("community", new MusicControl("pause"));
        var paused = await bob.GetMusicAsync("community");
        await Task.Delay(100);
        var later = await bob.GetMusicAsync("community");
        // While paused, the position is unchanged 100 ms later.
        Assert.Equal((true, paused.PositionSeconds), (later.Paused, later.PositionSeconds));
        await owner.ControlMusicAsync("community", new MusicControl("seek", 3));
        await bob.ControlMusicAsync("community", new MusicControl("resume"));
        await Task.Delay(200);
        // After a seek to 3 s and 200 ms of play, the position is at least 3.15 s.
        Assert.InRange((await bob.GetMusicAsync("community")).PositionSeconds, 3.15, 5);

        await owner.ControlMusicAsync("community", new MusicControl("skip"));
        // Skip takes the head of the queue, third, and leaves second waiting.
        Assert.Equal("third", (await bob.GetMusicAsync("community")).Current!.Title);
        // Previous clears the queue and replays the song before.
        await owner.ControlMusicAsync("community", new MusicControl("previous"));
        state = await bob.GetMusicAsync("community");
        // second was still waiting before previous, so it is dropped and never plays, as the
        // activity list at the end shows.
        Assert.Equal(("first", 0), (state.Current!.Title, state.Queue.Count));

        // Stopped, the queue holds new songs until someone resumes it.
        await bob.ControlMusicAsync("community", new MusicControl("stop"));
        await bob.UploadSongAsync("community", Song(folder, "fourth.mp3", seconds: 1));
        state = await bob.GetMusicAsync("community");
        // Stop leaves nothing current and the player paused, so fourth only waits.
        Assert.Equal((null, true, 1), (state.Current, state.Paused, state.Queue.Count));
        await bob.ControlMusicAsync("community", new MusicControl("resume"));
        Assert.Equal("fourth", (await bob.GetMusicAsync("community")).Current!.Title);
        // Once its length has played, the next song takes over as a skip does.
        await owner.UploadSongAsync("community", Song(folder, "fifth.mp3"));
        await Task.Delay(1100);
        // fourth lasts 1 s, so 1.1 s after it started, fifth is playing.
        Assert.Equal("fifth", (await bob.GetMusicAsync("community")).Current!.Title);
        // The song activity names each song as it started: first on upload, third on skip, first
        // again on previous, fourth on resume and fifth when fourth ended.
        Assert.Equal(["first", "third", "first", "fourth", "fifth"],
            (await bob.GetActivityAsync()).Where(a => a.Kind == "song").Select(a => a.Text.Split(": ")[1].Split(',')[0]));
    }

    [Fact]
    public async Task MembersChangeOnlyTheirOwnWaitingSongsAndAreRefusedAdministrationActions()
    {
        await using var host = await StartAsync();
        using var folder = new TempFolder();
        var owner = await host.OwnerAsync();
        var bob = await host.MemberAsync(owner, "bob");
        // a starts at once, so b and c are waiting before bob's d and e arrive.
        foreach (var name in new[] { "a", "b", "c" }) await owner.UploadSongAsync("community", Song(folder, name + ".mp3"));
        foreach (var name in new[] { "d", "e" }) await bob.UploadSongAsync("community", Song(folder, name + ".mp3"));
        var queue = (await bob.GetMusicAsync("community")).Queue;
        // Turns alternate, starting with bob, who has had none: d, b, e, c.
        Assert.Equal(["d", "b", "e", "c"], queue.Select(t => t.Title));

        // bob may not remove or move b, the owner's song.
        await Refused(() => bob.RemoveSongAsync("community", queue[1].Id));
        await Refused(() => bob.MoveSongAsync("community", queue[1].Id, 1));
        // Moving e back by one swaps it with bob's own d, while the owner's b and c keep their
        // places.
        await bob.MoveSongAsync("community", queue[2].Id, -1);
        Assert.Equal(["e", "b", "d", "c"], await Titles(bob));
        await owner.RemoveSongAsync("community", queue[2].Id);
        // Once the owner removes e, bob's remaining d goes ahead of b again.
        Assert.Equal(["d", "b", "c"], await Titles(bob));
        await bob.ClearMyMusicAsync("community");
        // Clearing removes only bob's waiting songs.
        Assert.Equal(["b", "c"], await Titles(bob));

        // Bob may pause, but not skip the owner's song, seek, play previous or change the order.
        await bob.ControlMusicAsync("community", new MusicControl("pause"));
        foreach (var action in new[] { "skip", "seek", "previous", "random" })
        {
            // Each refusal is a 403, and the value 1 is passed for seek and random alike.
            await Refused(() => bob.ControlMusicAsync("community", new MusicControl(action, 1)));
        }
        await owner.ShuffleMyMusicAsync("community");
        // Shuffle reorders the owner's own songs, so only the set of titles is compared.
        Assert.Equal(["b", "c"], (await Titles(bob)).Order());
        await owner.ControlMusicAsync("community", new MusicControl("random", 1));
        await owner.ControlMusicAsync("community", new MusicControl("skip"));
        var state = await bob.GetMusicAsync("community");
        Assert.True(state.RandomPlayback);
        // With random playback on, the skip may pick either song, so the current song and the
        // queue are compared as a set.
        Assert.Equal(["b", "c"], state.Queue.Append(state.Current!).Select(t => t.Title).Order());
    }

    [Fact]
    public async Task FullQueuesAnswerTheTextsTheClientStopsUploadingOn()
    {
        await using var host = await StartAsync();
        using var folder = new TempFolder();
        var owner = await host.OwnerAsync();
        var song = Song(folder, "song.mp3");
        // One playing and ten waiting fill the owner's share; paused, no song plays out meanwhile.
        for (var i = 0; i < 11; i++) await owner.UploadSongAsync("community", song);
        await owner.ControlMusicAsync("community", new MusicControl("pause"));
        // A twelfth upload from the owner gets the queue-full text.
        await QueueFull(() => owner.UploadSongAsync("community", song));

        for (var m = 0; m < 5; m++)
        {
            var member = await host.MemberAsync(owner, "member" + m);
            // Ten waiting songs from each of five members add 50 to the owner's 10, so the queue
            // holds 60 when a sixth member tries.
            for (var i = 0; i < 10; i++) await member.UploadSongAsync("community", song);
        }
        var late = await host.MemberAsync(owner, "late");
        await QueueFull(() => late.UploadSongAsync("community", song));
        Assert.Equal(60, (await late.GetMusicAsync("community")).Queue.Count);
    }

    [Fact]
    public async Task FullStorageAnswersTheTextTheClientStopsUploadingOn()
    {
        // One 5-second song (a 480,044-byte WAV and its Opus) fits, a second doesn't.
        await using var host = await StartAsync("--Music:StorageLimitBytes=600000");
        using var folder = new TempFolder();
        var owner = await host.OwnerAsync();
        await owner.UploadSongAsync("community", Song(folder, "a.mp3"));
        // Two such WAVs alone would be 960,088 bytes, past the 600,000 limit. The different name
        // gives a different pitch, so the bytes differ from a.mp3.
        var full = await Assert.ThrowsAsync<HttpRequestException>(() => owner.UploadSongAsync("community", Song(folder, "bb.mp3")));
        Assert.Equal(HttpStatusCode.BadRequest, full.StatusCode);
        Assert.StartsWith("Music storage is full", full.Message);
    }

    [Fact]
    public async Task TheLibraryKeepsUploadsQueuesThemAgainAndDeletesOnlyUnusedOnes()
    {
        await using var host = await StartAsync();
        using var folder = new TempFolder();
        var owner = await host.OwnerAsync();
        var bob = await host.MemberAsync(owner, "bob");
        await owner.UploadSongAsync("community", Song(folder, "a.mp3"));
        await bob.UploadSongAsync("community", Song(folder, "bb.mp3"));
        // The library lists each upload once, in upload order, with the uploader's display name.
        var library = (await bob.GetMusicLibraryAsync())!;
        Assert.Equal([("a", "owner"), ("bb", "bob display")], library.Items.Select(i => (i.Title, i.UploadedByName)));
        // Each song counts its uploaded bytes and the Ogg Opus kept beside them.
        Assert.InRange(library.StoredBytes - new FileInfo(folder.File("a.mp3")).Length - new FileInfo(folder.File("bb.mp3")).Length, 1, 100_000);
        // StoredBytes is the sum of the item sizes, and the default limit is 512 MiB, which is
        // 536,870,912 bytes.
        Assert.Equal((library.Items.Sum(i => i.Bytes), 512L * 1024 * 1024), (library.StoredBytes, library.LimitBytes));

        await bob.QueueLibrarySongAsync("community", library.Items[0].Id);
        // Queuing from the library links the track by LibraryId and credits bob as the requester.
        Assert.Contains((await bob.GetMusicAsync("community")).Queue, t => t.LibraryId == library.Items[0].Id && t.RequestedByName == "bob display");
        // a is playing and now also queued by bob, so the owner cannot delete it.
        await Assert.ThrowsAsync<HttpRequestException>(() => owner.DeleteLibrarySongAsync(library.Items[0].Id));
        await bob.ClearMyMusicAsync("community");
        // Even with his queue cleared, bob is refused deleting his own upload bb, while the owner
        // may delete it.
        await Assert.ThrowsAsync<HttpRequestException>(() => bob.DeleteLibrarySongAsync(library.Items[1].Id));
        await owner.DeleteLibrarySongAsync(library.Items[1].Id);
        Assert.Equal(["a"], (await owner.GetMusicLibraryAsync())!.Items.Select(i => i.Title));
    }

    /// <summary>
    /// A 48 kHz mono 16-bit WAV under the given name (the stand-in reads the bytes, not the name),
    /// pitched by the name so that songs' bytes differ.
    /// </summary>
    static string Song(TempFolder folder, string name, int seconds = 5)
    {
        // 50 frames of 20 ms a second.
        var pcm = TestAudio.Bytes(TestAudio.Sine(seconds * 50, 8000, name.Sum(c => c)));
        // Five seconds gives 250 frames of 20 ms, which at 48 kHz mono and 16 bits is 480,000
        // bytes of PCM.
        using var wav = new BinaryWriter(File.Create(folder.File(name)));
        // The RIFF size counts everything after its own 8-byte header: 36 header bytes plus the
        // data, which is 480,036 for 5 s.
        wav.Write("RIFF"u8); wav.Write(36 + pcm.Length); wav.Write("WAVEfmt "u8); wav.Write(16);
        // PCM, one channel, 48000 frames and 96000 bytes a second, 2 bytes a frame, 16 bits a sample.
        wav.Write((short)1); wav.Write((short)1); wav.Write(48000); wav.Write(96000); wav.Write((short)2); wav.Write((short)16);
        // The data chunk follows the 16-byte fmt chunk, which makes a 44-byte header before the
        // PCM.
        wav.Write("data"u8); wav.Write(pcm.Length); wav.Write(pcm);
        return folder.File(name);
    }

    /// <summary>
    /// Lists the titles of the community queue, which excludes the song now playing.
    /// </summary>
    static async Task<IEnumerable<string>> Titles(ClientConnectionService client) =>
        (await client.GetMusicAsync("community")).Queue.Select(t => t.Title);

    /// <summary>
    /// Expects the call to fail with a 403.
    /// </summary>
    static async Task Refused(Func<Task> call) =>
        Assert.Equal(HttpStatusCode.Forbidden, (await Assert.ThrowsAsync<HttpRequestException>(call)).StatusCode);

    /// <summary>A 400 whose text starts as the client's check for it, which stops further uploads.</summary>
    static async Task QueueFull(Func<Task> upload)
    {
        var refused = await Assert.ThrowsAsync<HttpRequestException>(upload);
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.StartsWith("The queue is full", refused.Message);
    }
}
