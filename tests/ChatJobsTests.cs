/*
 * Exercises chat between live clients on a host from StartAsync: channel presence, messages and
 * history, typing, speaking, rosters and private messages. Each event is awaited through a task
 * from Next, set up before the call that raises it. The private-message test shows that delivery
 * repeats on later connections until a client accepts it. It uses a new client for each sign-in of
 * the same member and device.
 */
using TorveLia.Protocol.V1;
using static TorveLia.Client.Core.Tests.StandInHost;

namespace TorveLia.Client.Core.Tests;

public sealed class ChatJobsTests
{
    [Fact]
    public async Task TwoMembersInCommunityChatTypeSpeakAndSeeEachOther()
    {
        await using var host = await StartAsync();
        var owner = await host.OwnerAsync();
        var bob = await host.MemberAsync(owner, "bob");
        var channels = await owner.GetChannelsAsync();
        Assert.Contains(channels, c => c.Id == "community" && c.Kind == "voice");

        await bob.JoinChannelAsync("community");
        // bob joined first, so the owner's join pushes a presence with two members and a joined
        // activity.
        var joined = Next<ChannelPresence>(h => bob.ChannelPresenceChanged += h);
        var activity = Next<ActivityEvent>(h => bob.ActivityReceived += h);
        await owner.JoinChannelAsync("community");
        Assert.Equal(2, (await joined).Members.Count);
        Assert.Contains("joined", (await activity).Text);

        var message = Next<ChannelMessage>(h => bob.ChannelMessageReceived += h);
        await owner.SendChannelMessageAsync("community", "hello bob");
        // bob receives the text with the owner's member ID as the sender.
        Assert.Equal(("hello bob", owner.CurrentMember!.Id), ((await message).Text, (await message).SenderId));
        // A later join gets the channel's history back.
        Assert.Single(await bob.JoinChannelAsync("community"), m => m.Text == "hello bob");

        var typing = Next<string>(h => bob.Typing += h);
        // Without a member argument, the typing notice goes to the channel and carries the
        // sender's display name.
        await owner.NotifyTypingAsync();
        Assert.Equal(owner.CurrentMember!.DisplayName, await typing);
        var speaking = Next<SpeakingState>(h => bob.SpeakingStateChanged += h);
        await owner.SetSpeakingAsync("community", true);
        Assert.Equal(new SpeakingState("community", owner.CurrentMember.Id, true), await speaking);

        var roster = await bob.GetChannelMembersAsync("community");
        // Both members show as online in the roster, and everyone in the people list is online.
        Assert.Equal(["online", "online"], roster.Members.Select(m => m.Presence));
        Assert.Contains(await bob.GetActivityAsync(), a => a.Text.Contains("joined"));
        Assert.All(await bob.GetPeopleAsync(), p => Assert.Equal("online", p.Presence));

        // Bob's channel tree also follows channels he is not in: an arrival and a new display name.
        var lounge = await owner.CreateChannelAsync(new("Lounge", "voice", null));
        var carol = await host.MemberAsync(owner, "carol");
        var arrival = Next<ChannelPresence>(h => bob.ChannelPresenceChanged += h);
        await carol.JoinChannelAsync(lounge.Id);
        // carol is the only member of Lounge, so the pushed presence holds just her.
        Assert.Equal((lounge.Id, carol.CurrentMember!.Id), ((await arrival).ChannelId, Assert.Single((await arrival).Members).Id));
        var renamed = Next<ChannelPresence>(h => bob.ChannelPresenceChanged += h);
        await carol.ChangeDisplayNameAsync("Carol C");
        Assert.Equal("Carol C", Assert.Single((await renamed).Members).DisplayName);
    }

    [Fact]
    public async Task PrivateMessageReachesBothAndReturnsUntilAcknowledged()
    {
        await using var host = await StartAsync();
        var owner = await host.OwnerAsync();
        var bob = await host.MemberAsync(owner, "bob");
        // Bob declines the first delivery, so it stays waiting for him.
        bob.AcceptPrivateMessage = _ => false;
        var toBob = Next<PrivateMessage>(h => bob.PrivateMessageReceived += h);
        var echo = Next<PrivateMessage>(h => owner.PrivateMessageReceived += h);
        await owner.SendPrivateMessageAsync(bob.CurrentMember!.Id, "just for you");
        Assert.Equal("just for you", (await toBob).Text);
        // The sender gets an echo with the same message ID.
        Assert.Equal((await toBob).Id, (await echo).Id);

        var typing = Next<string>(h => bob.Typing += h);
        // Passing bob's ID sends the typing notice to him alone, and it still carries the owner's
        // display name.
        await owner.NotifyTypingAsync(bob.CurrentMember.Id);
        Assert.Equal(owner.CurrentMember!.DisplayName, await typing);

        await bob.LogoutAsync();
        var again = host.Client();
        var redelivered = Next<PrivateMessage>(h => again.PrivateMessageReceived += h);
        // The same member and device on a new client, once connected live, has the message pushed
        // again with the same ID.
        await again.LoginAsync("bob", MemberPassword, "device-1", "pc");
        await again.ConnectLiveAsync();
        Assert.Equal((await toBob).Id, (await redelivered).Id);

        // Accepted this time, so a third connection gets nothing back.
        await Task.Delay(300);
        await again.LogoutAsync();
        var third = host.Client();
        var delivered = 0;
        third.PrivateMessageReceived += _ => delivered++;
        await third.LoginAsync("bob", MemberPassword, "device-1", "pc");
        await third.ConnectLiveAsync();
        await third.JoinChannelAsync("community");
        // The third client signs in, connects and joins a channel, and the counter stays at zero.
        Assert.Equal(0, delivered);
    }
}
