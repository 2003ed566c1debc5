using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using TorveLia.Client.Core.Audio;
using TorveLia.Protocol.V1;
using static TorveLia.Client.Core.Tests.StandInHost;

namespace TorveLia.Client.Core.Tests;

public sealed class StudioJobsTests
{
    [Fact]
    public async Task MembersConsentRaiseHandsAndAHostRunsTheRecording()
    {
        await using var host = await StartAsync();
        var owner = await host.OwnerAsync();
        var bob = await host.MemberAsync(owner, "bob");
        var studio = (await owner.CreateChannelAsync(new CreateChannelRequest("Studio", "podcast", null))).Id;
        await owner.JoinChannelAsync(studio);
        await bob.JoinChannelAsync(studio);

        // Entering with a yes, as the window does, then raising a hand.
        var changed = Next<string>(h => owner.StudioChanged += h);
        // The StudioChanged subscription is made before this call, so the event cannot fire
        // unobserved; it carries the action's name.
        await bob.PodcastActionAsync(studio, new PodcastAction("consent"));
        Assert.Equal("consent", await changed);
        await bob.PodcastActionAsync(studio, new PodcastAction("hand"));
        // The seat is found by bob's member ID, which CurrentMember holds after sign-in.
        var seat = (await owner.GetPodcastAsync(studio)).Participants.Single(p => p.MemberId == bob.CurrentMember!.Id);
        Assert.Equal(("guest", true, true), (seat.Role, seat.Consented, seat.HandRaised));

        // A guest neither assigns roles nor runs the recording; the reason comes back readable.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() =>
            bob.PodcastActionAsync(studio, new PodcastAction("role", bob.CurrentMember!.Id, "host")));
        // The refusal surfaces as HttpRequestException with status 403, and the server's reason is
        // kept in the message text.
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Contains("assign studio roles", refused.Message);
        // A guest is also refused starting the recording and sending production messages.
        await Assert.ThrowsAsync<HttpRequestException>(() => bob.PodcastActionAsync(studio, new PodcastAction("start")));
        await Assert.ThrowsAsync<HttpRequestException>(() => bob.SendProductionMessageAsync(studio, "cue music"));

        // Once the owner makes bob a host, the same recording actions succeed for him.
        await owner.PodcastActionAsync(studio, new PodcastAction("role", bob.CurrentMember!.Id, "host"));
        await bob.PodcastActionAsync(studio, new PodcastAction("start"));
        // A marker placed right after start is stamped 00:00:00 ahead of its text.
        await bob.PodcastActionAsync(studio, new PodcastAction("marker", Text: "intro"));
        await bob.PodcastActionAsync(studio, new PodcastAction("pause"));
        var paused = await owner.GetPodcastAsync(studio);
        // While paused, the recording is still running and has a non-empty ID.
        Assert.True(paused.Recording && paused.Paused && paused.RecordingId != "");
        Assert.Equal(["00:00:00 intro"], paused.Markers);
        // Pausing an already paused recording is refused.
        await Assert.ThrowsAsync<HttpRequestException>(() => bob.PodcastActionAsync(studio, new PodcastAction("pause")));
        await bob.PodcastActionAsync(studio, new PodcastAction("resume"));
        Assert.False((await owner.GetPodcastAsync(studio)).Paused);
        await bob.PodcastActionAsync(studio, new PodcastAction("stop"));
        Assert.False((await owner.GetPodcastAsync(studio)).Recording);

