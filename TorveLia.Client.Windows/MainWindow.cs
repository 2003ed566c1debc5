/*
 * Keeps the window's microphone and speaker in step with the selected devices, push-to-talk, mute
 * and the joined channel. It also handles sign-out, chat message actions, private conversations,
 * the device session list and the administration of account requests and members. Device changes,
 * push-to-talk presses, mode changes and mute toggles all end in SyncMicrophoneAsync. Behind a
 * gate, that method decides whether to stop, keep or start transmitting, and it writes the status
 * line. _microphoneStartFailed stops repeated start attempts until a user action or the stop path
 * clears it. Most server-backed handlers return early in design preview, then call the connection,
 * announce the result and reload their list while keeping the selection by id.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using TorveLia.Client.Core.Audio;
using TorveLia.Client.Windows.Audio;
using TorveLia.Client.Windows.Models;

namespace TorveLia.Client.Windows;

public partial class MainWindow
{
    private void Audio_DevicesChanged()
    {
        // Posted to the dispatcher so the list controls are read and rebuilt on the UI thread; a
        // design preview ignores device changes entirely.
        Dispatcher.BeginInvoke(async () =>
        {
            if (_designPreview)
            {
                return;
            }

            // The selected ids are captured before the refresh because the refresh rebuilds the
            // lists; comparing ids afterwards shows whether each selection survived.
            var speakerId = (SpeakerList.SelectedItem as AudioDeviceViewModel)?.Id;
            var microphoneId = (MicrophoneList.SelectedItem as AudioDeviceViewModel)?.Id;
            RefreshAudioDevices(announce: false);

            // A microphone was selected before the refresh and none is selected now, so the user
            // is told that speaking needs a new choice.
            if (microphoneId is not null && MicrophoneList.SelectedItem is null)
            {
                Announce("Selected microphone disconnected. Choose a microphone to speak.", addToHistory: true);
            }

            // Only a changed selection is persisted. Example: speaker A and microphone B before
            // and after gives a return; if B vanished, the microphone id is now null, so the new
            // pair is saved.
            if (microphoneId == (MicrophoneList.SelectedItem as AudioDeviceViewModel)?.Id &&
                speakerId == (SpeakerList.SelectedItem as AudioDeviceViewModel)?.Id)
            {
                return;
            }

            // The current settings are captured and stored inside ChangeAudioSettingsAsync, and
            // _savedAudioDevices is updated in the same step as the save.
            await ChangeAudioSettingsAsync(async () =>
            {
                _savedAudioDevices = CurrentSoundSettings();
                await _audioDeviceStore.SaveAsync(_savedAudioDevices);
            });
        });
    }

    /// <summary>
    /// Plays a test sound on the selected speaker, announcing before and after; only
    /// InvalidOperationException and COMException are turned into a failure announcement.
    /// </summary>
    private async void TestSpeaker_Click(object sender, RoutedEventArgs e)
    {
        if (SpeakerList.SelectedItem is not AudioDeviceViewModel speaker)
        {
            Announce("Select a speaker first.", addToHistory: true);
            return;
        }

        try
        {
            Announce($"Testing {speaker.Name}.", addToHistory: true);
            await _audio.PlaySpeakerTestAsync(speaker.Id);
            Announce("Speaker test finished.", addToHistory: true);
        }
        catch (Exception exception) when (exception is InvalidOperationException or COMException)
        {
            Announce("The speaker test failed. Refresh devices and try again.", addToHistory: true);
        }
    }

    private void PushToTalk_StateChanged(bool pressed)
    {
        // The state is posted to the UI thread so HandlePushToTalkChanged can read controls and
        // flags there.
        Dispatcher.BeginInvoke(() => HandlePushToTalkChanged(pressed));
    }

    private async void MicrophoneMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes made while settings are applied in code (_applyingSoundSettings) are
        // not treated as user changes and do not trigger a save or sync.
        if (_voice is null || _applyingSoundSettings || _designPreview)
        {
            return;
        }

        // A held key from the previous mode is dropped and the failure flag cleared, so the new
        // mode starts from idle and gets a fresh start attempt.
        _pttHeld = false;
        _microphoneStartFailed = false;
        QueueSoundSettingsSave();
        await SyncMicrophoneAsync();
    }

    private async void MuteMicrophone_Click(object sender, RoutedEventArgs e)
    {
        await ApplyMicrophoneMuteAsync();
    }

    private async Task ApplyMicrophoneMuteAsync()
    {
        // The cue follows the new check state, because the click has already toggled
        // MuteMicrophone.
        PlayCue(MuteMicrophone.IsChecked == true ? "mute" : "unmute");
        // Clearing the failure flag lets an unmute try to start the microphone again after an
        // earlier failure.
        _microphoneStartFailed = false;
        QueueSoundSettingsSave();
        await SyncMicrophoneAsync();
    }

    private async void HandlePushToTalkChanged(bool pressed)
    {
        _pttHeld = pressed;
        // Only a press clears the failure flag, so each new press after a failed start gets one
        // more attempt rather than retrying on every sync.
        if (pressed)
        {
            _microphoneStartFailed = false;
        }
        await SyncMicrophoneAsync();
    }

    /// <summary>
    /// Brings actual transmission in line with the UI. A lost voice link stops it. Any unmet
    /// condition stops it, and a speaking-off flag goes to the server only if it was transmitting.
    /// An active transmission only gets its status text refreshed. After a failed start nothing is
    /// retried. Otherwise transmission starts and the server is told this member is speaking.
    /// </summary>
    private async Task SyncMicrophoneAsync()
    {
        // These flags are checked before waiting on the gate, so calls during a channel join or
        // settings change return at once without queuing.
        if (_voice is null || _designPreview || _joiningChannel || _applyingSoundSettings || _audioSettingsTransition.IsChanging)
        {
            return;
        }

        // The join and transition flags are checked again after the wait because they can change
        // while this call waits; the finally block releases the gate on every return and handled
        // exception.
        await _microphoneUpdateGate.WaitAsync();
        try
        {
            if (_joiningChannel || _audioSettingsTransition.IsChanging)
            {
                return;
            }

            var joined = _joinedChannel;
            var wasTransmitting = _voice.IsTransmitting;
            // Speaking needs a joined channel, and in a "podcast" channel also _podcastMaySpeak.
            // Example: a podcast channel with _podcastMaySpeak false gives allowed false.
            var allowed = joined is not null && (joined.Channel.Kind != "podcast" || _podcastMaySpeak);
            // With a channel joined but voice not ready, transmission stops, and the server gets a
            // speaking-off flag only if transmission was running before.
            if (joined is not null && !_connection.IsVoiceReady)
            {
                await _voice.StopTransmittingAsync();
                if (wasTransmitting) await _connection.SetSpeakingAsync(joined.Channel.Id, false);
                PushToTalkStatus.Text = "UDP voice unavailable. Rejoin the channel to retry.";
                return;
            }
            var muted = MuteMicrophone.IsChecked == true;
            // Transmission needs sign-in, permission, no mute, mode index 1 or a held key, and
            // both devices selected. The microphone and speaker pattern variables are assigned
            // only when this whole test fails. Example: any mode other than index 1 with the key
            // up stops transmission and shows "Microphone idle.".
            if ((!_connection.IsAuthenticated || !allowed || muted) ||
                !(MicrophoneMode.SelectedIndex == 1 || _pttHeld) ||
                MicrophoneList.SelectedItem is not AudioDeviceViewModel microphone ||
                SpeakerList.SelectedItem is not AudioDeviceViewModel speaker)
            {
                await _voice.StopTransmittingAsync();
                if (wasTransmitting && joined is not null) await _connection.SetSpeakingAsync(joined.Channel.Id, false);
                // The stop path clears the failure flag, so the next time all conditions hold a
                // start is attempted again.
                _microphoneStartFailed = false;
                // Status priority is mute, then no channel, then missing permission, then idle.
                PushToTalkStatus.Text = muted ? "Microphone muted." :
                    joined is null ? "Microphone: join a channel." :
                    !allowed ? "Listener: consent and a speaking role are required." : "Microphone idle.";
                return;
            }

            // Already transmitting, so no second start is made; only the status text is refreshed
            // for the current mode.
            if (_voice.IsTransmitting)
            {
                PushToTalkStatus.Text = MicrophoneMode.SelectedIndex == 1
                    ? "Open microphone: transmitting."
                    : "Push-to-talk: transmitting.";
                return;
            }

            // After a failed start this returns quietly until a press, a mode change, a mute
            // toggle or the stop path clears the flag, which prevents a retry on every sync.
            if (_microphoneStartFailed)
            {
                return;
            }

            // joined is non-null here because allowed requires it. The local start runs before the
            // server flag, so a failed start never reports speaking.
            await _voice.StartTransmittingAsync(joined!.Channel.Id, microphone.Id, speaker.Id);
            await _connection.SetSpeakingAsync(joined.Channel.Id, true);
            PushToTalkStatus.Text = MicrophoneMode.SelectedIndex == 1
                ? "Open microphone: transmitting."
                : "Push-to-talk: transmitting.";
        }
        catch (Microsoft.AspNetCore.SignalR.HubException)
        {
            // A SignalR HubException is treated as the server refusing to let this member speak;
            // the flag blocks retries until the user acts.
            _microphoneStartFailed = true;
            PushToTalkStatus.Text = "Microphone unavailable.";
            Announce("Speaking was denied. In a podcast channel, give consent and have a host or speaker role.",
                addToHistory: true);
        }
        catch (Exception exception) when (MicrophoneStartup.IsDeviceFailure(exception) ||
            exception is HttpRequestException)
        {
            // Device faults and HTTP errors are logged for diagnostics and set the same flag, so
            // failing hardware is not reopened on every sync.
            AudioDiagnosticLog.Write("Microphone start or stop failed", exception);
            _microphoneStartFailed = true;
            PushToTalkStatus.Text = "Microphone unavailable.";
            Announce("Voice transmission could not start. Check the live connection and audio devices.",
                addToHistory: true);
        }
        finally
        {
            _microphoneUpdateGate.Release();
        }
    }

    private async void SignOutButton_Click(object sender, RoutedEventArgs e)
    {
        // In preview, sign-out only announces and keeps the saved sign-in.
        if (_designPreview) { Announce("Sign-out preview: the saved sign-in is kept.", addToHistory: true); return; }
        PlayCue("exit");
        // The hear-yourself request is cleared before syncing the monitor, so the sync turns the
        // monitor off.
        _hearYourselfRequested = false;
        await SyncMicrophoneMonitorAsync();
        _soundPresence.Clear();
        _typingAlerts.Clear();
        _knownRegistrationIds.Clear();
        _checkedForUpdate = false;
        // Set before the windows close so PrivateMessage_Click cannot open a new conversation
        // during sign-out.
        _closingPrivateChats = true;
        // The windows are copied with ToArray because each window's Closed handler removes it from
        // _privateWindows, which would change the dictionary during the loop.
        foreach (var window in _privateWindows.Values.ToArray()) { window.Close(); }
        _privateHistories.Clear();
        _privateNames.Clear();
        Activities.Clear();
        _activityIds.Clear();
        RestoreRecordingMicrophone();
        _joinedChannel = null;
        UpdateStudioTabVisibility();
        _pttHeld = false;
        _channelRefreshTimer.Stop();
        _musicTimer.Stop();
        // The save timer is stopped before the direct save, so a queued save cannot run again
        // after sign-out.
        _soundSettingsSaveTimer.Stop();
        await SaveCurrentSoundSettingsAsync();
        await _musicPlayer.DisposeAsync();
        try
        {
            // A network failure while stopping voice or logging out is ignored, so the local
            // cleanup below always completes.
            await _voice.StopAsync();
            await _connection.LogoutAsync();
        }
        catch (HttpRequestException)
        {
        }
        Channels.Clear();
        ChannelTree.Clear();
        Messages.Clear();
        Sessions.Clear();
        AdminMembers.Clear();
        _pushToTalk?.Dispose();
        _pushToTalk = null;
        _browsedChannel = null;
        SelectedMember = null;
        ConnectedPanel.Visibility = Visibility.Collapsed;
        SignInPanel.Visibility = Visibility.Visible;
        // Both stored sign-in records are cleared and the remember box unchecked, so a sign-out
        // forgets this device's saved sign-in.
        _credentialStore.Clear();
        _trustedRecoveryStore.Clear();
        RememberSignInCheckBox.IsChecked = false;
        Announce("Signed out.", addToHistory: true);
        UsernameTextBox.Focus();
    }

    private void CopyMessage_Click(object sender, RoutedEventArgs e)
    {
        if (MessageHistory.SelectedItem is not ChatMessageViewModel message) { return; }
        try
        {
            // ExternalException covers the clipboard being held by another process, and
            // ThreadStateException covers a call from a non-STA thread; both give a spoken failure
            // instead of a crash.
            System.Windows.Clipboard.SetText(message.AccessibleText);
            Announce("Copied the selected message.", addToHistory: true);
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.ExternalException or
            System.Threading.ThreadStateException)
        {
            Announce("Windows could not access the clipboard.", addToHistory: true);
        }
    }

    private void ReplyMessage_Click(object sender, RoutedEventArgs e)
    {
        if (MessageHistory.SelectedItem is not ChatMessageViewModel message) { return; }
        // Example: a sender named Host gives "@Host " with the caret at index 6, ready for the
        // reply text.
        MessageInput.Text = $"@{message.Message.SenderDisplayName} ";
        MessageInput.CaretIndex = MessageInput.Text.Length;
        MessageInput.Focus();
        Announce($"Replying to {message.Message.SenderDisplayName}.", addToHistory: true);
    }

    private void PrivateMessage_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while sign-out is closing private chats, so no new window outlives the sign-out.
        if (_closingPrivateChats) { return; }
        if (SelectedMember is null) { Announce("Select a member first.", addToHistory: true); return; }
        if (SelectedMember.MemberId == _connection.CurrentMember?.Id)
        {
            Announce("Select someone other than yourself.", addToHistory: true);
            return;
        }

        // An already open conversation window is reused; FocusReply moves focus to its reply
        // field.
        OpenPrivateConversation(SelectedMember.MemberId, SelectedMember.DisplayName).FocusReply();
    }

    /// <summary>
    /// Returns true when the message is shown in an open conversation and false when it is only
    /// alerted. Dispatcher.Invoke runs synchronously, so the flag reaches the caller. For a message
    /// this member sent, the counterpart is the recipient and the name comes from the names
    /// recorded when conversations were opened.
    /// </summary>
    private bool Connection_PrivateMessageReceived(
        TorveLia.Protocol.V1.PrivateMessage message)
    {
        return Dispatcher.Invoke(() =>
        {
            var other = string.Equals(message.SenderId, _connection.CurrentMember?.Id,
                StringComparison.Ordinal) ? message.RecipientId : message.SenderId;
            var name = string.Equals(message.SenderId, _connection.CurrentMember?.Id,
                StringComparison.Ordinal)
                ? PrivateName(message.RecipientId) : message.SenderDisplayName;
            string? openedDraft = null;
            var opened =
                _privateWindows.TryGetValue(other, out var window) &&
                window.IsVisible;
            // Only incoming messages check drafts: a reply that arrives while a draft to that
            // member is being sent counts as open, even if its window has closed.
            if (!opened &&
                string.Equals(message.RecipientId, _connection.CurrentMember?.Id,
                    StringComparison.Ordinal))
            {
                openedDraft = _sendingPrivateDrafts.TryGetValue(other, out var draft)
                    ? draft : null;
                // An empty or whitespace-only draft does not count as an open conversation.
                opened = openedDraft is not null && !string.IsNullOrWhiteSpace(openedDraft);
            }
            if (opened)
            {
                PlayCue("chat");
            }
            else
            {
                PlayCue("chat_alert");
                AppendActivity($"Private message from {message.SenderDisplayName}: {message.Text}");
                // Example: a 100-character message is spoken as its first 80 characters followed
                // by an ellipsis; messages of 80 characters or fewer are spoken whole.
                var preview = message.Text.Length <= 80 ? message.Text : message.Text[..80] + "…";
                Announce($"Private message from {message.SenderDisplayName}: {preview}", addToHistory: false);
            }
            if (!opened)
            {
                return opened;
            }
            // A pending draft means the window may be hidden or gone, so the message goes to the
            // stored history; otherwise the visible window found above adds it directly.
            if (openedDraft is not null)
            {
                AppendPrivateHistoryIfNeeded(other, message);
            }
            else
            {
                window!.AddMessage(message);
            }
            return opened;
        });
    }

    /// <summary>
    /// The name is stored on every call so later lookups use the latest one, and an existing window
    /// is returned as is. The per-member history list outlives its window, so reopening shows
    /// earlier messages until sign-out clears the histories.
    /// </summary>
    private PrivateConversationWindow OpenPrivateConversation(string memberId, string name,
        bool activate = true)
    {
        _privateNames[memberId] = name;
        if (_privateWindows.TryGetValue(memberId, out var existing))
        {
            return existing;
        }
        if (!_privateHistories.TryGetValue(memberId, out var history))
        {
            _privateHistories[memberId] = history = [];
        }

        // The send callback registers the draft before sending and removes it in finally, even
        // when the send fails. In preview no typing notifier is passed.
        var window = new PrivateConversationWindow(this, name, history, async text =>
        {
            // The draft is listed while it is sent, so a reply that arrives meanwhile counts as an
            // open conversation even if this window has closed.
            _sendingPrivateDrafts[memberId] = text;
            try
            {
                // Preview feeds the received handler an echo of the sent text and a canned reply,
                // so the window behaves as if a server answered.
                if (_designPreview)
                {
                    Connection_PrivateMessageReceived(new TorveLia.Protocol.V1.PrivateMessage(
                        Guid.NewGuid().ToString("N"), "preview-self", "You", memberId, text,
                        DateTimeOffset.Now));
                    Connection_PrivateMessageReceived(new TorveLia.Protocol.V1.PrivateMessage(
                        Guid.NewGuid().ToString("N"), memberId, name, "preview-self",
                        "Offline preview reply.", DateTimeOffset.Now));
                }
                else
                {
                    await _connection.SendPrivateMessageAsync(memberId, text);
                }
            }
            finally { _sendingPrivateDrafts.Remove(memberId); }
        }, _designPreview ? null : () => _connection.NotifyTypingAsync(memberId))
        {
            ShowActivated = activate
        };
        _privateWindows[memberId] = window;
        // Closing drops only the window entry; the history stays so the next open rebuilds from
        // it.
        window.Closed += (_, _) =>
        {
            _privateWindows.Remove(memberId);
        };
        window.Show();
        return window;
    }

    /// <summary>
    /// The name recorded when the conversation was opened; the id stands in if none was recorded.
    /// </summary>
    private string PrivateName(string memberId) =>
        _privateNames.TryGetValue(memberId, out var name) ? name : memberId;

    /// <summary>
    /// Adds a message that arrived while a draft was being sent to the stored history, unless the
    /// history is gone (sign-out) or already lists it.
    /// </summary>
    private void AppendPrivateHistoryIfNeeded(string memberId, TorveLia.Protocol.V1.PrivateMessage message)
    {
        if (_privateHistories.TryGetValue(memberId, out var history) &&
            history.All(item => item.Message.Id != message.Id))
            history.Add(PrivateConversationWindow.ToViewModel(message));
    }

    private async void RefreshSessions_Click(object sender, RoutedEventArgs e)
    {
        if (_designPreview) { Announce("Devices list preview: no server connection.", addToHistory: true); return; }
        await RefreshSessionsAsync();
    }

    private async Task RefreshSessionsAsync()
    {
        try
        {
            // The list is cleared before the fetch, so a failed request leaves it empty rather
            // than stale.
            Sessions.Clear();
            foreach (var session in await _connection.GetSessionsAsync())
            { Sessions.Add(new DeviceSessionViewModel(session)); }
        }
        catch (HttpRequestException) { Announce("The device list could not be refreshed.", addToHistory: true); }
    }

    private async void RevokeSession_Click(object sender, RoutedEventArgs e)
    {
        if (_designPreview) { Announce("Device sign-out preview: no server connection.", addToHistory: true); return; }
        if (SessionList.SelectedItem is not DeviceSessionViewModel selected)
        { Announce("Select a device first.", addToHistory: true); return; }
        // The current session is refused here; removing it goes through Sign out, which also
        // clears local state.
        if (selected.Session.IsCurrent)
        { Announce("Use Sign out to remove this device's current session.", addToHistory: true); return; }
        try
        {
            await _connection.RevokeDeviceAsync(selected.Session.DeviceId);
            // RefreshSessionsAsync handles its own network errors, so the success announcement
            // still follows a failed reload.
            await RefreshSessionsAsync();
            Announce($"Signed out {selected.Session.DeviceName}.", addToHistory: true);
        }
        catch (HttpRequestException) { Announce("The selected device could not be signed out.", addToHistory: true); }
    }

    private void Register_Click(object sender, RoutedEventArgs e)
    {
        // The callback registers first, then stores the returned receipt token under the username.
        // A failure to store it only shows a notice, because the request has already been sent;
        // errors from RegisterAsync itself are not caught here.
        using var dialog = new RegistrationDialog(this, async request =>
        {
            var receipt = await _connection.RegisterAsync(request);
            try { await _registrationReceiptStore.SaveAsync(request.Username, receipt.Token); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
                System.Security.Cryptography.CryptographicException)
            {
                System.Windows.MessageBox.Show(this,
                    "Your request was sent, but this computer could not save its approval notice. Contact an administrator or try signing in after approval.",
                    "Account request");
            }
        });
        dialog.ShowRegistration();
    }

    private async Task RefreshRegistrationsAsync()
    {
        // Without administration rights this returns without contacting the server.
        if (!HasAdministrationRights) { return; }
        try
        {
            var selectedId = (RegistrationList.SelectedItem as RegistrationRow)?.Request.Id;
            var requests = await _connection.GetRegistrationsAsync();
            // New requests are found against the previous id set before it is replaced. Example:
            // known {1, 2} and server {2, 3} announce only request 3, and the known set becomes
            // {2, 3}.
            var newRequests = requests.Where(r => !_knownRegistrationIds.Contains(r.Id)).ToArray();
            _knownRegistrationIds.Clear();
            foreach (var request in requests) { _knownRegistrationIds.Add(request.Id); }
            RegistrationList.ItemsSource = requests.Select(r => new RegistrationRow(r)).ToArray();
            if (newRequests.Length > 0)
            {
                Announce(newRequests.Length == 1
                    ? $"New account request from {newRequests[0].DisplayName}. Review in Administration."
                    : $"{newRequests.Length} new account requests. Review in Administration.", addToHistory: true);
            }
            // The earlier selection is restored by id; if it is gone or nothing was selected, the
            // first row is chosen, or none when the list is empty.
            RegistrationList.SelectedItem = RegistrationList.Items.Cast<RegistrationRow>().FirstOrDefault(
                r => r.Request.Id == selectedId) ?? RegistrationList.Items.Cast<RegistrationRow>().FirstOrDefault();
            RegistrationList.IsEnabled = RegistrationList.Items.Count > 0;
            // Example: one request shows "1 pending request."; three show "3 pending requests.".
            RegistrationStatus.Text = RegistrationList.Items.Count == 0 ? "No pending requests." :
                $"{RegistrationList.Items.Count} pending request{(RegistrationList.Items.Count == 1 ? "" : "s")}.";
        }
        catch (HttpRequestException)
        {
            Announce("Account requests could not be refreshed.", addToHistory: true);
        }
    }

    private async void RefreshRegistrations_Click(object sender, RoutedEventArgs e)
    {
        if (_designPreview) { Announce("Requests preview: no server connection.", addToHistory: true); return; }
        await RefreshRegistrationsAsync();
    }

    private async void ApproveRegistration_Click(object sender, RoutedEventArgs e)
    {
        if (_designPreview) { Announce("Approval preview: no server connection.", addToHistory: true); return; }
        await ReviewRegistrationAsync(true);
    }

    private async void DeclineRegistration_Click(object sender, RoutedEventArgs e)
    {
        if (_designPreview) { Announce("Decline preview: no server connection.", addToHistory: true); return; }
        await ReviewRegistrationAsync(false);
    }

    private async Task ReviewRegistrationAsync(bool approve)
    {
        if (RegistrationList.SelectedItem is not RegistrationRow selected)
        {
            Announce("Select an account request.", addToHistory: true);
            return;
        }
        // The confirmation defaults to No, so anything other than an explicit Yes leaves the
        // request untouched.
        if (System.Windows.MessageBox.Show(this,
                $"{(approve ? "Approve" : "Decline")} the account request from {selected.Request.DisplayName}, username {selected.Request.Username}?",
                "Account request", MessageBoxButton.YesNo, MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            await _connection.ReviewRegistrationAsync(selected.Request.Id, approve);
            // Reloading the members also reloads the request list, so the reviewed request drops
            // out of both views.
            await RefreshAdminMembersAsync();
            Announce(approve ? "Account approved. They can now sign in." : "Request declined.", addToHistory: true);
        }
        catch (HttpRequestException)
        {
            // On failure the request list is reloaded so it matches the server before the user
            // retries.
            await RefreshRegistrationsAsync();
            Announce("The request could not be reviewed. Refresh the account list and try again.", addToHistory: true);
        }
    }

    private async void RefreshAdminMembers_Click(object sender, RoutedEventArgs e)
    {
        if (_designPreview) { Announce("Accounts preview: no server connection.", addToHistory: true); return; }
        await RefreshAdminMembersAsync();
    }

    private async Task RefreshAdminMembersAsync()
    {
        // Account requests are reloaded first with their own error handling, so a failure there
        // does not stop the member reload.
        await RefreshRegistrationsAsync();
        try
        {
            var selectedId = (AdminMemberList.SelectedItem as AdminMemberViewModel)?.Member.Id;
            AdminMembers.Clear();
            foreach (var member in await _connection.GetAdminMembersAsync())
            { AdminMembers.Add(new AdminMemberViewModel(member)); }
            // The selection is kept by member id, falling back to the first member; setting it
            // fills the edit fields through AdminMemberList_SelectionChanged.
            AdminMemberList.SelectedItem = AdminMembers.FirstOrDefault(item => item.Member.Id == selectedId) ??
                AdminMembers.FirstOrDefault();
        }
        catch (HttpRequestException) { Announce("The account list could not be refreshed.", addToHistory: true); }
    }

    private void AdminMemberList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (AdminMemberList.SelectedItem is not AdminMemberViewModel selected)
        {
            EditUsername.Clear();
            EditDisplayName.Clear();
            EditRole.SelectedIndex = -1;
            return;
        }

        EditUsername.Text = selected.Member.Username;
        EditDisplayName.Text = selected.Member.DisplayName;
        EditDisabled.IsChecked = selected.Member.IsDisabled;
        // The role is chosen by matching each item's Tag text to the member's role string; no
        // match leaves no role selected.
        EditRole.SelectedItem = EditRole.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(item => item.Tag?.ToString() == selected.Member.Role);
    }

    private async void UpdateMember_Click(object sender, RoutedEventArgs e)
    {
        if (_designPreview) { Announce("Account save preview: no server connection.", addToHistory: true); return; }
        // A role must be selected because its Tag text is the role value sent to the server.
        if (AdminMemberList.SelectedItem is not AdminMemberViewModel selected ||
            EditRole.SelectedItem is not ComboBoxItem roleItem)
        {
            Announce("Select a non-owner account and role first.", addToHistory: true);
            return;
        }

        try
        {
            await _connection.UpdateMemberAsync(
                selected.Member.Id,
                new TorveLia.Protocol.V1.UpdateMemberRequest(
                    EditUsername.Text,
                    EditDisplayName.Text,
                    roleItem.Tag.ToString()!,
                    EditDisabled.IsChecked == true));
            // The member list is reloaded after the update so the edit fields show the stored
            // values.
            await RefreshAdminMembersAsync();
            Announce($"Updated {EditDisplayName.Text}. They need to sign in again.",
                addToHistory: true);
        }
        catch (HttpRequestException)
        {
            Announce("The account could not be updated. The owner and your current account are protected.",
                addToHistory: true);
        }
    }

    private async void DeleteMember_Click(object sender, RoutedEventArgs e)
    {
        if (_designPreview) { Announce("Account removal preview: no server connection.", addToHistory: true); return; }
        if (AdminMemberList.SelectedItem is not AdminMemberViewModel selected)
        {
            Announce("Select an account first.", addToHistory: true);
            return;
        }

        // The default is Yes, but declining is announced so the user hears that nothing was
        // deleted.
        if (System.Windows.MessageBox.Show(this,
                $"Permanently delete {selected.Member.DisplayName}?",
                "Delete community account", MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            Announce("Account deletion canceled.", addToHistory: true);
            return;
        }

        try
        {
            await _connection.DeleteMemberAsync(selected.Member.Id);
            await RefreshAdminMembersAsync();
            Announce($"Deleted {selected.Member.DisplayName}.", addToHistory: true);
        }
        catch (HttpRequestException)
        {
            Announce("The account was not deleted. The owner and your current account are protected.",
                addToHistory: true);
        }
    }

    private async void BanMember_Click(object sender, RoutedEventArgs e)
    {
        if (_designPreview) { Announce("Ban preview: no server connection.", addToHistory: true); return; }
        if (AdminMemberList.SelectedItem is not AdminMemberViewModel selected ||
            BanDuration.SelectedItem is not ComboBoxItem duration)
        {
            Announce("Select an account.", addToHistory: true);
            return;
        }
        // A "permanent" ban returns quietly for a non-owner, and for an owner it needs a
        // confirmation that defaults to No. Other durations are sent without asking.
        if (duration.Tag.ToString() == "permanent" &&
            (!IsOwner || System.Windows.MessageBox.Show(this,
                $"Permanently ban {selected.Member.DisplayName}?", "Permanent ban",
                MessageBoxButton.YesNo, MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes))
        { return; }
        try
        {
            // The item's Tag carries the duration value sent to the server, and its Content is the
            // spoken label.
            await _connection.BanMemberAsync(selected.Member.Id, duration.Tag.ToString()!);
            Announce($"Banned {selected.Member.DisplayName} for {duration.Content}.", addToHistory: true);
        }
        catch (HttpRequestException)
        {
            Announce("That account cannot be banned with those permissions.", addToHistory: true);
        }
    }

    private async void UnbanMember_Click(object sender, RoutedEventArgs e)
    {
        if (_designPreview) { Announce("Ban removal preview: no server connection.", addToHistory: true); return; }
        if (AdminMemberList.SelectedItem is not AdminMemberViewModel selected)
        {
            Announce("Select an account.", addToHistory: true);
            return;
        }
        try
        {
            await _connection.UnbanMemberAsync(selected.Member.Id);
            Announce("Ban removed.", addToHistory: true);
        }
        catch (HttpRequestException)
        {
            Announce("No removable ban was found. Permanent bans require the owner.", addToHistory: true);
        }
    }

    private async void MemberIp_Click(object sender, RoutedEventArgs e)
    {
        if (_designPreview) { Announce("IP status preview: no server connection.", addToHistory: true); return; }
        // Non-owners and an empty selection get no response at all.
        if (!IsOwner || AdminMemberList.SelectedItem is not AdminMemberViewModel selected)
        {
            return;
        }
        try
        {
            var status = await _connection.GetMemberIpAsync(selected.Member.Id);
            // A null status shows "No IP recorded."; otherwise the last-seen time is converted to
            // local time in the short "g" date and time format.
            using var dialog = new AccessibleTextDialog(this, "IP status",
                status is null ? "No IP recorded."
                    : $"{selected.Member.DisplayName}: {status.Address}, last seen {status.LastSeen.LocalDateTime:g}");
            dialog.ShowContent();
        }
        catch (HttpRequestException)
        {
            Announce("IP status is unavailable.", addToHistory: true);
        }
    }
}
