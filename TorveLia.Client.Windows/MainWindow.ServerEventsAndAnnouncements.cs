/*
 * Takes live server events (chat messages, presence changes, channel-list changes, speaking state
 * and connection status) onto the UI thread, where they update the bound collections and trigger
 * audio cues and screen-reader announcements. Every Connection_ handler marshals through
 * Dispatcher.Invoke or BeginInvoke, so the observable collections are changed on the dispatcher
 * thread. Announcements go through Announce into an activity list that stays in time order and
 * holds at most 300 entries. They also go through SpeakAnnouncement, which raises a live-region
 * event on StatusAnnouncement. The fields shared across calls include _soundPresence,
 * _refreshingChannels, _connectionCueLost and _activityIds.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation.Peers;
using TorveLia.Client.Windows.Models;
using TorveLia.Protocol.V1;

namespace TorveLia.Client.Windows;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private void Connection_ChannelMessageReceived(ChannelMessage message) =>
        Dispatcher.Invoke(() =>
        {
            // Messages for any channel other than the joined one are dropped with no cue. A shown
            // message is spoken but not added to the activity history.
            if (_joinedChannel?.Channel.Id == message.ChannelId)
            {
                Messages.Add(new ChatMessageViewModel(message));
                // Scrolls to the item just appended so the newest message stays visible.
                MessageHistory.ScrollIntoView(Messages[^1]);
                PlayCue("click");
                Announce($"{message.SenderDisplayName}: {message.Text}", addToHistory: false);
            }
        });

    private void Connection_ChannelPresenceChanged(ChannelPresence update) =>
        Dispatcher.Invoke(() =>
        {
            var membersNow = update.Members.Select(m => m.Id).ToHashSet();
            // Cues play only when an earlier snapshot exists for the joined channel, so the first
            // update for a channel only seeds the snapshot. The current member's own id is
            // ignored. If someone enters and someone leaves in one update, only the enter cue
            // plays. For example, with previous {a,b} and now {b,c}, c entered and "enter" plays.
            if (_soundPresence.TryGetValue(update.ChannelId, out var previous) &&
                _joinedChannel?.Channel.Id == update.ChannelId)
            {
                var entering = membersNow.Except(previous).Any(id => id != _connection.CurrentMember?.Id);
                var leaving = previous.Except(membersNow).Any(id => id != _connection.CurrentMember?.Id);
                if (entering) { PlayCue("enter"); }
                else if (leaving) { PlayCue("exit"); }
            }
            // A snapshot is stored for every channel, joined or not, so the next update has
            // something to compare against.
            _soundPresence[update.ChannelId] = membersNow;
            var channel = ChannelTree.FirstOrDefault(node => node.Channel.Id == update.ChannelId);
            if (channel is null) { return; }

            // The member list is rebuilt from new view models, so the selection is captured first
            // and then found again by id. When that id is not in this channel's new list,
            // SelectedMember becomes null.
            var selectedId = SelectedMember?.MemberId;
            channel.Members.Clear();
            foreach (var member in update.Members)
            {
                channel.Members.Add(ToMemberViewModel(member));
            }

            if (selectedId is not null)
            {
                SelectedMember = channel.Members.FirstOrDefault(member => member.MemberId == selectedId);
            }
        });

    /// <summary>
    /// The async work is queued without waiting for it, and the returned operation is discarded.
    /// </summary>
    private void Connection_ChannelsChanged() =>
        _ = Dispatcher.BeginInvoke(async () => await RefreshChannelListAsync());

    private async Task RefreshChannelListAsync()
    {
        // While a refresh is awaiting, this flag makes a further change notification return at
        // once instead of queuing, so that change is seen only by a later refresh.
        if (!_connection.IsAuthenticated || _refreshingChannels) { return; }
        _refreshingChannels = true;
        try
        {
            try
            {
                IReadOnlyList<ChannelSummary> latest = await _connection.GetChannelsAsync();

                var latestIds = latest.Select(channel => channel.Id).ToHashSet(StringComparer.Ordinal);
                // ToArray takes a snapshot because removing from ChannelTree while enumerating the
                // Where would throw.
                foreach (var removed in ChannelTree.Where(node => !latestIds.Contains(node.Channel.Id)).ToArray())
                {
                    ChannelTree.Remove(removed);
                    Channels.Remove(removed.Channel);
                    if (ReferenceEquals(_browsedChannel, removed)) { _browsedChannel = null; }
                }

                // Patches the tree in place to match the server order. For example, with tree
                // [A,B] and latest [B,C,A]: B moves from 1 to 0 giving [B,A], C is inserted at 1
                // giving [B,C,A], and A is already at index 2.
                for (var index = 0; index < latest.Count; index++)
                {
                    var channel = latest[index];
                    var existingIndex = ChannelTree.ToList().FindIndex(node => node.Channel.Id == channel.Id);
                    if (existingIndex < 0)
                    {
                        ChannelTree.Insert(index, new ChannelTreeViewModel(channel));
                        continue;
                    }

                    var node = ChannelTree[existingIndex];
                    // This comparison must run before node.Update is called with the new summary.
                    var audioChanged = node.Channel.AudioChannels != channel.AudioChannels;
                    node.Update(channel);
                    if (existingIndex != index) { ChannelTree.Move(existingIndex, index); }
                    // Rejoins without the consent question when the joined channel's AudioChannels
                    // count changes, so audio is set up again for the new count.
                    if (audioChanged && ReferenceEquals(_joinedChannel, node)) { await JoinChannelAsync(node, askForConsent: false); }
                }

                // Channels is rebuilt wholesale, unlike ChannelTree, which is patched in place.
                Channels.Clear();
                foreach (var channel in latest) { Channels.Add(channel); }
                // When the joined channel has vanished, the client falls back to the channel with
                // id "community", asking for consent. If that channel is absent, it stays
                // unjoined.
                if (_joinedChannel is not null && !latestIds.Contains(_joinedChannel.Channel.Id))
                {
                    _joinedChannel = null;
                    UpdateStudioTabVisibility();
                    var community = ChannelTree.FirstOrDefault(node => node.Channel.Id == "community");
                    if (community is not null) { await JoinChannelAsync(community, askForConsent: true); }
                }
            }
            catch (HttpRequestException)
            {
                // The finally block still clears the flag. Exceptions of any other type propagate
                // to the caller.
                Announce("Could not refresh channels.", addToHistory: true);
                return;
            }
        }
        finally
        {
            _refreshingChannels = false;
        }
    }

    private void Connection_SpeakingStateChanged(SpeakingState state) =>
        Dispatcher.Invoke(() =>
        {
            // Updates for an unknown channel or member are ignored. The member's own speaking
            // state changes the status without being announced.
            var channel = ChannelTree.FirstOrDefault(node => node.Channel.Id == state.ChannelId);
            if (channel is null) { return; }

            var member = channel.Members.FirstOrDefault(item => item.MemberId == state.MemberId);
            if (member is not null)
            {
                member.Status = state.IsSpeaking ? "speaking" : "not speaking";
                if (state.MemberId != _connection.CurrentMember?.Id)
                {
                    Announce(state.IsSpeaking
                        ? $"{member.DisplayName} started speaking."
                        : $"{member.DisplayName} stopped speaking.", addToHistory: false);
                }
            }
        });

    private void AnnounceFromAnyThread(string message)
    {
        // Matches exact status texts. _connectionCueLost makes the exit cue play once per outage,
        // and only while in a channel, and the enter cue play only after a loss. For example,
        // "Reconnecting to live chat." followed by "Live chat disconnected." gives one exit cue,
        // and "Live chat reconnected." then gives enter.
        _ = Dispatcher.BeginInvoke(() =>
        {
            if (message is "Reconnecting to live chat." or "Live chat disconnected.")
            {
                if (!_connectionCueLost && _joinedChannel is not null) { PlayCue("exit"); }
                _connectionCueLost = true;
            }
            else if (message == "Live chat reconnected.")
            {
                if (_connectionCueLost) { PlayCue("enter"); }
                _connectionCueLost = false;
            }
        });
        // On the UI thread the announcement runs immediately, ahead of the cue work queued above.
        if (Dispatcher.CheckAccess()) { Announce(message, addToHistory: true); }
        else { _ = Dispatcher.BeginInvoke(() => Announce(message, addToHistory: true)); }
        // This substring test ignores case, so "Live chat reconnected." also matches "reconnect"
        // and stops transmission. The returned task is discarded.
        if (message.Contains("reconnect", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("disconnected", StringComparison.OrdinalIgnoreCase))
        {
            _ = _voice.StopTransmittingAsync();
        }
    }

    private async Task RestorePreferenceAsync(MemberViewModel member)
    {
        // The offline preview has no stored preferences to read.
        if (_designPreview)
        {
            return;
        }

        try
        {
            var preference = await _preferenceStore.GetAsync(member.MemberId);
            // The selection can change during the await, so the preference is applied only if this
            // member is still selected.
            if (ReferenceEquals(SelectedMember, member))
            {
                member.Apply(preference);
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only I/O, access and JSON errors are caught. Any other exception propagates.
            Announce("Could not restore audio settings: " + exception.Message);
        }
    }

    /// <summary>
    /// Status starts as "Role, Presence". Speaking-state updates later overwrite it.
    /// </summary>
    private static MemberViewModel ToMemberViewModel(MemberSummary member) =>
        new()
        {
            MemberId = member.Id,
            DisplayName = member.DisplayName,
            Role = member.Role,
            Status = $"{member.Role}, {member.Presence}",
        };

    /// <summary>
    /// Fills the window with sample channels, members, a message, a session, an admin entry and
    /// audio devices, and shows the connected panel without any server.
    /// </summary>
    private void ShowDesignPreview()
    {
        Title = "Mister Zenrilor's Chat Client (Offline Preview)";
        Channels.Add(new ChannelSummary("community", "Community Gathering Room", "voice", null, 1));
        Channels.Add(new ChannelSummary("zenrilor-smoke-house", "Zenrilor's Streaming Smoke House", "music", null, 1));
        Channels.Add(new ChannelSummary("podcast-studio", "Podcast Studio", "podcast", null, 1));

        foreach (var channel in Channels)
        {
            ChannelTree.Add(new ChannelTreeViewModel(channel));
        }

        // Indexes 0 and 1 refer to the first two channels added above, in insertion order.
        ChannelTree[0].Members.Add(new MemberViewModel
        {
            MemberId = "preview-self",
            DisplayName = "You",
            Status = "not speaking",
        });
        ChannelTree[0].Members.Add(new MemberViewModel
        {
            MemberId = "preview-alex",
            DisplayName = "Alex",
            Status = "not speaking",
        });
        ChannelTree[0].Members.Add(new MemberViewModel
        {
            MemberId = "preview-jordan",
            DisplayName = "Jordan",
            Status = "not speaking",
        });
        ChannelTree[1].Members.Add(new MemberViewModel
        {
            MemberId = "preview-zenrilor",
            DisplayName = "Zenrilor",
            Status = "music bot, idle",
        });
        Messages.Add(new ChatMessageViewModel(new ChannelMessage(
            "preview-message",
            "community",
            "preview-alex",
            "Alex",
            "Welcome to the accessible chat preview.",
            DateTimeOffset.Now)));
        MessageInput.IsEnabled = true;
        SendMessageButton.IsEnabled = true;
        Sessions.Add(new DeviceSessionViewModel(new DeviceSessionSummary(
            "preview-device",
            "This Windows computer",
            DateTimeOffset.Now.AddHours(-1),
            DateTimeOffset.Now.AddHours(7),
            true)));
        AdminMembers.Add(new AdminMemberViewModel(new AdminMemberSummary(
            "preview-owner",
            "warden",
            "Warden",
            "owner",
            false,
            DateTimeOffset.Now)));
        Microphones.Add(new AudioDeviceViewModel("preview-microphone", "Default communications microphone"));
        Speakers.Add(new AudioDeviceViewModel("preview-speaker", "Default communications speaker"));
        // Selects the only device in each list.
        MicrophoneList.SelectedIndex = 0;
        SpeakerList.SelectedIndex = 0;
        SignInPanel.Visibility = Visibility.Collapsed;
        ConnectedPanel.Visibility = Visibility.Visible;
        StatusAnnouncement.Text = "Offline design preview. No server connection or microphone is active.";
        ChannelBrowser.Focus();
    }

    /// <summary>
    /// By default the message is both recorded in the activity list and spoken.
    /// </summary>
    private void Announce(string message, bool addToHistory = true)
    {
        if (addToHistory) { AppendActivity(message); }
        SpeakAnnouncement(message);
    }

    private void AddActivity(ActivityEvent entry, bool speak)
    {
        // _activityIds removes duplicates, so a replayed event is skipped entirely, including its
        // speech.
        if (!_activityIds.Add(entry.Id)) { return; }
        AppendActivity(entry.Text, entry.At);
        if (!speak) { return; }
        if (entry.Kind == "song")
        {
            // IsChecked is nullable, so null counts as unchecked. Entries of any other kind are
            // spoken without a cue.
            if (AnnounceTracks.IsChecked != true) { return; }
            PlayCue("click");
        }
        SpeakAnnouncement(entry.Text);
    }

    private void AppendActivity(string message, DateTimeOffset? at = null)
    {
        var item = new ActivityItem(at ?? DateTimeOffset.Now, message);
        // Keep the list chronological even when earlier events replay late.
        var index = 0;
        // Inserts after every item with an equal or earlier time, so equal times keep arrival
        // order. For example, times [1,3,5] with a new 3 give index 2 and [1,3,3,5].
        while (index < Activities.Count && Activities[index].At <= item.At) { index++; }
        Activities.Insert(index, item);
        // Trims from the front, which drops the oldest entries first, keeping at most 300.
        while (Activities.Count > 300)
        {
            Activities.RemoveAt(0);
        }
    }

    private void SpeakAnnouncement(string message)
    {
        StatusAnnouncement.Text = message;
        // Reuses the element's automation peer or creates one. If neither yields a peer, only the
        // text changes and no event is raised.
        if ((UIElementAutomationPeer.FromElement(StatusAnnouncement)
            ?? UIElementAutomationPeer.CreatePeerForElement(StatusAnnouncement)) is not { } peer)
        {
            return;
        }

        // LiveRegionChanged tells screen readers to read the new StatusAnnouncement text.
        peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name when none is passed.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
