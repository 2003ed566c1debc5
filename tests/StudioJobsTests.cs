using System.Net;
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
        await bob.PodcastActionAsync(studio, new PodcastAction("consent"));
        Assert.Equal("consent", await changed);
        await bob.PodcastActionAsync(studio, new PodcastAction("hand"));
        var seat = (await owner.GetPodcastAsync(studio)).Participants.Single(p => p.MemberId == bob.CurrentMember!.Id);
        Assert.Equal(("guest", true, true), (seat.Role, seat.Consented, seat.HandRaised));

        // A guest neither assigns roles nor runs the recording; the reason comes back readable.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() =>
            bob.PodcastActionAsync(studio, new PodcastAction("role", bob.CurrentMember!.Id, "host")));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Contains("assign studio roles", refused.Message);
        await Assert.ThrowsAsync<HttpRequestException>(() => bob.PodcastActionAsync(studio, new PodcastAction("start")));
        await Assert.ThrowsAsync<HttpRequestException>(() => bob.SendProductionMessageAsync(studio, "cue music"));

        await owner.PodcastActionAsync(studio, new PodcastAction("role", bob.CurrentMember!.Id, "host"));
        await bob.PodcastActionAsync(studio, new PodcastAction("start"));
        await bob.PodcastActionAsync(studio, new PodcastAction("marker", Text: "intro"));
        await bob.PodcastActionAsync(studio, new PodcastAction("pause"));
        var paused = await owner.GetPodcastAsync(studio);
        Assert.True(paused.Recording && paused.Paused && paused.RecordingId != "");
        Assert.Equal(["00:00:00 intro"], paused.Markers);
        await Assert.ThrowsAsync<HttpRequestException>(() => bob.PodcastActionAsync(studio, new PodcastAction("pause")));
        await bob.PodcastActionAsync(studio, new PodcastAction("resume"));
        Assert.False((await owner.GetPodcastAsync(studio)).Paused);
        await bob.PodcastActionAsync(studio, new PodcastAction("stop"));
        Assert.False((await owner.GetPodcastAsync(studio)).Recording);

        var production = Next<StudioMessage>(h => owner.ProductionMessage += h);
        await bob.SendProductionMessageAsync(studio, "cue music");
        Assert.Equal(new StudioMessage(bob.CurrentMember.DisplayName, "cue music"), await production);
    }
}
