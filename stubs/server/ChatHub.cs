// Stand-in for the TorveLia chat server: the hubs/chat SignalR hub. Groups: "channel:{id}" for a
// channel's joined connections, "member:{id}" for every connection of one account and
// "session:{token}" for the connections of one signed-in device.
using Microsoft.AspNetCore.SignalR;
using TorveLia.Protocol.V1;

namespace TorveLia.Stubs.Server;

public sealed class ChatHub(ChatState state, VoiceRelay relay) : Hub {
    public override async Task OnConnectedAsync() {
        PrivateMessage[] waiting;
        Session session;
        lock (state) {
            session = state.Authenticate(Context.GetHttpContext()!) ?? throw new HubException("Sign in first.");
            state.Connections[Context.ConnectionId] = session.Token;
            waiting = [.. state.PendingPrivate.Values.Where(m => m.RecipientId == session.AccountId).OrderBy(m => m.SentAt)];
        }
        await Groups.AddToGroupAsync(Context.ConnectionId, "member:" + session.AccountId);
        await Groups.AddToGroupAsync(Context.ConnectionId, "session:" + session.Token);
        // Messages the recipient never acknowledged are delivered again on its next connection.
        foreach (var message in waiting) {
            await Clients.Caller.SendAsync("PrivateMessageReceived", message);
        }
    }

    public override async Task OnDisconnectedAsync(Exception? exception) {
        string? left;
        Account? account;
        lock (state) {
            account = state.AccountOfConnection(Context.ConnectionId);
            state.Joined.Remove(Context.ConnectionId, out left);
            state.Connections.Remove(Context.ConnectionId);
        }
        if (left is not null && account is not null) {
            await PresenceChangedAsync(Clients, state, left, $"{account.DisplayName} left {ChannelName(left)}.");
        }
    }

    public async Task<IReadOnlyList<ChannelMessage>> JoinChannel(string channelId) {
        var account = Caller();
        string? previous;
        ChannelMessage[] history;
        lock (state) {
            if (!state.Channels.TryGetValue(channelId, out var channel)) throw new HubException("That channel does not exist.");
            previous = state.Joined.GetValueOrDefault(Context.ConnectionId);
            state.Joined[Context.ConnectionId] = channelId;
            history = [.. channel.Messages];
        }
        if (previous == channelId) return history;
        if (previous is not null) {
            await Groups.RemoveFromGroupAsync(Context.ConnectionId, "channel:" + previous);
            await PresenceChangedAsync(Clients, state, previous, null);
        }
        await Groups.AddToGroupAsync(Context.ConnectionId, "channel:" + channelId);
        await PresenceChangedAsync(Clients, state, channelId, previous is null
            ? $"{account.DisplayName} joined {ChannelName(channelId)}."
            : $"{account.DisplayName} moved from {ChannelName(previous)} to {ChannelName(channelId)}.");
        return history;
    }

    public async Task SendChannelMessage(string channelId, string text) {
        var account = Caller();
        ChannelMessage message;
        lock (state) {
            RequireJoined(channelId);
            message = new ChannelMessage(ChatState.NewId(), channelId, account.Id, account.DisplayName, text, DateTimeOffset.UtcNow);
            state.Channels[channelId].Messages.Add(message);
        }
        await Clients.Group("channel:" + channelId).SendAsync("ChannelMessageReceived", message);
    }

    public async Task NotifyTyping(string? recipientId) {
        var account = Caller();
        if (recipientId is not null) {
            await Clients.Group("member:" + recipientId).SendAsync("Typing", account.DisplayName);
            return;
        }
        string? channelId;
        lock (state) channelId = state.Joined.GetValueOrDefault(Context.ConnectionId);
        if (channelId is not null) {
            await Clients.OthersInGroup("channel:" + channelId).SendAsync("Typing", account.DisplayName);
        }
    }

    public async Task SendPrivateMessage(string recipientId, string text) {
        var account = Caller();
        PrivateMessage message;
        lock (state) {
            if (!state.Accounts.ContainsKey(recipientId)) throw new HubException("That member does not exist.");
            message = new PrivateMessage(ChatState.NewId(), account.Id, account.DisplayName, recipientId, text, DateTimeOffset.UtcNow);
            state.PendingPrivate[message.Id] = message;
        }
        await Clients.Groups(["member:" + recipientId, "member:" + account.Id]).SendAsync("PrivateMessageReceived", message);
    }

    public void AcknowledgePrivateMessage(string messageId) {
        var account = Caller();
        lock (state) {
            if (state.PendingPrivate.TryGetValue(messageId, out var message) && message.RecipientId == account.Id) {
                state.PendingPrivate.Remove(messageId);
            }
        }
    }

    public async Task SetSpeaking(string channelId, bool isSpeaking) {
        var account = Caller();
        lock (state) RequireJoined(channelId);
        await Clients.Group("channel:" + channelId).SendAsync("SpeakingStateChanged", new SpeakingState(channelId, account.Id, isSpeaking));
    }

    /// <summary>Opens a datagram voice session in the joined channel and announces its source to the others.</summary>
    public async Task<DatagramVoiceAnswer> OpenDatagramVoice(string channelId) {
        Caller();
        DatagramVoiceAnswer answer;
        VoiceSource source;
        lock (state) {
            RequireJoined(channelId);
            (answer, source) = relay.Open(Context.ConnectionId, channelId);
        }
        await Clients.OthersInGroup("channel:" + channelId).SendAsync("VoiceSourceChanged", source);
        return answer;
    }

    /// <summary>
    /// Pushes the channel's roster to everyone, whose channel trees list every channel's members,
    /// and, when text is given, records it as activity and pushes it to everyone.
    /// </summary>
    public static async Task PresenceChangedAsync(IHubClients<IClientProxy> clients, ChatState state, string channelId, string? activity) {
        ChannelPresence presence;
        ActivityEvent? entry = null;
        lock (state) {
            presence = state.Presence(channelId);
            if (activity is not null) entry = state.Record(activity);
        }
        await clients.All.SendAsync("ChannelPresenceChanged", presence);
        if (entry is not null) await clients.All.SendAsync("ActivityReceived", entry);
    }

    /// <summary>Pushes a changed profile to its member and the rosters of the member's channels, which show its name.</summary>
    public static async Task ProfileChangedAsync(IHubClients<IClientProxy> clients, ChatState state, MemberSummary member) {
        await clients.Group("member:" + member.Id).SendAsync("ProfileChanged", member);
        string[] channels;
        lock (state) channels = [.. state.Joined.Where(j => state.AccountOfConnection(j.Key)?.Id == member.Id).Select(j => j.Value).Distinct()];
        foreach (var channelId in channels) await PresenceChangedAsync(clients, state, channelId, null);
    }

    string ChannelName(string channelId) {
        lock (state) return state.Channels.TryGetValue(channelId, out var channel) ? channel.Summary.Name : channelId;
    }

    void RequireJoined(string channelId) {
        if (state.Joined.GetValueOrDefault(Context.ConnectionId) != channelId) throw new HubException("Join the channel first.");
    }

    /// <summary>The caller's account, refused once its session has been ended.</summary>
    Account Caller() {
        lock (state) return state.AccountOfConnection(Context.ConnectionId) ?? throw new HubException("Sign in again.");
    }
}
