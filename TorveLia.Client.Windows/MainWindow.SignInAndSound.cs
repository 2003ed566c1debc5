/*
 * Takes the main window from its first load through sign-in into the connected view, and keeps
 * sound controls and audio devices in step with the saved preferences. On load, a saved credential
 * can fill the sign-in form and raise the sign-in button's Click event, so automatic and manual
 * sign-in follow the same path. A successful sign-in loads channels and rosters, applies saved
 * sound settings, lists devices, opens the live connection and joins the first channel. The flags
 * _refreshingAudioDevices and _applyingSoundSettings are set while code fills controls, so the
 * selection and level handlers neither save nor re-apply during those updates.
 */
using System.Windows;
using System.Text.Json;
using System.Windows.Controls;
using TorveLia.Client.Core.Audio;
using TorveLia.Client.Windows.Audio;
using TorveLia.Client.Windows.Models;
using NAudio.CoreAudioApi;

namespace TorveLia.Client.Windows;

public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
{
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The flag lets the rest of the handler run once per window, even if Loaded is raised
        // again.
        if (_windowLoaded) return;
        _windowLoaded = true;
        if (!_designPreview)
        {
            _accountNoticeTimer.Start();
            await CheckAccountNoticesAsync();
        }
        // A design preview shows sample content and never touches stored credentials or the
        // server.
        if (_designPreview)
        {
            ShowDesignPreview();
            return;
        }

        try
        {
            // Starting with --no-auto-sign-in skips the credential store entirely and leaves the
            // form empty for manual entry.
            var savedCredential = Environment.GetCommandLineArgs().Contains("--no-auto-sign-in")
                ? null
                : await _credentialStore.GetAsync();
            if (savedCredential is not null)
            {
                UsernameTextBox.Text = savedCredential.Username;
                PasswordInput.Password = savedCredential.Password;
                // Ticking this matters: the sign-in handler clears the stored credential whenever
                // the box is unticked.
                RememberSignInCheckBox.IsChecked = true;
                // Sign-in ends recovery trust when this box is unticked, so trust saved for the same
                // username is kept. An unreadable trust file only leaves it unticked, as before.
                try
                {
                    // A missing trust record gives a null username, which never equals the saved
                    // one, so the box stays unticked; the comparison ignores case.
                    if (string.Equals((await _trustedRecoveryStore.GetAsync())?.Username, savedCredential.Username,
                        StringComparison.OrdinalIgnoreCase)) TrustRecoveryCheckBox.IsChecked = true;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                    or System.Security.Cryptography.CryptographicException or JsonException) { }
                Announce("Signing in automatically.");
                // Raising Click runs the button's handlers as a user click would, including the
                // field check and update check; the return skips focusing the username box.
                SignInButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                return;
            }
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException
            or JsonException)
        {
            // The unreadable credential is removed so later launches don't hit the same failure.
            _credentialStore.Clear();
            Announce("The saved sign-in could not be read and was removed. Enter your username and password.");
        }

        UsernameTextBox.Focus();
    }

    private async void SignInButton_Click(object sender, RoutedEventArgs e)
    {
        // SecurePassword.Length tests for an empty password without reading its text.
        if (string.IsNullOrWhiteSpace(UsernameTextBox.Text) || PasswordInput.SecurePassword.Length == 0)
        {
            Announce("Enter both username and password.");
            return;
        }

        // The handler is async void, so a second click while a login is awaited would otherwise
        // start another login.
        if (_signingIn || _connection.IsAuthenticated) return;
        _signingIn = true;
        SignInButton.IsEnabled = false;
        // The flag and button are restored here because the try/finally below has not been entered
        // yet.
        if (!await CheckForUpdateAsync())
        {
            _signingIn = false;
            SignInButton.IsEnabled = true;
            return;
        }
        Announce("Signing in.");
        var password = PasswordInput.Password;
        // The box is cleared before the request, so it is empty whatever the outcome; the local
        // copy is still needed to save the credential.
        PasswordInput.Clear();
        try
        {
            var result = await _connection.LoginAsync(
                UsernameTextBox.Text,
                password,
                _deviceId,
                DeviceNameTextBox.Text);

            if (!result.Succeeded)
            {
                Announce(result.Message);
                MessageBox.Show(this, result.Message, "Sign-in failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                PasswordInput.Focus();
                return;
            }

            // The remember choice is applied only after a successful login, so a failed attempt
            // leaves the stored credential unchanged.
            if (RememberSignInCheckBox.IsChecked == true)
                await _credentialStore.SaveAsync(UsernameTextBox.Text, password);
            else
                _credentialStore.Clear();
            if (TrustRecoveryCheckBox.IsChecked == true)
            {
                // Failing to create or store recovery trust only announces; the session continues.
                try
                {
                    var recovery = await _connection.TrustRecoveryAsync();
                    await _trustedRecoveryStore.SaveAsync(UsernameTextBox.Text, recovery.Token);
                }
                catch (Exception exception) when (exception is System.Net.Http.HttpRequestException
                    or IOException or System.Security.Cryptography.CryptographicException
                    or UnauthorizedAccessException or InvalidDataException)
                {
                    Announce("Signed in, but password recovery could not be saved on this computer.");
                }
            }
            else
            {
                _trustedRecoveryStore.Clear();
                await _connection.RemoveRecoveryTrustAsync();
            }
            // Rosters are fetched one channel at a time, so ten channels mean ten sequential
            // requests before the connected panel appears.
            Channels.Clear();
            ChannelTree.Clear();
            foreach (var channel in result.Channels)
            {
                Channels.Add(channel);
                var node = new ChannelTreeViewModel(channel);
                var roster = await _connection.GetChannelMembersAsync(channel.Id);
                foreach (var member in roster.Members)
                {
                    node.Members.Add(ToMemberViewModel(member));
                }
                ChannelTree.Add(node);
            }

            SignInPanel.Visibility = Visibility.Collapsed;
            _closingPrivateChats = false;
            _connectionCueLost = false;
            Messages.Clear();
            Activities.Clear();
            _activityIds.Clear();
            ConnectedPanel.Visibility = Visibility.Visible;
            // Saved preferences must load before RefreshAudioDevices, which falls back to their
            // device ids when nothing is selected yet.
            _savedAudioDevices = await _audioDeviceStore.GetAsync();
            ApplySoundControls(_savedAudioDevices);
            RefreshAudioDevices();
            await _connection.ConnectLiveAsync();
            foreach (var activity in await _connection.GetActivityAsync())
                AddActivity(activity, speak: false);
            _channelRefreshTimer.Start();
            _musicTimer.Start();

            // Bindings to these properties are refreshed now that sign-in has completed.
            OnPropertyChanged(nameof(HasAdministrationRights));
            OnPropertyChanged(nameof(IsOwner));

            await RefreshSessionsAsync();
            if (HasAdministrationRights)
                await RefreshAdminMembersAsync();
            try
            {
                _pushToTalk = new GlobalPushToTalkHook();
                // The saved key is clamped to F1–F12: a stored 0 becomes 1 and a stored 15 becomes
                // 12.
                _pushToTalk.SetFunctionKey(Math.Clamp(_savedAudioDevices.PushToTalkFunctionKey, 1, 12));
                _pushToTalk.StateChanged += PushToTalk_StateChanged;
            }
            catch (InvalidOperationException)
            {
                Announce("Connected, but Windows could not enable system-wide push-to-talk.");
            }

            // If no channels were returned, nothing is joined and the login message is announced
            // instead.
            if (ChannelTree.Count > 0)
            {
                ChannelTree[0].IsExpanded = true;
                await JoinChannelAsync(ChannelTree[0]);
            }
            else
            {
                Announce(result.Message);
            }

            ChannelBrowser.Focus();
            if (HasAdministrationRights && RegistrationList.Items.Count > 0)
                Announce($"{RegistrationList.Items.Count} account requests await approval in Account.");
        }
        catch (System.Net.Http.HttpRequestException)
        {
            Announce("The secure TorveLia development server could not be reached.");
        }
        catch (TaskCanceledException)
        {
            Announce("The sign-in request timed out.");
        }
        catch (Exception exception) when (exception is InvalidDataException or JsonException)
        {
            Announce("The server returned an invalid secure response.");
        }
        finally
        {
            // The finally block runs on every exit, including the early return after a refused
            // login, so the button is always re-enabled.
            password = string.Empty;
            _signingIn = false;
            SignInButton.IsEnabled = true;
        }
    }

    private void RefreshAudioDevices_Click(object sender, RoutedEventArgs e) => RefreshAudioDevices(announce: true);

    /// <summary>
    /// The microphone choice prefers the current selection, then a remembered missing device, then
    /// the saved id, and finally the system default capture device; the speaker prefers the current
    /// selection, then the saved id, then the first listed device.
    /// </summary>
    private void RefreshAudioDevices(bool announce = false)
    {
        try
        {
            // Clearing and refilling the lists changes their selection, which would otherwise run
            // AudioDeviceSelectionChanged and save a half-built state.
            _refreshingAudioDevices = true;
            var selectedMicrophoneId = (MicrophoneList.SelectedItem as AudioDeviceViewModel)?.Id
                ?? _missingMicrophoneId
                ?? _savedAudioDevices.MicrophoneId;
            var selectedSpeakerId = (SpeakerList.SelectedItem as AudioDeviceViewModel)?.Id
                ?? _savedAudioDevices.SpeakerId;
            Microphones.Clear();
            Speakers.Clear();
            foreach (var device in _audio.GetDevices(DataFlow.Capture))
                Microphones.Add(device);
            foreach (var device in _audio.GetDevices(DataFlow.Render))
                Speakers.Add(device);

            var effectiveMicrophoneId = selectedMicrophoneId
                ?? _audio.GetDefaultDeviceId(DataFlow.Capture);
            MicrophoneList.SelectedItem = Microphones.FirstOrDefault(item => item.Id == effectiveMicrophoneId);
            // If a saved microphone "A" is unplugged, no item matches, the list shows nothing and
            // "A" is kept here, so a later refresh reselects it once it returns.
            _missingMicrophoneId = MicrophoneList.SelectedItem is null ? selectedMicrophoneId : null;
            SpeakerList.SelectedItem = Speakers.FirstOrDefault(item => item.Id == selectedSpeakerId)
                ?? Speakers.FirstOrDefault();
            if (announce)
                Announce($"{Microphones.Count} microphones, {Speakers.Count} speakers.");
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            Announce("Windows audio devices could not be read.");
        }
        finally
        {
            _refreshingAudioDevices = false;
        }
    }

    private async void AudioDeviceSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes made by code during a refresh or preview are ignored, and nothing is
        // saved unless the device choice really changed.
        if (_refreshingAudioDevices || _designPreview || !AudioDeviceChoiceChanged()) return;
        await ChangeAudioSettingsAsync(async () =>
        {
            // A real microphone selection replaces any remembered missing one.
            if (MicrophoneList.SelectedItem is AudioDeviceViewModel) _missingMicrophoneId = null;
            _savedAudioDevices = CurrentSoundSettings();
            await _audioDeviceStore.SaveAsync(_savedAudioDevices);
        });
    }

    /// <summary>
    /// Values go in the constructor's positional order; PushToTalkKey index 0 means F1, hence +1,
    /// and MicrophoneMode index 1 means open microphone. Slider values are truncated to whole
    /// numbers.
    /// </summary>
    private AudioDevicePreference CurrentSoundSettings() => new(
        (MicrophoneList.SelectedItem as AudioDeviceViewModel)?.Id ?? _missingMicrophoneId,
        (SpeakerList.SelectedItem as AudioDeviceViewModel)?.Id,
        (int)VoiceVolume.Value,
        (int)MusicVolume.Value,
        MuteMusic.IsChecked == true,
        PushToTalkKey.SelectedIndex + 1,
        MicrophoneMode.SelectedIndex == 1,
        MuteMicrophone.IsChecked == true,
        (int)MicrophoneVolume.Value,
        NoiseReduction.SelectedIndex,
        NotificationSounds.IsChecked == true,
        TypingSounds.IsChecked == true,
        (int)NotificationVolume.Value,
        AnnounceTracks.IsChecked == true);

    /// <summary>
    /// Stored values are clamped before use: noise reduction 0–2, voice and microphone 0–200, music
    /// and notification 0–100; a voice value of 150 gives _voice.Volume 1.5.
    /// </summary>
    private void ApplySoundControls(AudioDevicePreference settings)
    {
        _applyingSoundSettings = true;
        NoiseReduction.SelectedIndex = Math.Clamp(settings.NoiseReduction, 0, 2);
        NotificationSounds.IsChecked = settings.NotificationSounds;
        TypingSounds.IsChecked = settings.TypingSounds;
        AnnounceTracks.IsChecked = settings.AnnounceTracks;
        NotificationVolume.Value = Math.Clamp(settings.NotificationVolume, 0, 100);
        _voice.NoiseReduction = NoiseReduction.SelectedIndex;
        MicrophoneMode.SelectedIndex = settings.OpenMicrophone ? 1 : 0;
        MuteMicrophone.IsChecked = settings.MicrophoneMuted;
        VoiceVolume.Value = Math.Clamp(settings.VoiceVolume, 0, 200);
        MicrophoneVolume.Value = Math.Clamp(settings.MicrophoneVolume, 0, 200);
        MusicVolume.Value = Math.Clamp(settings.MusicVolume, 0, 100);
        MuteMusic.IsChecked = settings.MusicMuted;
        PushToTalkKey.SelectedIndex = Math.Clamp(settings.PushToTalkFunctionKey, 1, 12) - 1;
        _voice.Volume = VoiceVolume.Value / 100d;
        _voice.MicrophoneGain = MicrophoneVolume.Value / 100d;
        // Before the push-to-talk hook exists, as at sign-in, this does nothing; the hook gets its
        // key when it is created.
        _pushToTalk?.SetFunctionKey(PushToTalkKey.SelectedIndex + 1);
        _applyingSoundSettings = false;
    }

    private void SoundLevel_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Returns while controls or the voice object are still null, and while ApplySoundControls
        // is setting values, so loaded settings are not immediately saved back.
        if (_voice is null || _applyingSoundSettings || MicrophoneVolume is null || VoiceVolume is null) return;
        _voice.Volume = VoiceVolume.Value / 100d;
        _voice.MicrophoneGain = MicrophoneVolume.Value / 100d;
        // The microphone monitor mirrors the voice gain and volume so a test monitor sounds like
        // the call.
        _microphoneMonitor.MicrophoneGain = _voice.MicrophoneGain;
        _microphoneMonitor.Volume = (float)_voice.Volume;
        QueueSoundSettingsSave();
    }

    private void NoiseReduction_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_voice is null || _applyingSoundSettings) return;
        _voice.NoiseReduction = NoiseReduction.SelectedIndex;
        _microphoneMonitor.NoiseReduction = _voice.NoiseReduction;
        QueueSoundSettingsSave();
    }

    private bool CanPlayCue(string cue)
    {
        // The "typing" cue follows the typing-sounds box and every other cue the notification box;
        // a volume of zero or no selected speaker also blocks playback.
        var enabled = !_designPreview && (
            (cue == "typing" ? TypingSounds.IsChecked : NotificationSounds.IsChecked) == true)
            && NotificationVolume.Value > 0;
        return enabled && SpeakerList.SelectedItem is AudioDeviceViewModel;
    }

    /// <summary>
    /// The task is discarded so callers can play a cue without awaiting it.
    /// </summary>
    private void PlayCue(string cue) => _ = PlayCueAsync(cue);
    private Task PlayCueAsync(string cue, bool suppressAfterDirectMessage = true) => CanPlayCue(cue)
        && SpeakerList.SelectedItem is AudioDeviceViewModel speaker
            ? _notificationAudio.PlayAsync(cue, speaker.Id, (float)NotificationVolume.Value / 100,
                suppressAfterDirectMessage)
            : Task.CompletedTask;

    private void NotificationSounds_Changed(object sender, RoutedEventArgs e)
    {
        // Unticking also stops a cue that is already playing.
        if (NotificationSounds.IsChecked != true) _notificationAudio.Stop();
        QueueSoundSettingsSave();
    }

    private void PreviewNotification_Click(object sender, RoutedEventArgs e) => PlayCue("chat");

    private async void People_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The preview lists every tree member as online, plus one offline sample entry.
            IReadOnlyList<TorveLia.Protocol.V1.MemberSummary> people = _designPreview
                ? [.. ChannelTree.SelectMany(channel => channel.Members).Select(member =>
                    new TorveLia.Protocol.V1.MemberSummary(member.MemberId, member.DisplayName,
                        "member", "online")),
                    new TorveLia.Protocol.V1.MemberSummary(
                        "preview-offline", "Sam", "member", "offline")]
                : await _connection.GetPeopleAsync();
            using var dialog = new PeopleDialog(this,
                people.Where(member => member.Id != _connection.CurrentMember?.Id));
            dialog.ShowPeople();
            if (dialog.SelectedPerson is { } person)
                OpenPrivateConversation(person.Id, person.DisplayName, true).FocusReply();
        }
        catch (System.Net.Http.HttpRequestException)
        {
            Announce("The people list could not be loaded.");
        }
    }

    private async void ChannelTyping_Changed(object sender, TextChangedEventArgs e)
    {
        // At most one typing notice is sent per three seconds, and none for blank text.
        if (_designPreview || !_connection.IsAuthenticated || string.IsNullOrWhiteSpace(MessageInput.Text)
            || DateTimeOffset.UtcNow - _lastChannelTyping < TimeSpan.FromSeconds(3)) return;
        // The time is recorded before sending, so a failed notice still waits out the three
        // seconds.
        _lastChannelTyping = DateTimeOffset.UtcNow;
        // Typing notices are best-effort; listed failures are ignored.
        try { await _connection.NotifyTypingAsync(); }
        catch (Exception exception) when (exception is InvalidOperationException or
            System.Net.Http.HttpRequestException or IOException or Microsoft.AspNetCore.SignalR.HubException) { }
    }

    /// <summary>
    /// Roles other than audience and guest are returned unchanged.
    /// </summary>
    private static string RoleName(string role) => role switch
    {
        "audience" => "listener",
        "guest" => "speaker",
        _ => role
    };
}