        // Subscribed before sending, so the message cannot be missed; it comes back with the
        // sender's display name.
        var production = Next<StudioMessage>(h => owner.ProductionMessage += h);
        await bob.SendProductionMessageAsync(studio, "cue music");
        Assert.Equal(new StudioMessage(bob.CurrentMember.DisplayName, "cue music"), await production);
    }

    [Fact]
    public async Task RecordingsKeepTheRelayedFramesOfConsentingSpeakersWhileNotPaused()
    {
        await using var host = await StartAsync();
        var owner = await host.OwnerAsync();
        var bob = await host.MemberAsync(owner, "bob");
        var carol = await host.MemberAsync(owner, "carol");
        var studio = (await owner.CreateChannelAsync(new CreateChannelRequest("Studio", "podcast", null))).Id;
        // The owner joins last, so the relay's answer names both speakers' sources.
        await bob.JoinChannelAsync(studio);
        // The owner joins after both speakers.
        await carol.JoinChannelAsync(studio);
        await owner.JoinChannelAsync(studio);
        // The failure message shows the first voice error reported by any client.
        Assert.True(owner.IsVoiceReady && bob.IsVoiceReady && carol.IsVoiceReady, owner.VoiceError ?? bob.VoiceError ?? carol.VoiceError);
        // A concurrent queue, because SpeakAsync polls its Count while the event handler adds to
        // it.
        ConcurrentQueue<VoiceFrame> atOwner = [];
        owner.VoiceFrameReceived += atOwner.Enqueue;

        // Nobody spoke, so the recording is saved without tracks.
        await owner.PodcastActionAsync(studio, new PodcastAction("start"));
        // Stopping with nothing spoken still saves a recording, with zero audio tracks.
        await owner.PodcastActionAsync(studio, new PodcastAction("stop"));
        var silent = Assert.Single(await owner.GetRecordingsAsync(studio));
        Assert.Equal(0, silent.AudioTracks);

        // Bob enters with a yes and carol with a no, as the window sends them; both speak, and the
        // relay captures before it relays.
        var packets = new PcmVoiceFrameEncoder().AddPcm16(TestAudio.Bytes(TestAudio.Sine(4, 8000)));
        // Both speakers send the same packet, then the test waits up to ten seconds until the
        // owner has received 2 * (sequence + 1) frames. For sequence 2 that is 6. This lets each
        // step's frames pass the relay before the next pause or resume changes what is recorded.
        async Task SpeakAsync(int sequence)
        {
            await bob.SendVoiceFrameAsync(studio, sequence, packets[sequence]);
            await carol.SendVoiceFrameAsync(studio, sequence, packets[sequence]);
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (atOwner.Count < 2 * (sequence + 1) && DateTime.UtcNow < deadline) await Task.Delay(20);
        }
        // Bob consents and carol withdraws; both keep speaking.
        await bob.PodcastActionAsync(studio, new PodcastAction("consent"));
        await carol.PodcastActionAsync(studio, new PodcastAction("withdraw"));
        await owner.PodcastActionAsync(studio, new PodcastAction("start"));
        await SpeakAsync(0);
        await SpeakAsync(1);
        await owner.PodcastActionAsync(studio, new PodcastAction("pause"));
        // These frames are sent while the recording is paused.
        await SpeakAsync(2);
        await owner.PodcastActionAsync(studio, new PodcastAction("resume"));
        await SpeakAsync(3);
        // All eight frames reach the owner, so neither consent nor pause affects relaying, only
        // capture.
        Assert.Equal(8, atOwner.Count);
        // Only bob is marked as captured.
        var captured = (await owner.GetPodcastAsync(studio)).Participants.Where(p => p.AudioCaptured).Select(p => p.MemberId);
        Assert.Equal([bob.CurrentMember!.Id], captured);
        await owner.PodcastActionAsync(studio, new PodcastAction("stop"));

        var saved = (await owner.GetRecordingsAsync(studio)).Single(r => r.Id != silent.Id);
        // One audio track, for bob alone.
        Assert.Equal((studio, 1), (saved.ChannelId, saved.AudioTracks));
        using var folder = new TempFolder();
        await owner.DownloadRecordingAsync(studio, saved.Id, folder.File("podcast.zip"));
        // The downloaded file's size matches the Bytes the recording listing reports.
        Assert.Equal(saved.Bytes, new FileInfo(folder.File("podcast.zip")).Length);
        using var zip = ZipFile.OpenRead(folder.File("podcast.zip"));
        var entry = Assert.Single(zip.Entries);
        // The single entry is named after the speaker's member ID.
        Assert.Equal(bob.CurrentMember.Id + ".opus-frames", entry.Name);
        using var reader = new BinaryReader(entry.Open());
        List<byte[]> frames = [];
        // Each frame is stored behind a two-byte big-endian length. For example, bytes 0x01 0x2C
        // give 1 << 8 | 44 = 300 bytes. The loop ends when ReadByte returns -1 at a frame
        // boundary.
        for (int high; (high = reader.BaseStream.ReadByte()) >= 0;)
        {
            frames.Add(reader.ReadBytes(high << 8 | reader.ReadByte()));
        }
        // Frame 2 was sent during the pause and is absent; frames 0, 1 and 3 are kept in order.
        Assert.Equal([packets[0], packets[1], packets[3]], frames);

        // Bob holds no studio role here, and listing recordings is refused with 403.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => bob.GetRecordingsAsync(studio));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        await owner.DeleteRecordingAsync(studio, silent.Id);
        // After the silent recording is deleted, only the spoken one remains.
        Assert.Equal([saved], await owner.GetRecordingsAsync(studio));
    }
}
