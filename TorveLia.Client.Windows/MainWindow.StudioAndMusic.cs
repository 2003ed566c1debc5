/*
 * Runs the podcast studio and shared music panels of the main window. It fetches podcast and music
 * state from the server, mirrors it into the controls, and sends user actions back. Each panel's
 * refreshes pass through a gate and a revision counter. A refresh that is not forced is skipped
 * while another one holds the gate. A finished refresh is dropped if the joined channel changed,
 * or if an action raised the revision while the request was in flight. Starting a recording under
 * push-to-talk can switch to open microphone for a while; RestoreRecordingMicrophone switches it
 * back when recording stops, speaking rights are lost, or the start fails.
 */
using System.Buffers;
using NAudio.Wave;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Button = System.Windows.Controls.Button;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Keyboard = System.Windows.Input.Keyboard;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Path = System.IO.Path;
using SystemSounds = System.Media.SystemSounds;
using TorveLia.Client.Windows.Models;
using TorveLia.Protocol.V1;

namespace TorveLia.Client.Windows;

public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// With force set, the call waits its turn at the gate. Otherwise it returns at once when
    /// another studio refresh is running. State from a request that started before the latest
    /// action is thrown away.
    /// </summary>
    private async Task RefreshStudioAsync(bool force = false)
    {
        if (_designPreview) return;
        // In a channel that is not a podcast, the studio panel is cleared and disabled, and the
        // gate is never taken.
        if (_joinedChannel?.Channel.Kind != "podcast")
        {
            StudioStatus.Text = "Join a podcast channel."; StudioControls.IsEnabled = false; StudioPeople.ItemsSource = null; return;
        }
        var channelId = _joinedChannel.Channel.Id;
        if (force) await _studioRefreshGate.WaitAsync();
        if (!force && !await _studioRefreshGate.WaitAsync(0)) return;
        // The revision is read before the request. RunStudioActionAsync raises it before sending
        // an action, so an older poll that returns afterwards fails the check below. The return
        // there still releases the gate through finally.
        var revision = _studioStateRevision;
        try
        {
            var state = await _connection.GetPodcastAsync(channelId);
            if (_joinedChannel?.Channel.Id != channelId || revision != _studioStateRevision) return;
            _latestStudioState = state;
            _currentRecordingId = state.RecordingId;
            StudioControls.IsEnabled = true;
            var self = state.Participants.FirstOrDefault(p => p.MemberId == _connection.CurrentMember?.Id);
            // A withdrawal made in this client overrides the server's consent flag, so the toggle
            // shows no consent even while the server still reports it.
            var consented = self?.Consented == true && !_podcastConsentDeclined;
            // Audience members never broadcast, even after giving consent.
            var mayBroadcast = consented && self?.Role != "audience";
            // The microphone failure flag is cleared only when speaking rights are newly gained,
            // so each new grant gets a fresh start attempt.
            if (mayBroadcast && !_podcastMaySpeak) _microphoneStartFailed = false;
            _podcastMaySpeak = mayBroadcast;
            _canManageStudio = HasAdministrationRights || self?.Role is "host" or "co-host" or "producer";
            AnnounceRaisedHands(channelId, state.Participants);
            ConsentToggle.IsChecked = consented;
            ConsentToggle.Content = consented ? "Withdraw consent" : "Consent to recording";
            HandToggle.IsChecked = self?.HandRaised ?? false;
            HandToggle.Content = self?.HandRaised == true ? "Lower hand" : "Raise hand";
            // _studioWasRecording is null until the first successful refresh.
            if (_studioWasRecording != state.Recording)
            {
                // On the first refresh, a stopped recording is only stored and not announced,
                // while one already running is announced. null to false stays silent; null to true
                // says "started".
                if (_studioWasRecording.HasValue || state.Recording)
                {
                    Announce(state.Recording ? "Podcast recording started." : "Podcast recording stopped.", true);
                    if (state.Recording) { if (!_designPreview && NotificationSounds.IsChecked == true) SystemSounds.Asterisk.Play(); }
                    else { PlayCue("stop"); RestoreRecordingMicrophone(); }
                }
                _studioWasRecording = state.Recording;
            }
            // The doubled backslash leaves an escaped colon in the TimeSpan format, so 3725
            // seconds shows as 01:02:05.
            StudioStatus.Text = state.Recording ? $"Recording {(state.Paused ? "paused" : "active")}, {TimeSpan.FromSeconds(state.ElapsedSeconds):hh\\:mm\\:ss}" : "Recording stopped.";
            if (state.Recording && !state.Paused && _podcastMaySpeak)
            {
                StudioStatus.Text += self?.AudioCaptured == true ? ". Your microphone audio is being captured." : ". No audio received from your microphone yet.";
                // This warning fires at most once per recording id, and only after 3 seconds
                // without captured audio. Push-to-talk key index 0 is named F1.
                if (state.ElapsedSeconds >= 3 && self?.AudioCaptured != true && _audioWarningRecordingId != state.RecordingId)
                {
                    _audioWarningRecordingId = state.RecordingId;
                    Announce(MicrophoneMode.SelectedIndex == 0 ? $"No microphone audio captured. Hold F{PushToTalkKey.SelectedIndex + 1} to speak, or choose Open microphone in Audio." : "No microphone audio captured. Check your selected microphone and input level in Audio.", true);
                }
            }
            // Losing speaking rights undoes any open microphone switched on just for a recording.
            if (!_podcastMaySpeak) RestoreRecordingMicrophone();
            // The selection is remembered by member id, so it survives the list being rebuilt with
            // new wrapper objects.
            var selected = (StudioPeople.SelectedItem as StudioPerson)?.Participant.MemberId;
            var people = state.Participants.Select(p => new StudioPerson(p)).ToArray();
            // The list is rebuilt only when the new sequence does not compare equal to the one
            // shown.
            if (!StudioPeople.Items.Cast<StudioPerson>().SequenceEqual(people))
            {
                StudioPeople.ItemsSource = people;
                StudioPeople.SelectedItem = StudioPeople.Items.Cast<StudioPerson>().FirstOrDefault(p => p.Participant.MemberId == selected);
            }
            StudioPeople.IsEnabled = people.Length > 0;
            // Role controls appear only when someone is selected and the current member may manage
            // the studio.
            StudioRoleControls.Visibility = StudioPeople.SelectedItem is StudioPerson && _canManageStudio ? Visibility.Visible : Visibility.Collapsed;
            // Saved recordings are fetched only for members with administration rights; for others
            // the list is left as it was.
            if (HasAdministrationRights)
            {
                // The selection is remembered by recording id, in the same way as the people list.
                var recordingId = (RecordingsList.SelectedItem as SavedRecording)?.Recording.Id;
                var recordings = (await _connection.GetRecordingsAsync(channelId)).Select(r => new SavedRecording(r)).ToArray();
                // After this second await only the channel is checked, not the revision.
                if (_joinedChannel?.Channel.Id != channelId) return;
                if (!RecordingsList.Items.Cast<SavedRecording>().SequenceEqual(recordings))
                {
                    RecordingsList.ItemsSource = recordings;
                    RecordingsList.SelectedItem = RecordingsList.Items.Cast<SavedRecording>().FirstOrDefault(r => r.Recording.Id == recordingId);
                    // The count text changes only when the list changes, so an unchanged list
                    // keeps its download status message.
                    RecordingsStatus.Text = recordings.Length > 0 ? $"{recordings.Length} saved recording{(recordings.Length == 1 ? "" : "s")}." : "No saved recordings.";
                }
                RecordingsList.IsEnabled = recordings.Length > 0;
            }
        }
        catch (HttpRequestException) { StudioStatus.Text = "Studio status is unavailable."; }
        finally { _studioRefreshGate.Release(); }
    }
    /// <summary>
    /// This guard covers the handler running before StudioRoleControls exists.
    /// </summary>
    private void StudioPeople_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (StudioRoleControls is null) return;
        StudioRoleControls.Visibility = StudioPeople.SelectedItem is StudioPerson && _canManageStudio ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// IsChecked has already flipped by the time Click runs, so checked means the user is asking to
    /// consent.
    /// </summary>
    private async void ConsentToggle_Click(object sender, RoutedEventArgs e) => await RunStudioActionAsync(ConsentToggle.IsChecked == true ? "consent" : "withdraw");
    private async void HandToggle_Click(object sender, RoutedEventArgs e) => await RunStudioActionAsync("hand");
    /// <summary>
    /// The button's Tag holds the action name that is sent to the server.
    /// </summary>
    private async void StudioAction_Click(object sender, RoutedEventArgs e) { if (sender is Button button) await RunStudioActionAsync(button.Tag.ToString()!); }
    /// <summary>
    /// Sends one studio action, forces a refresh, resyncs the microphone and announces the result.
    /// HTTP failures are announced with the server's message after a refresh that does not wait for
    /// the gate.
    /// </summary>
    private async Task RunStudioActionAsync(string action)
    {
        if (_joinedChannel?.Channel.Kind != "podcast") { Announce("Join a podcast channel first.", true); return; }
        try
        {
            // The muted and microphone mode checks apply only to members allowed to speak. Other
            // members' start requests are sent directly.
            if (action == "start" && _podcastMaySpeak)
            {
                if (MuteMicrophone.IsChecked == true) { Announce("Your microphone is muted. Unmute it before starting your recording.", true); return; }
                if (MicrophoneMode.SelectedIndex == 0)
                {
                    // Cancel is the default. Yes switches to open microphone and marks the switch
                    // as temporary. No keeps push-to-talk.
                    var answer = MessageBox.Show(this, $"Use an open microphone for this recording? Choose No to keep push-to-talk and hold F{PushToTalkKey.SelectedIndex + 1} while speaking.", "Recording microphone", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);
                    if (answer == MessageBoxResult.Cancel) return;
                    if (answer == MessageBoxResult.Yes) { _recordingOpenMicrophone = true; MicrophoneMode.SelectedIndex = 1; }
                }
                await SyncMicrophoneAsync();
                // The start is abandoned if open microphone is selected but the voice link is not
                // transmitting after the sync. Any temporary switch is reverted first.
                if (MicrophoneMode.SelectedIndex == 1 && !_voice.IsTransmitting) { RestoreRecordingMicrophone(); return; }
            }
            // The current recording id is captured before the refresh overwrites it, so the stop
            // message can look up that recording afterwards.
            var stoppingId = _currentRecordingId;
            // Only consent and withdraw change the local decline flag. A hand or marker action
            // leaves it alone.
            if (action is "consent" or "withdraw") _podcastConsentDeclined = action == "withdraw";
            // Raising the revision before sending makes any poll already in flight discard its
            // pre-action state.
            _studioStateRevision++;
            // The marker text is sent with every action, not only with marker.
            await _connection.PodcastActionAsync(_joinedChannel.Channel.Id, new PodcastAction(action, null, null, StudioMarker.Text));
            await RefreshStudioAsync(true);
            // The failure flag is cleared so the following sync makes a new microphone attempt.
            _microphoneStartFailed = false;
            await SyncMicrophoneAsync();
            // The stop message depends on the saved recordings list, which only administrators'
            // refreshes fill. For others it falls back to "Recording stopped.". Any other action
            // is read out as "Recording " followed by the action name.
            Announce(action switch
            {
                "consent" => "Consent given.", "withdraw" => "Consent withdrawn. You are now listening.",
                "hand" => HandToggle.IsChecked == true ? "Hand raised." : "Hand lowered.",
                "marker" => "Marker added.", "stop" => stoppingId is not null && RecordingsList.Items.Cast<SavedRecording>().FirstOrDefault(r => r.Recording.Id == stoppingId) is { } stopped ? (stopped.Recording.AudioTracks > 0 ? "Recording saved on the server." : "Recording stopped. No audio was captured.") : "Recording stopped.",
                _ => "Recording " + action + "."
            }, true);
        }
        catch (HttpRequestException ex)
        {
            // A failed start reverts the temporary open microphone. The refresh that follows is
            // not forced, so it is skipped if a poll is running.
            if (action == "start") RestoreRecordingMicrophone();
            await RefreshStudioAsync();
            Announce(ex.Message, true);
        }
    }
    /// <summary>
    /// This undoes only a switch made for a recording. If the user has already left open
    /// microphone, just the flag is cleared.
    /// </summary>
    private void RestoreRecordingMicrophone()
    {
        if (!_recordingOpenMicrophone) return;
        _recordingOpenMicrophone = false;
        if (MicrophoneMode.SelectedIndex == 1) MicrophoneMode.SelectedIndex = 0;
    }
    private async void DownloadRecording_Click(object sender, RoutedEventArgs e)
    {
        if (_joinedChannel is not { } channel || RecordingsList.SelectedItem is not SavedRecording recording) return;
        // A recording with zero audio tracks is never offered for download.
        if (recording.Recording.AudioTracks == 0) { Announce("No audio was captured in this recording. There is no audio to download.", true); return; }
        // The suggested file name is built from the recording's local creation time, down to the
        // minute.
        var picker = new Microsoft.Win32.SaveFileDialog { Filter = "Podcast archive|*.zip", FileName = $"Podcast-{recording.Recording.CreatedAt.LocalDateTime:yyyy-MM-dd-HHmm}.zip" };
        if (picker.ShowDialog(this) != true) return;
        // The status line shows the chosen path only after the download call returns.
        try { await _connection.DownloadRecordingAsync(channel.Channel.Id, recording.Recording.Id, picker.FileName); RecordingsStatus.Text = "Downloaded to " + picker.FileName; Announce("Recording downloaded.", true); }
        catch (Exception ex) when (ex is IOException or HttpRequestException) { Announce("Recording download failed.", true); }
    }
    private async void SendProduction_Click(object sender, RoutedEventArgs e)
    {
        if (_joinedChannel?.Channel.Kind != "podcast") return;
        // The input is cleared only on success. Any HTTP failure is reported as a role
        // restriction.
        try { await _connection.SendProductionMessageAsync(_joinedChannel.Channel.Id, ProductionInput.Text); ProductionInput.Clear(); }
        catch (HttpRequestException) { Announce("Production messages are available to hosts, co-hosts, and producers.", true); }
    }
    /// <summary>
    /// As in the chat box, plain Enter sends and Shift+Enter is let through for a new line.
    /// </summary>
    private void ProductionInput_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) { e.Handled = true; SendProduction_Click(sender, e); } }
    private async void DeleteRecording_Click(object sender, RoutedEventArgs e)
    {
        if (_joinedChannel is not { } channel || RecordingsList.SelectedItem is not SavedRecording recording) return;
        // Nothing is sent unless the user answers Yes.
        if (MessageBox.Show(this, "Permanently delete this recording?", "Delete recording", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // The refresh after deletion is not forced, so the list may update on a later poll.
        try { await _connection.DeleteRecordingAsync(channel.Channel.Id, recording.Recording.Id); await RefreshStudioAsync(); Announce("Recording deleted.", true); }
        catch (HttpRequestException) { Announce("The recording could not be deleted.", true); }
    }
    /// <summary>
    /// Skipped during audio device changes, in design preview, and before sign-in. Like the studio
    /// refresh, it drops results once the channel or revision has changed.
    /// </summary>
    private async Task RefreshMusicCoreAsync(bool force)
    {
        if (_designPreview || _audioSettingsTransition.IsChanging || !_connection.IsAuthenticated) return;
        // Without force, a synchronous zero-timeout wait either takes the gate or skips this
        // refresh.
        if (force) await _musicRefreshGate.WaitAsync(); else if (!_musicRefreshGate.Wait(0)) return;
        var revision = _musicStateRevision;
        try
        {
            var channel = _joinedChannel;
            // Leaving all channels disposes the music player. The gate is still released by
            // finally.
            if (channel is null) { await _musicPlayer.DisposeAsync(); return; }
            var state = await _connection.GetMusicAsync(channel.Channel.Id);
            // The conditions are checked again after the await, because the channel or audio
            // settings may have changed while waiting.
            if (_audioSettingsTransition.IsChanging || revision != _musicStateRevision || _joinedChannel?.Channel.Id != channel.Channel.Id) return;
            _latestMusicState = state;
            _latestMusicChannel = channel.Channel.Id;
            ShowMusicState(state);
            RandomMusic.IsChecked = state.RandomPlayback;
            var selection = (MusicQueueList.SelectedItem as QueuedSong)?.Track.Id;
            var songs = state.Queue.Select(track => new QueuedSong(track)).ToArray();
            if (!MusicQueueList.Items.Cast<QueuedSong>().SequenceEqual(songs))
            {
                MusicQueueList.ItemsSource = songs;
                // The selection is restored by track id after the queue is rebuilt.
                MusicQueueList.SelectedItem = songs.FirstOrDefault(t => t.Track.Id == selection);
            }
            NowPlayingText.Text = state.Current is null ? MusicStatus(state) : $"{state.Current.Title}, added by {state.Current.RequestedByName}, {(state.Paused ? "paused" : "playing")}, {TimeSpan.FromSeconds(state.PositionSeconds):mm\\:ss}";
            // The slider's 0 to 100 range maps to 0 to 1, so 75 gives 0.75. Mute forces 0.
            _musicPlayer.Volume = MuteMusic.IsChecked == true ? 0 : (float)(MusicVolume.Value / 100);
            // Playback is synchronized only when a speaker is selected, and the work runs on the
            // thread pool. Its listed exception types land in the catch below.
            if (SpeakerList.SelectedItem is AudioDeviceViewModel speaker)
                await Task.Run(() => _musicPlayer.SynchronizeAsync(_connection, channel.Channel.Id, speaker.Id, state));
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            NowPlayingText.Text = "Music is temporarily unavailable.";
        }
        finally
        {
            _musicRefreshGate.Release();
        }
    }
    private async void AddSongs_Click(object sender, RoutedEventArgs e)
    {
        if (_joinedChannel is not { } channel) { Announce("Join a channel first.", true); return; }
        int remaining;
        try
        {
            var state = await _connection.GetMusicAsync(channel.Channel.Id);
            // A member may have 10 songs queued and the room 60. With 4 of your own among 57
            // queued, min(6, 3) gives 3. The result is clamped at zero.
            remaining = Math.Max(0, Math.Min(10 - state.Queue.Count(t => t.RequestedById == _connection.CurrentMember?.Id), 60 - state.Queue.Count));
        }
        catch (HttpRequestException) { Announce("The music queue could not be checked.", true); return; }
        if (remaining == 0) { Announce("The request queue is full. Clear waiting songs before adding more.", true); return; }
        var picker = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Filter = "Audio files|*.mp3;*.wav;*.flac;*.ogg;*.m4a;*.aac;*.opus|All files|*.*" };
        if (picker.ShowDialog(this) != true) return;
        // Files beyond the remaining count are dropped without being uploaded.
        if (picker.FileNames.Length > remaining) Announce($"Only the first {remaining} files will be added to stay within the queue limit.", true);
        foreach (var file in picker.FileNames.Take(remaining))
        {
            try { Announce("Uploading " + Path.GetFileName(file) + ".", true); await _connection.UploadSongAsync(channel.Channel.Id, file); Announce("Added " + Path.GetFileName(file) + " to the music queue.", true); }
            catch (Exception ex) when (ex is HttpRequestException or IOException)
            {
                // A BadRequest error shows the server's own message. Other failures get a generic
                // text.
                Announce(ex is HttpRequestException { StatusCode: System.Net.HttpStatusCode.BadRequest } ? ex.Message : "Could not upload " + Path.GetFileName(file) + ". Check the file and queue limits.", true);
                // A full queue or full music storage ends the loop, since later files would fail
                // the same way. Other failures move on to the next file.
                if (ex is HttpRequestException { StatusCode: System.Net.HttpStatusCode.BadRequest } && (ex.Message.StartsWith("The queue is full") || ex.Message.StartsWith("Music storage is full"))) break;
            }
        }
        // The view is refreshed after the loop, even if every upload failed.
        await RefreshMusicAsync();
    }
    private async void ClearMyMusic_Click(object sender, RoutedEventArgs e)
    {
        if (_joinedChannel is not { } channel) return;
        // No is the default answer.
        if (MessageBox.Show(this, "Remove all your waiting songs? The playing song will continue.", "Clear my waiting songs", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        try { await _connection.ClearMyMusicAsync(channel.Channel.Id); await RefreshMusicAsync(); Announce("Your waiting songs were cleared.", true); }
        catch (HttpRequestException) { Announce("Your waiting songs could not be cleared.", true); }
    }
    private async void ShuffleMyMusic_Click(object sender, RoutedEventArgs e)
    {
        if (_joinedChannel is not { } channel) return;
        try { await _connection.ShuffleMyMusicAsync(channel.Channel.Id); await RefreshMusicAsync(); Announce("Your waiting songs were shuffled.", true); }
        catch (HttpRequestException) { Announce("Your waiting songs could not be shuffled.", true); }
    }
    private async void RandomMusic_Click(object sender, RoutedEventArgs e)
    {
        if (_joinedChannel is not { } channel) return;
        // IsChecked has already flipped, so it holds the state the user is asking for. It is sent
        // as 1 or 0.
        var enabled = RandomMusic.IsChecked == true;
        try
        {
            await _connection.ControlMusicAsync(channel.Channel.Id, new MusicControl("random", enabled ? 1 : 0));
            await RefreshMusicAsync();
            Announce(enabled ? "Random request order on." : "Random request order off.", true);
        }
        catch (HttpRequestException) { await RefreshMusicAsync(); Announce("Only administration can change random playback for the room.", true); }
    }
    private async void RemoveSong_Click(object sender, RoutedEventArgs e)
    {
        // The same prompt is used when no channel is joined.
        if (_joinedChannel is not { } channel || MusicQueueList.SelectedItem is not QueuedSong song) { Announce("Select a queued song first.", true); return; }
        try { await _connection.RemoveSongAsync(channel.Channel.Id, song.Track.Id); await RefreshMusicAsync(); Announce("Removed " + song.Track.Title + " from the queue.", true); }
        catch (HttpRequestException) { Announce("You can only remove your own waiting songs unless you are an administrator.", true); }
    }
    private async void MoveSong_Click(object sender, RoutedEventArgs e)
    {
        if (_joinedChannel is not { } channel || MusicQueueList.SelectedItem is not QueuedSong song || sender is not Button { Tag: { } position }) return;
        // The target position comes from the clicked button's Tag.
        try { await _connection.MoveSongAsync(channel.Channel.Id, song.Track.Id, int.Parse(position.ToString()!)); await RefreshMusicAsync(); Announce("Reordered " + song.Track.Title + ".", true); }
        catch (HttpRequestException) { Announce("Only your own waiting songs can be reordered.", true); }
    }
    private async void SeekMusic_Click(object sender, RoutedEventArgs e)
    {
        // Text that does not parse, and NaN or infinite values, are ignored without any message.
        if (_joinedChannel is not { } channel || !double.TryParse(SeekSeconds.Text, out var seconds) || !double.IsFinite(seconds)) return;
        try { await _connection.ControlMusicAsync(channel.Channel.Id, new MusicControl("seek", seconds)); await RefreshMusicAsync(); Announce($"Music position set to {seconds} seconds.", true); }
        catch (HttpRequestException) { Announce("The song could not be repositioned.", true); }
    }
    private async void MusicControl_Click(object sender, RoutedEventArgs e) { if (sender is Button { Tag: not null } button) await RunMusicCommandAsync(button.Tag.ToString()!); }

    /// <summary>
    /// ToString returns Label, so list controls show the text followed by the local short time.
    /// </summary>
    public sealed record ActivityItem(DateTimeOffset At, string Text)
    {
        public string Label => $"{Text}, {At.ToLocalTime():t}";

        public override string ToString() => Label;
    }

    private sealed record QueuedSong(MusicTrack Track)
    {
        public string Label => Track.Title + ", added by " + Track.RequestedByName;

        public override string ToString() => Label;
    }

    private sealed record StudioPerson(PodcastParticipant Participant)
    {
        /// <summary>
        /// "awaiting consent" is added only for participants without consent who are not in the
        /// audience. A host without consent whose hand is up reads "Name, role, awaiting consent,
        /// hand raised".
        /// </summary>
        public string Label => $"{Participant.Name}, {RoleName(Participant.Role)}{(!Participant.Consented && Participant.Role != "audience" ? ", awaiting consent" : "")}{(Participant.HandRaised ? ", hand raised" : "")}";

        public override string ToString() => Label;
    }

    private sealed record SavedRecording(RecordingSummary Recording)
    {
        /// <summary>
        /// Recordings with zero audio tracks are marked in the label, matching the download check
        /// above.
        /// </summary>
        public string Label => $"Recording {Recording.CreatedAt.LocalDateTime:g}" + (Recording.AudioTracks == 0 ? ", no audio captured" : "");

        public override string ToString() => Label;
    }
}
