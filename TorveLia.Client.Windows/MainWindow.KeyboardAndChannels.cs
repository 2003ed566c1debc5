/*
 * Handles the main window's keyboard shortcuts and its channel browser: switching tabs, music and
 * help keys, moderation keys, muting, and creating, renaming, removing and joining channels. WPF
 * events go to async handlers that call _connection, refresh the channel list on success, and
 * report each outcome through Announce. Selecting a node in the channel tree sets _browsedChannel
 * and SelectedMember, and the context menu builder and the member audio methods read both. In
 * design preview the server calls are skipped. JoinChannelAsync is guarded by _joiningChannel and
 * always ends by syncing the microphone.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TorveLia.Protocol.V1;
using TorveLia.Client.Windows.Models;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace TorveLia.Client.Windows;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Runs at window level before the focused control sees the key, and tests its shortcuts in
    /// this order: Alt+arrows, Ctrl+Tab, Ctrl+Shift music keys, F1, kick and ban, then
    /// Ctrl+Shift+M; the first match handles the key and returns.
    /// </summary>
    private async void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (ConnectedPanel.Visibility == Visibility.Visible && e.KeyboardDevice.Modifiers == ModifierKeys.Alt)
        {
            // Alt+Right and Alt+Left step over the visible, enabled tabs and clamp at the first and
            // last of them instead of wrapping, and only apply while the connected panel is shown.
            // With Alt held, WPF reports the arrow in SystemKey.
            var reachable = MainTabs.Items.OfType<TabItem>().Where(tab => tab.IsVisible && tab.IsEnabled).ToList();
            // The index is -1 when no tab is selected or the selected tab is not reachable, so
            // both Right and Left then land on index 0; with 3 reachable tabs and at = 2, Right
            // gives Min(2, 3) = 2 and the selection stays put.
            var at = MainTabs.SelectedItem is TabItem shown ? reachable.IndexOf(shown) : -1;
            if (e.SystemKey == Key.Right) { reachable[Math.Min(reachable.Count - 1, at + 1)].IsSelected = true; e.Handled = true; return; }
            if (e.SystemKey == Key.Left) { reachable[Math.Max(0, at - 1)].IsSelected = true; e.Handled = true; return; }
        }
        // Ctrl+Tab moves forward and Ctrl+Shift+Tab moves back, and unlike the Alt+arrow keys both
        // wrap around the ends.
        if (e.Key == Key.Tab && ConnectedPanel.IsVisible &&
            Keyboard.Modifiers is ModifierKeys.Control or (ModifierKeys.Control | ModifierKeys.Shift))
        {
            var tabs = MainTabs.Items.OfType<TabItem>()
                .Where(tab => tab.IsVisible && tab.IsEnabled).ToArray();
            // With no reachable tab the key stays unhandled, so the default Tab handling still
            // runs.
            if (tabs.Length == 0)
            {
                return;
            }
            e.Handled = true;
            var current = MainTabs.SelectedItem is TabItem selected ? Array.IndexOf(tabs, selected) : -1;
            var direction = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1;
            // Adding tabs.Length keeps the modulo from going negative: with 4 tabs, current 0 and
            // direction -1, (0 - 1 + 4) % 4 = 3 selects the last tab.
            var next = tabs[(current + direction + tabs.Length) % tabs.Length];
            next.IsSelected = true;
            next.Focus();
            return;
        }

        // Ctrl+Shift with PageUp, PageDown, P or S goes to MusicShortcutAsync with the key and
        // modifiers; M is not in this list, so Ctrl+Shift+M falls through to the mute check below.
        if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) &&
            e.Key is Key.PageUp or Key.PageDown or Key.P or Key.S)
        {
            e.Handled = true;
            await MusicShortcutAsync(e.Key, Keyboard.Modifiers);
            return;
        }
        // Plain F1 opens help and Ctrl+F1 opens the shortcut list; the inner checks split the two
        // modifier states that the outer test accepts.
        if (e.Key == Key.F1 && Keyboard.Modifiers is ModifierKeys.None or ModifierKeys.Control)
        {
            e.Handled = true;
            if (Keyboard.Modifiers == ModifierKeys.Control) Shortcuts_Click(this, new RoutedEventArgs());
            else if (Keyboard.Modifiers == ModifierKeys.None) Help_Click(this, new RoutedEventArgs());
            return;
        }
        // The kick and ban keys come from _kickKey and _banKey and only apply with Ctrl alone
        // while keyboard focus is inside the channel browser.
        if (ChannelBrowser.IsKeyboardFocusWithin && Keyboard.Modifiers == ModifierKeys.Control &&
            (e.Key == _kickKey || e.Key == _banKey))
        {
            e.Handled = true;
            if (e.Key == _kickKey) await KickSelectedMemberAsync();
            else await BanSelectedMemberAsync();
            return;
        }
        // The mute toggle works in design preview or once the connection is authenticated.
        if (e.Key == Key.M && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) &&
            (_designPreview || _connection.IsAuthenticated))
        {
            e.Handled = true;
            await ToggleMyMuteAsync();
        }
    }

    private async Task ToggleMyMuteAsync()
    {
        // The checkbox is flipped before ApplyMicrophoneMuteAsync so that it reads the new state;
        // a null IsChecked counts as unchecked and becomes checked.
        MuteMicrophone.IsChecked = MuteMicrophone.IsChecked != true;
        await ApplyMicrophoneMuteAsync();
        Announce(MuteMicrophone.IsChecked == true ? "Microphone muted." : "Microphone unmuted.");
    }

    private async void ChangeMyDisplayName_Click(object sender, RoutedEventArgs e)
        => await ChangeMyDisplayNameAsync();

    private async Task ChangeMyDisplayNameAsync()
    {
        // In design preview with no current member, a "preview-self" placeholder lets the dialog
        // open; BuildChannelContextMenu compares against the same id.
        var member = _connection.CurrentMember ?? (_designPreview
            ? new MemberSummary("preview-self", "You", "member", "online")
            : null);
        if (member is null) return;
        using var dialog = new NameDialog(this, "Change display name", "Display name", member.DisplayName, 80);
        if (!dialog.ShowName()) return;
        // Preview mode stops once the dialog is accepted, without calling the server.
        if (_designPreview)
        {
            Announce("Display name preview saved.");
            return;
        }

        try
        {
            await _connection.ChangeDisplayNameAsync(dialog.Value);
            // The admin member list shows display names, so it is reloaded after a rename, but
            // only for users with administration rights.
            await RefreshAdminMembersIfAllowedAsync();
            Announce("Display name updated.");
        }
        catch (HttpRequestException)
        {
            // Every HttpRequestException from the rename or the refresh is reported as a name
            // length problem.
            Announce("The display name could not be changed. Use 1 to 80 characters.");
        }
    }

    private async Task RefreshAdminMembersIfAllowedAsync()
    {
        if (HasAdministrationRights)
        {
            await RefreshAdminMembersAsync();
        }
    }

    /// <summary>
    /// Acts on _browsedChannel, which is also set when a member inside a channel is selected, so a
    /// selected member renames their channel.
    /// </summary>
    private async void RenameChannel_Click(object sender, RoutedEventArgs e)
    {
        if (_designPreview) { Announce("Channel rename preview: no server connection."); return; }
        if (_browsedChannel is not null)
        {
            await RenameChannelAsync(_browsedChannel);
        }
        else
        {
            Announce("Select a channel first.");
        }
    }

    private async Task RenameChannelAsync(ChannelTreeViewModel channel)
    {
        using var dialog = new NameDialog(this, "Rename channel", "Channel name", channel.Name, 80);
        if (!dialog.ShowName()) return;
        try
        {
            // The list is refreshed only after the server accepts the name; on failure nothing is
            // reloaded.
            await _connection.RenameChannelAsync(channel.Channel.Id, dialog.Value);
            await RefreshChannelListAsync();
            Announce("Channel renamed.");
        }
        catch (HttpRequestException)
        {
            Announce("The channel name could not be saved. Use 2 to 80 characters.");
        }
    }

    private async void CreateChannel_Click(object sender, RoutedEventArgs e)
    {
        if (_designPreview) { Announce("Channel creation preview: no server connection."); return; }
        // The kind's Tag holds the value sent to the server, and a blank or whitespace name is
        // rejected before anything else is checked.
        if (NewChannelKind.SelectedItem is not ComboBoxItem kind || string.IsNullOrWhiteSpace(NewChannelName.Text))
        {
            Announce("Enter a channel name and type.");
            return;
        }

        int? lifetime = null;
        // The lifetime is checked only for temporary channels and must be 15 to 10080 inclusive;
        // non-numeric text fails TryParse, so "14" and "abc" are rejected and "10080" is accepted.
        if (TemporaryChannel.IsChecked == true &&
            (!int.TryParse(ChannelLifetime.Text, out var requested) || requested is < 15 or > 10080))
        {
            Announce("Temporary channel lifetime must be 15 through 10080 minutes.");
            return;
        }

        if (TemporaryChannel.IsChecked == true)
        {
            // This parse cannot fail because the same text passed TryParse above; permanent
            // channels keep lifetime null.
            lifetime = int.Parse(ChannelLifetime.Text);
        }
        try
        {
            // The sound code is read from the Tag of the selected sound item, the same combo that
            // SetChannelSound_Click uses.
            var sound = int.Parse(((ComboBoxItem)NewChannelSound.SelectedItem).Tag.ToString()!);
            var created = await _connection.CreateChannelAsync(new CreateChannelRequest(
                NewChannelName.Text, kind.Tag.ToString()!, lifetime, sound));
            await RefreshChannelListAsync();
            NewChannelName.Clear();
            // The message uses the name the server returned in created.Name, not the typed text.
            Announce(lifetime is null
                ? $"Created permanent channel {created.Name}."
                : $"Created temporary channel {created.Name}.");
        }
        catch (HttpRequestException ex)
        {
            Announce("The channel was not created: " + ex.Message);
        }
    }

    private async void DeleteChannel_Click(object sender, RoutedEventArgs e)
    {
        if (_designPreview) { Announce("Channel removal preview: no server connection."); return; }
        // Copied to a local so the awaits below keep using the channel chosen at click time, even
        // if tree selection changes _browsedChannel meanwhile.
        var channel = _browsedChannel;
        if (channel is null)
        {
            Announce("Select a custom channel first.");
            return;
        }
        try
        {
            await _connection.DeleteChannelAsync(channel.Channel.Id);
            await RefreshChannelListAsync();
            Announce("Removed channel " + channel.Name + ".");
        }
        catch (HttpRequestException)
        {
            // Any HTTP failure is reported as the rule that only custom channels can be removed.
            Announce("Only a custom channel can be removed.");
        }
    }

    private async void SetChannelSound_Click(object sender, RoutedEventArgs e)
    {
        if (_designPreview) { Announce("Channel sound preview: no server connection."); return; }
        var channel = _browsedChannel;
        if (channel is null)
        {
            Announce("Select a channel first.");
            return;
        }
        try
        {
            // The sound is taken from NewChannelSound, the same combo used when creating a
            // channel.
            await _connection.SetChannelAudioAsync(
                channel.Channel.Id,
                int.Parse(((ComboBoxItem)NewChannelSound.SelectedItem).Tag.ToString()!));
            await RefreshChannelListAsync();
            Announce("Channel sound updated.");
        }
        catch (HttpRequestException)
        {
            Announce("The channel sound could not be changed.");
        }
    }

    private void ChannelTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // A channel node selects that channel and clears the member, a member node selects the
        // member and its channel, and anything else clears both.
        if (e.NewValue is ChannelTreeViewModel channel)
        {
            _browsedChannel = channel;
            SelectedMember = null;
        }
        else if (e.NewValue is MemberViewModel member)
        {
            // Only the top-level ChannelTree nodes' Members are searched, and _browsedChannel
            // becomes null when no node holds the member.
            _browsedChannel = ChannelTree.FirstOrDefault(node => node.Members.Contains(member));
            SelectedMember = member;
        }
        else
        {
            _browsedChannel = null;
            SelectedMember = null;
        }
    }

    private async void ChannelTree_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With a member selected, F10 opens the menu, Enter starts a private message and Ctrl+U or
        // Ctrl+D change the volume; with a channel selected, Enter joins it unless in design
        // preview.
        if (ChannelBrowser.SelectedItem is MemberViewModel member)
        {
            // F10 with no modifier or with Shift opens the member menu from the keyboard, like the
            // context-menu key. WPF reports F10 as a system key.
            if (e.SystemKey == Key.F10 && Keyboard.Modifiers is ModifierKeys.None or ModifierKeys.Shift)
            {
                e.Handled = true;
                // The menu is only opened when BuildChannelContextMenu reports that it added
                // items.
                if (BuildChannelContextMenu())
                {
                    ChannelBrowser.ContextMenu!.PlacementTarget = ChannelBrowser;
                    ChannelBrowser.ContextMenu.IsOpen = true;
                }
            }
            else if (e.Key == Key.Enter)
            {
                e.Handled = true;
                PrivateMessage_Click(this, new RoutedEventArgs());
            }
            else if (Keyboard.Modifiers == ModifierKeys.Control &&
                     (e.Key == Key.U || e.Key == Key.D))
            {
                e.Handled = true;
                // Each keypress moves the volume by 1 percent; ChangeMemberAudioAsync clamps the
                // result to 0 through 200.
                await ChangeMemberAudioAsync(member, e.Key == Key.U ? 1 : -1);
            }
        }
        else if (e.Key == Key.Enter && !_designPreview && ChannelBrowser.SelectedItem is ChannelTreeViewModel channel)
        {
            e.Handled = true;
            await JoinChannelAsync(channel);
        }
    }

    private void ChannelTree_RightClick(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element to the nearest TreeViewItem so a right-click selects
        // the item under the pointer before the menu is built from SelectedItem; content elements
        // such as text runs are outside the visual tree, so their logical parent is used.
        DependencyObject? source = e.OriginalSource as DependencyObject;
        while (source is not null && source is not TreeViewItem)
        {
            source = source is FrameworkContentElement fce ? fce.Parent : VisualTreeHelper.GetParent(source);
        }
        if (source is TreeViewItem item)
        {
            item.IsSelected = true;
            item.Focus();
        }
    }

    private void MemberMenu_Opened(object sender, RoutedEventArgs e)
    {
        // Focusing the first item lets keyboard users start inside the menu.
        if (sender is ContextMenu menu && menu.Items.Count > 0 && menu.Items[0] is MenuItem firstItem)
        {
            firstItem.Focus();
        }
    }

    private void ChannelTree_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Marking the event handled cancels the opening when there is nothing to show.
        if (!BuildChannelContextMenu()) e.Handled = true;
    }

    private bool BuildChannelContextMenu()
    {
        // The menu is cleared and rebuilt on every opening and takes one of three shapes: an admin
        // on a channel, the user's own entry, or another member; it returns false for a channel
        // without admin rights or when nothing is selected.
        var menu = ChannelBrowser.ContextMenu!;
        menu.Items.Clear();
        if (ChannelBrowser.SelectedItem is ChannelTreeViewModel channel && HasAdministrationRights)
        {
            var rename = new MenuItem { Header = "Rename channel" };
            // BeginInvoke queues the rename on the dispatcher so it runs after the click handler
            // returns.
            rename.Click += (_, _) => Dispatcher.BeginInvoke(async () => await RenameChannelAsync(channel));
            menu.Items.Add(rename);
            var create = new MenuItem { Header = "Create channel" };
            create.Click += (_, _) =>
            {
                AdministrationTab.IsSelected = true;
                NewChannelName.BringIntoView();
                NewChannelName.Focus();
            };
            menu.Items.Add(create);
            return true;
        }
        if (ChannelBrowser.SelectedItem is not MemberViewModel member) return false;
        // The user's own entry is matched by id, using "preview-self" in design preview.
        if (member.MemberId == (_designPreview ? "preview-self" : _connection.CurrentMember?.Id))
        {
            var name = new MenuItem { Header = "Change display name" };
            name.Click += (_, _) => Dispatcher.BeginInvoke(async () => await ChangeMyDisplayNameAsync());
            menu.Items.Add(name);

            var mute = new MenuItem { Header = "Mute my microphone", IsCheckable = true,
                IsChecked = MuteMicrophone.IsChecked == true, InputGestureText = "Ctrl+Shift+M" };
            mute.Click += async (_, _) => await ToggleMyMuteAsync();
            menu.Items.Add(mute);

            foreach (var (header, index) in new[] { ("Push-to-talk", 0), ("Open microphone", 1) })
            {
                var item = new MenuItem { Header = header, IsCheckable = true,
                    IsChecked = MicrophoneMode.SelectedIndex == index };
                // Choosing a mode sets MicrophoneMode.SelectedIndex, 0 for push-to-talk and 1 for
                // open microphone, and clears _recordingOpenMicrophone first.
                item.Click += (_, _) => { _recordingOpenMicrophone = false; MicrophoneMode.SelectedIndex = index; };
                menu.Items.Add(item);
            }
            var hear = new MenuItem { Header = "Hear yourself", IsCheckable = true, IsChecked = _hearYourselfRequested };
            hear.Click += (_, _) => Dispatcher.BeginInvoke(() => HearYourself_Click(this, new RoutedEventArgs()));
            menu.Items.Add(hear);
            return true;
        }

        var message = new MenuItem { Header = "Private message",
            IsEnabled = member.MemberId != _connection.CurrentMember?.Id };
        message.Click += (_, _) => Dispatcher.BeginInvoke(() => PrivateMessage_Click(this, new RoutedEventArgs()));
        menu.Items.Add(message);

        // A null change tells ChangeMemberAudioAsync to toggle the personal mute.
        var muted = new MenuItem { Header = "Mute for me", IsCheckable = true, IsChecked = member.IsPersonallyMuted };
        muted.Click += async (_, _) => await ChangeMemberAudioAsync(member, null);
        menu.Items.Add(muted);

        var volumeUp = new MenuItem { Header = "Raise volume", InputGestureText = "Ctrl+U" };
        volumeUp.Click += async (_, _) => await ChangeMemberAudioAsync(member, 1);
        menu.Items.Add(volumeUp);

        var volumeDown = new MenuItem { Header = "Lower volume", InputGestureText = "Ctrl+D" };
        volumeDown.Click += async (_, _) => await ChangeMemberAudioAsync(member, -1);
        menu.Items.Add(volumeDown);

        var settings = new MenuItem { Header = "Audio settings…" };
        settings.Click += (_, _) =>
            Dispatcher.BeginInvoke(async () => await ShowMemberAudioAsync(member));
        menu.Items.Add(settings);
        return true;
    }

    private async Task ChangeMemberAudioAsync(MemberViewModel member, int? volumeChange)
    {
        // Waits for _selectedPreferenceRestore first, then drops the change if the selection has
        // moved to another member, compared by reference.
        await _selectedPreferenceRestore;
        if (!ReferenceEquals(SelectedMember, member))
        {
            return;
        }
        if (volumeChange is int change)
        {
            // The volume stays within 0 to 200: at 200, +1 gives Clamp(201, 0, 200) = 200.
            member.VolumePercent = Math.Clamp(member.VolumePercent + change, 0, 200);
        }
        else
        {
            member.IsPersonallyMuted = !member.IsPersonallyMuted;
        }

        if (volumeChange is null) PlayCue(member.IsPersonallyMuted ? "mute" : "unmute");
        var preference = member.ToPreference();
        // The preference reaches the voice engine and the announcement before it is saved, so a
        // failed save keeps the in-memory change and only reports the error.
        _voice.UpdatePreference(preference);
        Announce(volumeChange is null
            ? $"{member.DisplayName}, {(member.IsPersonallyMuted ? "muted" : "unmuted")}."
            : $"{member.DisplayName}, {member.VolumePercent} percent.", false);
        if (_designPreview) return;
        try
        {
            await _preferenceStore.SaveAsync(preference);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Announce("The personal audio setting could not be saved.");
        }
    }

    private async Task JoinChannelAsync(ChannelTreeViewModel channel, bool askForConsent = true)
    {
        // Re-entry guard: a second join while one is running returns at once and skips the
        // microphone sync at the end.
        if (_joiningChannel) return;
        _joiningChannel = true;
        // Before joining, the recording microphone is restored, the podcast speaking and
        // push-to-talk flags are cleared, and transmission stops.
        RestoreRecordingMicrophone();
        _podcastMaySpeak = false;
        _pttHeld = false;
        try
        {
            await _voice.StopTransmittingAsync();
            // Consent is asked only for podcast channels when askForConsent is true, with No as
            // the default button; null means no question was asked.
            bool? consent = channel.Channel.Kind == "podcast" && askForConsent
                ? MessageBox.Show(this, "Do you consent to recording in " + channel.Name +
                    "? Choose No to join as a listener.", "Recording consent",
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes
                : null;
            // The joined state and chat are replaced only after the server join returns its
            // history, so a failed join leaves the previous chat in place.
            var history = await _connection.JoinChannelAsync(channel.Channel.Id);
            ProductionMessages.Items.Clear();
            _studioWasRecording = null;
            _voice.SetAudioChannels(channel.Channel.AudioChannels);
            _joinedChannel = channel;
            UpdateStudioTabVisibility();
            var consentFailed = false;
            // If saving consent fails, the declined flag is set and the warning is announced after
            // the join message.
            if (consent is bool granted)
            {
                try
                {
                    await ApplyPodcastEntryConsentAsync(channel, granted);
                }
                catch (HttpRequestException)
                {
                    _podcastConsentDeclined = true;
                    consentFailed = true;
                }
            }
            // A consent choice forces the studio refresh, so the view waits for and shows that
            // choice.
            await RefreshStudioAsync(force: consent is not null);
            if (consent is not null) StudioTab.IsSelected = true;
            Messages.Clear();
            foreach (var message in history) Messages.Add(new ChatMessageViewModel(message));
            MessageInput.IsEnabled = true;
            SendMessageButton.IsEnabled = true;

            // Listening starts only when a speaker is selected in Audio; otherwise the user is
            // told to choose one.
            if (SpeakerList.SelectedItem is AudioDeviceViewModel speaker)
            {
                await _voice.StartListeningAsync(channel.Channel.Id, speaker.Id);
                Announce("Joined " + channel.Name + ".", false);
                PlayCue("enter");
            }
            else
            {
                Announce("Joined " + channel.Name + ". Select a speaker in Audio.");
            }
            if (consentFailed)
            {
                Announce("Could not save recording consent. Your microphone is off in this room.");
            }
        }
        catch (HttpRequestException)
        {
            Announce("Could not join the channel. Check your connection and try again.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or Microsoft.AspNetCore.SignalR.HubException)
        {
            Announce("The channel could not be joined: " + ex.Message);
        }
        finally { _joiningChannel = false; }

        // Runs after every outcome of the try block, including a failed join, so the microphone
        // state is always resynced.
        _microphoneStartFailed = false;
        await SyncMicrophoneAsync();
    }

    private async void SendMessageButton_Click(object sender, RoutedEventArgs e)
        => await SendMessageAsync();

    private async void MessageInput_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter sends the message; Shift+Enter is left unhandled.
        if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            e.Handled = true;
            await SendMessageAsync();
        }
    }

    private async Task SendMessageAsync()
    {
        var channel = _joinedChannel;
        // Nothing is sent without a joined channel or with blank text; the text is captured before
        // the await.
        if (channel is null || string.IsNullOrWhiteSpace(MessageInput.Text)) return;
        var text = MessageInput.Text;
        SendMessageButton.IsEnabled = false;
        try
        {
            await _connection.SendChannelMessageAsync(channel.Channel.Id, text);
            // The input is cleared only after a successful send, so text that failed to send stays
            // in the box; the button stays disabled while the send is running.
            MessageInput.Clear();
            MessageInput.Focus();
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or Microsoft.AspNetCore.SignalR.HubException)
        {
            Announce("Message was not sent: " + ex.Message);
        }
        finally { SendMessageButton.IsEnabled = true; }
    }
}
