using System.Collections.Concurrent;
using TorveLia.Client.Core.Audio;
using TorveLia.Protocol.V1;
using static TorveLia.Client.Core.Tests.StandInHost;

namespace TorveLia.Client.Core.Tests;

public sealed class VoiceJobsTests
{
    [Fact]
    public async Task VoiceGoesThroughTheRelayToTheChannelOnly()
    {
        await using var host = await StartAsync();
        var owner = await host.OwnerAsync();
        var bob = await host.MemberAsync(owner, "bob");
        var carol = await host.MemberAsync(owner, "carol");
        await owner.CreateChannelAsync(new CreateChannelRequest("Side room", "voice", null));
        var side = (await owner.GetChannelsAsync()).Single(c => c.Name == "Side room").Id;
        await owner.JoinChannelAsync(side);
        await bob.JoinChannelAsync(side);
        await carol.JoinChannelAsync("community");
        // The message is the first non-null voice error, so a failed voice setup explains itself.
        Assert.True(owner.IsVoiceReady && bob.IsVoiceReady && carol.IsVoiceReady, owner.VoiceError ?? bob.VoiceError ?? carol.VoiceError);
        ConcurrentQueue<VoiceFrame> atBob = [], atCarol = [];
        bob.VoiceFrameReceived += atBob.Enqueue;
        carol.VoiceFrameReceived += atCarol.Enqueue;

        // Four 20 ms frames, enough for the mixer's jitter buffer to start playing.
        var packets = new PcmVoiceFrameEncoder().AddPcm16(TestAudio.Bytes(TestAudio.Sine(4, 8000)));
        for (var i = 0; i < packets.Count; i++)
        {
            await owner.SendVoiceFrameAsync(side, i, packets[i]);
        }
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (atBob.Count < packets.Count && DateTime.UtcNow < deadline) await Task.Delay(20);
        // Sequences are the loop index i, and sorting allows frames to arrive in any order.
        Assert.Equal([0L, 1, 2, 3], atBob.Select(f => f.Sequence).Order());
        Assert.All(atBob, f => Assert.Equal((side, owner.CurrentMember!.Id), (f.ChannelId, f.SenderId)));
        var mixer = new VoiceFrameMixer();
        foreach (var frame in atBob)
        {
            mixer.Queue(frame, new MemberAudioPreference { MemberId = frame.SenderId });
        }
        var stereo = mixer.MixNextFrame();
        Assert.Equal(VoiceFrameMixer.OutputBytesPerFrame, stereo!.Length);
        Assert.Contains(stereo, b => b != 0);

        // Bob joined after the owner, so his source reaches the owner as a VoiceSourceChanged push.
        var fromBob = Next<VoiceFrame>(h => owner.VoiceFrameReceived += h);
        // Resends every 20 ms, at most 200 times, until the owner's first frame from bob arrives.
        for (var i = 0; !fromBob.IsCompleted && i < 200; i++)
        {
            await bob.SendVoiceFrameAsync(side, i, packets[0]);
            await Task.Delay(20);
        }
        Assert.Equal(bob.CurrentMember!.Id, (await fromBob).SenderId);
        // Checked last, so carol has had the whole test to receive a stray frame.
        Assert.Empty(atCarol);
        await Assert.ThrowsAsync<InvalidOperationException>(() => carol.SendVoiceFrameAsync(side, 0, packets[0]));
    }
}
