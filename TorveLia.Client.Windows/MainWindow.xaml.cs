/*
 * Drives the main window's account-recovery and account-request checks, the saving and reapplying
 * of sound settings, the hear-yourself monitor, member kick and ban, room music commands,
 * raised-hand announcements and the podcast studio tab. Click and key handlers call async methods
 * that use `_connection` and the local stores, then report the outcome through `Announce` or
 * message boxes. Boolean fields guard against re-entry and against saving while settings are being
 * applied. Revision counters and the "latest state" fields let later updates be matched to the
 * channel that is currently joined.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorveLia.Client.Core.Audio;
using TorveLia.Client.Core.Connection;
using TorveLia.Client.Windows.Audio;
using TorveLia.Client.Windows.Security;
using TorveLia.Client.Windows.Models;
using TorveLia.Protocol.V1;

namespace TorveLia.Client.Windows;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private readonly IMemberAudioPreferenceStore _preferenceStore;
    private readonly ClientConnectionService _connection;
    private readonly string _deviceId;
    private readonly bool _designPreview;
    private readonly WindowsVoiceSession _voice;
    private readonly JsonAudioDevicePreferenceStore _audioDeviceStore;
    private readonly WindowsCredentialStore _credentialStore = new();
    /// <summary>
    /// Set while `CheckAccountNoticesAsync` runs, so a second call returns at once instead of
    /// overlapping the first.
    /// </summary>
    private bool _checkingAccountNotices;
    private bool _windowLoaded;
    private bool _signingIn;
    private bool? _studioWasRecording;
    /// <summary>
    /// Used as the microphone id when the list has no selection, so a saved microphone that is
    /// currently absent does not count as a changed choice.
    /// </summary>
    private string? _missingMicrophoneId;
    /// <summary>
    /// The user's hear-yourself wish; `SyncMicrophoneMonitorAsync` resets it to false when devices
    /// are missing or fail to start.
    /// </summary>
    private bool _hearYourselfRequested;
    private string? _audioWarningRecordingId;
    private bool _recordingOpenMicrophone;
    /// <summary>
    /// Gates raised-hand announcements in `AnnounceRaisedHands`.
    /// </summary>
    private bool _canManageStudio;
    private int _studioStateRevision;
    private PodcastState? _latestStudioState;
    private bool _joiningChannel;
    private bool _pttHeld;
    private bool _podcastMaySpeak;
    /// <summary>
    /// While true, `QueueSoundSettingsSave`, `PushToTalkKey_Changed` and
    /// `SaveCurrentSoundSettingsAsync` do nothing, so applying settings to the controls does not
    /// trigger saves.
    /// </summary>
    private bool _applyingSoundSettings;
    private bool _microphoneStartFailed;
    private string? _currentRecordingId;
    /// <summary>
    /// Incremented in `RunMusicCommandAsync` before each control command is sent.
    /// </summary>
    private int _musicStateRevision;
    private MusicState? _latestMusicState;
    /// <summary>
    /// Channel that `_latestMusicState` belongs to; `AnnounceCurrentMusic` speaks only when this
    /// matches the joined channel.
    /// </summary>
    private string? _latestMusicChannel;
    /// <summary>
    /// Last music status text that was announced; `ShowMusicState` replaces the announcement only
    /// while this text is still the one shown.
    /// </summary>
    private string? _musicStatusText;
    private GlobalPushToTalkHook? _pushToTalk;
    private bool _assigningStudioRole;
    private bool _refreshingAudioDevices;
    private bool _refreshingChannels;
    private MemberViewModel? _selectedMember;
    private ChannelTreeViewModel? _browsedChannel;
    private ChannelTreeViewModel? _joinedChannel;
    private bool _closingPrivateChats;
    /// <summary>
    /// Channel that the `_raisedHands` snapshot belongs to; null means no snapshot, so the next
    /// update announces nothing.
    /// </summary>
    private string? _handStatusChannel;
    private DateTimeOffset _lastChannelTyping;
    private bool _connectionCueLost;
    private bool _podcastConsentDeclined;
    private bool _checkedForUpdate;

    private async void ForgotPassword_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The trusted-recovery entry must exist, and its username must match the typed one
            // after trimming, ignoring case; otherwise recovery is refused before any server call.
            var trust = await _trustedRecoveryStore.GetAsync();
            if (trust is null || !string.Equals(trust.Username, UsernameTextBox.Text.Trim(),
                StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "Use a computer where you previously signed in with Trust this computer for password recovery selected. Enter the same username here. A new or untrusted computer cannot reset the password.", "Password recovery");
                return;
            }
            using var dialog = new PasswordResetDialog(this, async password =>
            {
                // The stored trust secret and this device id go with the new password. If this
                // call throws, the stores below are left untouched.
                await _connection.RecoverPasswordAsync(new(trust.Username, _deviceId,
                    trust.Password, password));
                try
                {
                    // After a successful reset, the saved trust and credentials are cleared. File
                    // errors here are swallowed so a reset that already succeeded is not reported
                    // as failed.
                    _trustedRecoveryStore.Clear();
                    _credentialStore.Clear();
                }
                catch (Exception exception) when (exception is IOException
                    or UnauthorizedAccessException) { }
                PasswordInput.Clear();
            });
            dialog.ShowReset();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException or JsonException)
        {
            MessageBox.Show(this, "This computer's password recovery information could not be read. Use another trusted computer.", "Password recovery");
        }
    }

    private async void CheckAccountRequest_Click(object sender, RoutedEventArgs e) =>
        await CheckAccountNoticesAsync(explicitCheck: true);

    private async Task CheckAccountNoticesAsync(bool explicitCheck = false)
    {
        // Skips design previews and re-entry.
        if (_designPreview || _checkingAccountNotices) return;
        _checkingAccountNotices = true;
        try
        {
            // Once signed in there is no receipt to check. Only members with administration rights
            // refresh the pending registrations.
            if (_connection.IsAuthenticated)
            {
                if (HasAdministrationRights) await RefreshRegistrationsAsync();
                return;
            }
            // The receipt saved with an account request holds the secret used to ask for its
            // status.
            var receipt = await _registrationReceiptStore.GetAsync();
            if (receipt is null)
            {
                if (explicitCheck) MessageBox.Show(this,
                    "No account request is saved on this computer. If you requested an account elsewhere, contact an administrator or try signing in.",
                    "Account request");
                return;
            }
            var status = (await _connection.GetRegistrationStatusAsync(receipt.Password)).Status;
            // A pending request keeps its receipt, so later checks ask again; without an explicit
            // check this stays silent.
            if (status == "pending")
            {
                if (explicitCheck) MessageBox.Show(this, "Your account request is awaiting approval.",
                    "Account request");
                return;
            }
            // Only approval fills in the username; the message below shows for any final status,
            // even when the check was automatic.
            if (status == "approved") UsernameTextBox.Text = receipt.Username;
            MessageBox.Show(this, status == "approved"
                ? "Your account request was approved. You can now sign in."
                : status == "declined"
                    ? "Your account request was declined. Contact an administrator for help."
                    : "Your account request status is no longer available. Try signing in or contact an administrator.",
                "Account request", MessageBoxButton.OK, MessageBoxImage.Information);
            // Any non-pending status (approved, declined or unrecognised) ends the request, so the
            // receipt is removed.
            _registrationReceiptStore.Clear();
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException
            or IOException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException
            or JsonException or InvalidDataException)
        {
            // Failures are reported only when the user asked for the check; automatic checks fail
            // silently.
            if (explicitCheck) MessageBox.Show(this, "Account request status could not be checked. Try again later.", "Account request");
        }
        finally { _checkingAccountNotices = false; }
    }


    private bool AudioDeviceChoiceChanged()
    {
        var microphone = (MicrophoneList.SelectedItem as AudioDeviceViewModel)?.Id ?? _missingMicrophoneId;
        var speaker = (SpeakerList.SelectedItem as AudioDeviceViewModel)?.Id;
        // True only when a speaker is selected and either id differs from the saved one. For
        // example, saved microphone "A", an empty microphone list and `_missingMicrophoneId` "A"
        // give no microphone change.
        return speaker is not null && (_savedAudioDevices.MicrophoneId != microphone ||
            _savedAudioDevices.SpeakerId != speaker);
    }

    private void QueueSoundSettingsSave()
    {
        if (_voice is null || _applyingSoundSettings || _refreshingAudioDevices || _designPreview ||
            !_connection.IsAuthenticated) return;
        // Music volume applies at once: muted gives 0, otherwise the slider value divided by 100,
        // so 40 becomes 0.4. The disk write waits for the timer.
        _musicPlayer.Volume = MuteMusic.IsChecked == true ? 0f : (float)MusicVolume.Value / 100f;
        // Restarting the timer means a burst of changes produces a single save after the last one.
        _soundSettingsSaveTimer.Stop();
        _soundSettingsSaveTimer.Start();
    }
    private void RememberSoundSettings_Changed(object? sender, RoutedEventArgs e) => QueueSoundSettingsSave();
    private void PushToTalkKey_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_applyingSoundSettings) return;
        // Index 0 maps to F1 and index 11 to F12; no selection (-1) clamps to F1.
        _pushToTalk?.SetFunctionKey(Math.Clamp(PushToTalkKey.SelectedIndex + 1, 1, 12));
        QueueSoundSettingsSave();
    }
    private async Task SaveCurrentSoundSettingsAsync()
    {
        // The timer is stopped first so a direct save is not followed by a duplicate timed save.
        _soundSettingsSaveTimer.Stop();
        if (_voice is null || _designPreview || !_connection.IsAuthenticated || _applyingSoundSettings ||
            _audioSettingsTransition.IsChanging) return;
        try
        {
            _savedAudioDevices = CurrentSoundSettings();
            await _audioDeviceStore.SaveAsync(_savedAudioDevices);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            AudioDiagnosticLog.Write("Saving audio settings failed", exception);
            Announce("Audio settings could not be saved.", true);
        }
    }
    private async Task ChangeAudioSettingsAsync(Func<Task> apply)
    {
        try
        {
            await _audioSettingsTransition.ApplyAsync(async () =>
            {
                // The first delegate stops the monitor, the voice session and the music player
                // before `apply` switches devices.
                await _microphoneMonitor.StopAsync();
                await _voice.StopAsync();
                await _musicPlayer.DisposeAsync();
            }, async () =>
            {
                await apply();
                // Listening restarts only when a channel is joined and a speaker is selected.
                if (_joinedChannel is { } channel &&
                    SpeakerList.SelectedItem is AudioDeviceViewModel speaker)
                {
                    await _voice.StartListeningAsync(channel.Channel.Id, speaker.Id);
                }
            });
            // Clearing the failure flag lets `SyncMicrophoneAsync` try the new microphone again.
            _microphoneStartFailed = false;
            await SyncMicrophoneAsync();
            await SyncMicrophoneMonitorAsync();
            await RefreshMusicAsync();
        }
        catch (Exception exception) when (MicrophoneStartup.IsDeviceFailure(exception) ||
            exception is HttpRequestException)
        {
            AudioDiagnosticLog.Write("Audio settings change failed", exception);
            Announce("Audio settings could not be fully applied. Check your selected devices.", true);
        }
    }

    private async void ToggleRoomMusic_Click(object sender, RoutedEventArgs e) =>
        await RunMusicCommandAsync("toggle");

    private async Task ShowMemberAudioAsync(MemberViewModel member)
    {
        // Waits for the member's saved preferences to load before showing the dialog.
        await _selectedPreferenceRestore!;
        // If the selection changed during the wait, the dialog is not shown for a member who is no
        // longer selected.
        if (!ReferenceEquals(SelectedMember, member)) return;
        var dialog = new MemberAudioDialog(this, member);
        if (dialog.ShowDialog() != true) return;
        dialog.Apply(member);
        // The preference reaches the live voice session before it is saved, so it takes effect
        // even if the save fails.
        _voice.UpdatePreference(member.ToPreference());
        if (!_designPreview)
        {
            try { await _preferenceStore.SaveAsync(member.ToPreference()); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Announce("The personal audio setting could not be saved.", true);
                return;
            }
        }
        Announce("Audio settings saved for " + member.DisplayName + ".", true);
    }

    private async void HearYourself_Click(object? sender, RoutedEventArgs e)
    {
        _hearYourselfRequested = !_hearYourselfRequested;
        await SyncMicrophoneMonitorAsync();
        Announce(_microphoneMonitor.IsRunning ? "Hear yourself on." : "Hear yourself off.", true);
    }

    private async Task SyncMicrophoneMonitorAsync()
    {
        // The gate serialises start and stop, so rapid toggles cannot run two monitor changes at
        // once.
        await _monitorChangeGate.WaitAsync();
        try
        {
            if (!_hearYourselfRequested || _designPreview)
            {
                await _microphoneMonitor.StopAsync();
                return;
            }
            if (MicrophoneList.SelectedItem is not AudioDeviceViewModel microphone ||
                SpeakerList.SelectedItem is not AudioDeviceViewModel speaker)
            {
                _hearYourselfRequested = false;
                await _microphoneMonitor.StopAsync();
                Announce("Select a microphone and speaker first.", true);
                return;
            }
            // The monitor copies the voice session's gain, noise reduction and volume, so it
            // processes the microphone the same way.
            _microphoneMonitor.MicrophoneGain = _voice.MicrophoneGain;
            _microphoneMonitor.NoiseReduction = _voice.NoiseReduction;
            _microphoneMonitor.Volume = (float)_voice.Volume;
            await _microphoneMonitor.StartAsync(microphone.Id, speaker.Id);
        }
        catch (Exception exception) when (MicrophoneStartup.IsDeviceFailure(exception))
        {
            _hearYourselfRequested = false;
            AudioDiagnosticLog.Write("Hear yourself failed", exception);
            Announce("Hear yourself could not start. Check your audio devices.", true);
        }
        finally
        {
            // Runs on every path, including failures, so the toggle button and level display
            // always reflect the final requested state.
            HearYourselfButton.IsChecked = _hearYourselfRequested;
            if (!_hearYourselfRequested)
            {
                MicrophoneLevel.Value = 0;
                MicrophoneLevelText.Text = "Microphone level: not measuring";
            }
            // Released in `finally`, so an exception cannot leave the gate held.
            _monitorChangeGate.Release();
        }
    }

    private void Shortcuts_Click(object sender, RoutedEventArgs e) =>
        ShowInformation("Shortcuts", ShortcutText);

    /// <summary>
    /// The push-to-talk line uses the same clamp as `PushToTalkKey_Changed`; moderation lines are
    /// added only for members with administration rights.
    /// </summary>
    private string ShortcutText => string.Join(Environment.NewLine, new[]
    {
        "F1: Help.",
        "Ctrl+F1: Shortcuts.",
        $"F{Math.Clamp(PushToTalkKey.SelectedIndex + 1, 1, 12)} (hold): Push-to-talk.",
        "F10: Member menu.",
        "Shift+F10: Member menu.",
        "Enter: Join channel, open PM, or send message.",
        "Shift+Enter: New message line.",
        "Ctrl+U: Raise member volume by 1.",
        "Ctrl+D: Lower member volume by 1.",
        "Ctrl+Shift+M: Mute or unmute your microphone.",
        "Ctrl+Shift+P: Pause or resume room music.",
        "Ctrl+Shift+S: Stop room music.",
        "Ctrl+Shift+Page Up: Raise music volume by 5.",
        "Ctrl+Shift+Page Down: Lower music volume by 5.",
        "Escape: Close a dialog."
    }.Concat(HasAdministrationRights ? ModerationShortcutLines : []));

    /// <summary>
    /// Empty when no kick key is set, so neither moderation line is listed.
    /// </summary>
    private string[] ModerationShortcutLines =>
        _kickKey == Key.None ? []
        : [
            $"Ctrl+{_kickKey}: Kick selected member.",
            $"Ctrl+{_banKey}: Ban selected member."
        ];

    private async Task KickSelectedMemberAsync()
    {
        // Kicking needs a selected member and a browsed channel, because the boot is scoped to
        // that channel.
        if (ChannelBrowser.SelectedItem is not MemberViewModel member || _browsedChannel is not { } channel)
        { Announce("Select a member in a channel first.", true); return; }
        // Owners and the signed-in member cannot be kicked from the client.
        if (!HasAdministrationRights || member.Role == "owner" || member.MemberId == _connection.CurrentMember?.Id)
        { Announce("You cannot kick that member.", true); return; }
        await KickTargetMemberAsync(member, channel.Channel.Id);
    }

    private async Task BanSelectedMemberAsync()
    {
        // Banning is account-wide, so unlike kicking it needs no browsed channel.
        if (ChannelBrowser.SelectedItem is not MemberViewModel member)
        { Announce("Select a member in a channel first.", true); return; }
        if (!HasAdministrationRights || member.Role == "owner" || member.MemberId == _connection.CurrentMember?.Id)
        { Announce("You cannot ban that member.", true); return; }
        using var dialog = new BanDurationDialog(this, member.DisplayName, IsOwner);
        if (dialog.ShowBan()) await BanTargetMemberAsync(member, dialog.Duration);
    }

    private async Task KickTargetMemberAsync(MemberViewModel member, string channelId)
    {
        try
        {
            await _connection.BootMemberAsync(member.MemberId, channelId);
            Announce("Booted " + member.DisplayName + " from the channel.", true);
        }
        catch (HttpRequestException) { Announce("That person cannot be booted.", true); }
    }

    private async Task BanTargetMemberAsync(MemberViewModel member, string duration)
    {
        // A permanent ban needs the owner role and a Yes answer, with No as the default button.
        // Non-owners asking for a permanent ban return silently.
        if (duration == "permanent" && (!IsOwner || MessageBox.Show(this, "Permanently ban " + member.DisplayName + "?",
            "Permanent ban", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)) return;
        try { await _connection.BanMemberAsync(member.MemberId, duration); Announce("Banned " + member.DisplayName + ".", true); }
        catch (HttpRequestException) { Announce("That account cannot be banned with those permissions.", true); }
    }


    private Task RefreshMusicAsync() => RefreshMusicCoreAsync(false);
    private Task RefreshMusicNowAsync() => RefreshMusicCoreAsync(true);

    /// <summary>
    /// Example: paused, no current song and two queued songs gives the "queue stopped" message;
    /// paused with an empty queue gives "No song playing."
    /// </summary>
    private static string MusicStatus(MusicState state) =>
        state.Current is { } current
            ? "Music " + (state.Paused ? "paused" : "playing") + ": " + current.Title + "."
            : state.Paused && state.Queue.Count > 0
                ? "Music queue stopped. Use Pause / Resume to start it."
                : "No song playing.";

    private void ShowMusicState(MusicState state)
    {
        // Speaks only while the music status is still the visible announcement, so it never
        // replaces another message, and it skips repeats of the same text.
        if (_musicStatusText is null || StatusAnnouncement.Text != _musicStatusText) return;
        var next = MusicStatus(state);
        if (next == _musicStatusText) return;
        _musicStatusText = next;
        SpeakAnnouncement(next);
    }

    private void AnnounceCurrentMusic()
    {
        if (_latestMusicState is null || _latestMusicChannel != _joinedChannel?.Channel.Id) return;
        _musicStatusText = MusicStatus(_latestMusicState);
        Announce(_musicStatusText, true);
    }
    private async Task RunMusicCommandAsync(string action)
    {
        if (_joinedChannel is not { } channel) { Announce("Join a channel first.", true); return; }
        // Members without administration rights may only use these playback actions; any other
        // action needs administration.
        if (!HasAdministrationRights && action is not ("pause" or "resume" or "stop" or "toggle" or "skip"))
        { Announce("That playback action requires administration.", true); return; }
        try
        {
            // Toggle and stop first read the current state, because what they should do depends on
            // it.
            if (action is "toggle" or "stop")
            {
                var state = await _connection.GetMusicAsync(channel.Channel.Id);
                // The member may have switched channels during the await; the result is then
                // dropped.
                if (_joinedChannel?.Channel.Id != channel.Channel.Id) return;
                // Nothing to act on when no song is current. The exception is a toggle with a
                // paused, non-empty queue, which may resume it; for example, paused with three
                // queued songs resumes.
                if (state.Current is null && !(action == "toggle" && state.Paused && state.Queue.Count > 0))
                { _musicStatusText = MusicStatus(state); Announce(_musicStatusText, true); return; }
                // Toggle is turned into an explicit resume or pause before it is sent.
                if (action == "toggle") action = state.Paused ? "resume" : "pause";
            }
            _musicStateRevision++;
            await _connection.ControlMusicAsync(channel.Channel.Id, new(action, 0));
            await RefreshMusicNowAsync();
            // Announces only if the member is still in the channel the command targeted.
            if (_joinedChannel?.Channel.Id == channel.Channel.Id) AnnounceCurrentMusic();
        }
        catch (HttpRequestException)
        { Announce("Music control failed. Check your connection and permissions.", true); }
    }

    private async Task<bool> MusicShortcutAsync(Key key, ModifierKeys modifiers)
    {
        // Requires exactly Ctrl+Shift; any other modifier set leaves the key for other handlers.
        if (modifiers != (ModifierKeys.Control | ModifierKeys.Shift)) return false;
        if (key == Key.P) { await RunMusicCommandAsync("toggle"); return true; }
        if (key == Key.S) { await RunMusicCommandAsync("stop"); return true; }
        if (key is Key.PageUp or Key.PageDown)
        {
            // Steps of 5 are clamped to 0–100, so 98 plus 5 becomes 100.
            MusicVolume.Value = Math.Clamp(MusicVolume.Value + (key == Key.PageUp ? 5 : -5), 0d, 100d);
            Announce($"Music volume {(int)MusicVolume.Value} percent.", false);
            return true;
        }
        return false;
    }

    private void AnnounceRaisedHands(string channelId, IReadOnlyList<PodcastParticipant> people)
    {
        var raised = people.Where(static person => person.HandRaised).ToArray();
        // Announces only for studio managers and only when the previous snapshot was for this
        // channel, so the first update after joining does not list hands that were already raised.
        if (_canManageStudio && _handStatusChannel == channelId)
        {
            // Leaves out the signed-in member and anyone already raised in the previous snapshot.
            var newHands = raised
                .Where(person => person.MemberId != _connection.CurrentMember?.Id &&
                    !_raisedHands.Contains(person.MemberId)).Select(static person => person.Name).ToArray();
            if (newHands.Length > 0)
            {
                PlayCue("clap");
                Announce(newHands.Length == 1 ? newHands[0] + " raised their hand."
                    : string.Join(", ", newHands) + " raised their hands.", true);
            }
        }
        _handStatusChannel = channelId;
        // The snapshot is replaced on every call, so a hand that is lowered and raised again is
        // announced again.
        _raisedHands = raised.Select(static person => person.MemberId).ToHashSet();
    }

    private async void AssignStudioRole_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string role }) return;
        await AssignStudioRoleAsync(role);
    }

    private void UpdateStudioTabVisibility()
    {
        var isPodcast = _joinedChannel?.Channel.Kind == "podcast";
        // Leaving a podcast channel drops the snapshot, so returning starts fresh.
        if (!isPodcast) _handStatusChannel = null;
        // Selection moves to the chat tab before the studio tab is collapsed, so a hidden tab is
        // never left selected.
        if (!isPodcast && StudioTab.IsSelected) ChatTab.IsSelected = true;
        StudioTab.Visibility = isPodcast ? Visibility.Visible : Visibility.Collapsed;
    }

    private Task ApplyPodcastEntryConsentAsync(ChannelTreeViewModel channel, bool accepted)
    {
        // The declined flag is recorded before the server call, so it is set even if the request
        // fails.
        _podcastConsentDeclined = !accepted;
        return _connection.PodcastActionAsync(channel.Channel.Id,
            new(accepted ? "consent" : "withdraw", null, null, null));
    }
}
