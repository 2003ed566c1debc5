/*
 * Drives member and channel administration end to end through the host started by StartAsync,
 * using an owner client and the members it registers. Each test awaits its own host, so each one
 * begins from a fresh server. Pushed events are captured with Next before the call that raises
 * them. The assertions pin down which role may do what: the owner acts over everyone,
 * administrators act over members but not over the owner, and plain members may do none of it.
 */
using System.Net;
using TorveLia.Protocol.V1;
using static TorveLia.Client.Core.Tests.StandInHost;

namespace TorveLia.Client.Core.Tests;

public sealed class AdministrationJobsTests
{
    [Fact]
    public async Task MembersAreUpdatedBannedBootedAndDeleted()
    {
        await using var host = await StartAsync();
        var owner = await host.OwnerAsync();
        var bob = await host.MemberAsync(owner, "bob");
        var bobId = bob.CurrentMember!.Id;
        // Promotes bob to administrator, which the next step relies on: even as an administrator,
        // bob is refused changes to the owner.
        await owner.UpdateMemberAsync(bobId, new UpdateMemberRequest("bob", "Bobby", "administrator", false));
        Assert.Contains(await owner.GetAdminMembersAsync(), m => m.Username == "bob" && m.Role == "administrator" && m.DisplayName == "Bobby");
        // The owner is protected from administrators and from itself.
        var ownerId = owner.CurrentMember!.Id;
        var protectedOwner = await Assert.ThrowsAsync<HttpRequestException>(() => bob.UpdateMemberAsync(ownerId, new("owner", "X", "member", true)));
        Assert.Equal(HttpStatusCode.Forbidden, protectedOwner.StatusCode);
        // The owner cannot delete its own account either. Only the exception type is checked here,
        // not the status.
        await Assert.ThrowsAsync<HttpRequestException>(() => owner.DeleteMemberAsync(ownerId));

        await bob.JoinChannelAsync("community");
        // The handler is attached before the boot, so the pushed channel ID is not missed.
        var booted = Next<string>(h => bob.ChannelBooted += h);
        await owner.BootMemberAsync(bobId, "community");
        Assert.Equal("community", await booted);
        // Only bob had joined, so the roster is empty after the boot.
        Assert.Empty((await owner.GetChannelMembersAsync("community")).Members);

        // The test host records no client address, and the IP status is the owner's alone.
        Assert.Null(await owner.GetMemberIpAsync(bobId));
        // bob is an administrator at this point, yet asking for the owner's IP still fails.
        await Assert.ThrowsAsync<HttpRequestException>(() => bob.GetMemberIpAsync(ownerId));

        // The ban ends bob's live session, which shows up as AccountSessionRevoked.
        var revoked = Next<bool>(h => bob.AccountSessionRevoked += () => h(true));
        await owner.BanMemberAsync(bobId, "week");
        Assert.True(await revoked);
        // A fresh client signing in with bob's password fails while he is banned and succeeds
        // right after the unban.
        Assert.False((await host.Client().LoginAsync("bob", MemberPassword, "d", "pc")).Succeeded);
        await owner.UnbanMemberAsync(bobId);
        Assert.True((await host.Client().LoginAsync("bob", MemberPassword, "d", "pc")).Succeeded);

        // The delete comes last because the earlier steps need bob's account.
        await owner.DeleteMemberAsync(bobId);
        Assert.DoesNotContain(await owner.GetAdminMembersAsync(), m => m.Id == bobId);
    }

    [Fact]
    public async Task MembersAreRefusedAdministrationAndAdministratorsPermanentBans()
    {
        await using var host = await StartAsync();
        var owner = await host.OwnerAsync();
        var bob = await host.MemberAsync(owner, "bob");
        var carol = await host.MemberAsync(owner, "carol");
        // A plain member gets 403 on the admin member list and cannot create channels.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => bob.GetAdminMembersAsync());
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        await Assert.ThrowsAsync<HttpRequestException>(() => bob.CreateChannelAsync(new("Bob's room", "voice", null)));

        // Once promoted, bob may ban a member for 24h, but not permanently and not himself.
        await owner.UpdateMemberAsync(bob.CurrentMember!.Id, new("bob", "Bob", "administrator", false));
        var permanent = await Assert.ThrowsAsync<HttpRequestException>(() => bob.BanMemberAsync(carol.CurrentMember!.Id, "permanent"));
        Assert.Equal(HttpStatusCode.Forbidden, permanent.StatusCode);
        await bob.BanMemberAsync(carol.CurrentMember!.Id, "24h");
        await Assert.ThrowsAsync<HttpRequestException>(() => bob.BanMemberAsync(bob.CurrentMember.Id, "24h"));
    }

    [Fact]
    public async Task ChannelsAreCreatedRenamedSwitchedAndDeleted()
    {
        await using var host = await StartAsync();
        var owner = await host.OwnerAsync();
        var changed = Next<bool>(h => owner.ChannelsChanged += () => h(true));
        // The third argument is checked below as an expiry 29 to 31 minutes from now, and the
        // fourth as the audio channel count.
        var studio = await owner.CreateChannelAsync(new CreateChannelRequest("Studio", "podcast", 30, 2));
        Assert.True(await changed);
        Assert.Equal(("podcast", 2), (studio.Kind, studio.AudioChannels));
        Assert.InRange(studio.ExpiresAt!.Value, DateTimeOffset.UtcNow.AddMinutes(29), DateTimeOffset.UtcNow.AddMinutes(31));

        await owner.RenameChannelAsync(studio.Id, "Big studio");
        await owner.SetChannelAudioAsync(studio.Id, 1);
        Assert.Contains(await owner.GetChannelsAsync(), c => c.Id == studio.Id && c.Name == "Big studio" && c.AudioChannels == 1);
        // A one-letter name, three audio channels and the text kind are all refused, while 1 and 2
        // audio channels are accepted in this test.
        await Assert.ThrowsAsync<HttpRequestException>(() => owner.RenameChannelAsync(studio.Id, "B"));
        await Assert.ThrowsAsync<HttpRequestException>(() => owner.SetChannelAudioAsync(studio.Id, 3));
        await Assert.ThrowsAsync<HttpRequestException>(() => owner.CreateChannelAsync(new("Lobby", "text", null)));

        await owner.DeleteChannelAsync(studio.Id);
        Assert.DoesNotContain(await owner.GetChannelsAsync(), c => c.Id == studio.Id);
        // The built-in community channel cannot be deleted.
        await Assert.ThrowsAsync<HttpRequestException>(() => owner.DeleteChannelAsync("community"));
        // The activity log keeps the creation under the original name Studio, even after the
        // rename and the delete.
        Assert.Contains(await owner.GetActivityAsync(), a => a.Text == "Channel Studio was created.");
    }
}
