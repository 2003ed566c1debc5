/*
 * Builds the main window's shared state and wiring. A per-user data folder is chosen from the
 * command line or the environment, and stores, timers and collections are held in fields. The
 * constructor connects the connection service's events to UI updates, most of them marshalled onto
 * the dispatcher with BeginInvoke. It also sets up closing, which may be held back to play an exit
 * cue and afterwards stops the timers, saves sound settings and disposes the audio, music, voice
 * and connection objects in turn. An update check can download an installer, verify its size and
 * SHA-256, launch it and shut the application down.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using TorveLia.Client.Core.Audio;
using TorveLia.Client.Core.Connection;
using TorveLia.Client.Windows.Audio;
using TorveLia.Client.Windows.Models;
using TorveLia.Client.Windows.Security;
using TorveLia.Protocol.V1;
using Key = System.Windows.Input.Key;

namespace TorveLia.Client.Windows;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// The folder for every per-user file this window writes: the last --profile value, else
    /// TORVELIA_DATA_DIRECTORY, else LocalApplicationData\TorveLia. Static, because field
    /// initializers and the audio diagnostic log need it before any constructor runs.
    /// </summary>
    internal static string DataDirectory { get; } = ChosenDataDirectory() ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorveLia");

    /// <summary>
    /// Null when neither --profile nor TORVELIA_DATA_DIRECTORY names a folder.
    /// </summary>
    static string? ChosenDataDirectory()
    {
        // The first element is the executable path, so it can never match the option text.
        var args = Environment.GetCommandLineArgs();
        // The environment variable is the starting value, so any --profile argument overrides it.
        var data = Environment.GetEnvironmentVariable("TORVELIA_DATA_DIRECTORY");
        // The loop stops one short of the end because each match reads the following argument; a
        // --profile given as the very last argument has no value and is ignored. Every match
        // overwrites the previous one, so with "--profile a --profile b" the folder is the full
        // path of b.
        for (var index = 0; index < args.Length - 1; index++)
        {
            if (string.Equals(args[index], "--profile", StringComparison.OrdinalIgnoreCase))
            {
                // A relative value is resolved against the current working directory.
                data = Path.GetFullPath(args[index + 1]);
            }
        }

        // An empty or whitespace-only value from the environment counts as not chosen.
        return string.IsNullOrWhiteSpace(data) ? null : data;
    }

    /// <summary>
    /// Encrypted receipt file for account requests, kept beside the other per-user files in
    /// DataDirectory.
    /// </summary>
    readonly WindowsCredentialStore _registrationReceiptStore = new(
        Path.Combine(DataDirectory, "registration-receipt.dat"));
    /// <summary>
    /// Each tick runs an account notice check with explicitCheck false, wired in the constructor.
    /// </summary>
    readonly DispatcherTimer _accountNoticeTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Registration ids already seen.
    /// </summary>
    readonly HashSet<string> _knownRegistrationIds = [];
    readonly WindowsCredentialStore _trustedRecoveryStore = new(
        Path.Combine(DataDirectory, "trusted-recovery.dat"));
    /// <summary>
    /// Each tick saves the current sound settings.
    /// </summary>
    readonly DispatcherTimer _soundSettingsSaveTimer = new() { Interval = TimeSpan.FromSeconds(0.5) };
    readonly AudioSettingsTransition _audioSettingsTransition = new();
    readonly WindowsMicrophoneMonitor _microphoneMonitor = new();
    /// <summary>
    /// These SemaphoreSlim(1, 1) gates each admit one holder at a time, so the guarded work cannot
    /// overlap with itself.
    /// </summary>
    readonly SemaphoreSlim _monitorChangeGate = new(1, 1);
    readonly Key _kickKey = Key.K;
    readonly Key _banKey = Key.B;
    /// <summary>
    /// The only collection field here that is not readonly, so it can be replaced as a whole.
    /// </summary>
    HashSet<string> _raisedHands = [];
    readonly WindowsAudioService _audio = new();
    readonly WindowsMusicPlayer _musicPlayer = new();
    /// <summary>
    /// Each tick refreshes music, then the studio, then the microphone, one after another.
    /// </summary>
    readonly DispatcherTimer _musicTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    readonly SemaphoreSlim _musicRefreshGate = new(1, 1);
    readonly SemaphoreSlim _studioRefreshGate = new(1, 1);
    readonly SemaphoreSlim _microphoneUpdateGate = new(1, 1);
    /// <summary>
    /// Each tick refreshes the channel list.
    /// </summary>
    readonly DispatcherTimer _channelRefreshTimer =
        new() { Interval = TimeSpan.FromMinutes(1) };
    AudioDevicePreference _savedAudioDevices = new(null, null, 100, 60, false, 9, false, false,
        100, 0, true, true, 60, true);
    /// <summary>
    /// Starts as a completed task and is replaced by the SelectedMember setter, so awaiting it is
    /// always valid.
    /// </summary>
    Task _selectedPreferenceRestore = Task.CompletedTask;
    readonly Dictionary<string, PrivateConversationWindow> _privateWindows = [];
    readonly Dictionary<string, ObservableCollection<ChatMessageViewModel>> _privateHistories = [];
    readonly Dictionary<string, string> _privateNames = [];
    /// <summary>
    /// Drafts being sent from conversation windows, by member id; the send callback fills and
    /// clears an entry around each send.
    /// </summary>
    readonly Dictionary<string, string> _sendingPrivateDrafts = [];
    readonly NotificationAudio _notificationAudio = new();
    /// <summary>
    /// Keyed by string, each with its own set of strings.
    /// </summary>
    readonly Dictionary<string, HashSet<string>> _soundPresence = [];
    /// <summary>
    /// Time of the last typing cue per name, used to throttle typing sounds.
    /// </summary>
    readonly Dictionary<string, DateTimeOffset> _typingAlerts = [];

    public ObservableCollection<ChannelSummary> Channels { get; } = [];

    public ObservableCollection<ActivityItem> Activities { get; } = [];
    /// <summary>
    /// Ids of activities already shown.
    /// </summary>
    readonly HashSet<string> _activityIds = [];

    public ObservableCollection<ChannelTreeViewModel> ChannelTree { get; } = [];
    public ObservableCollection<ChatMessageViewModel> Messages { get; } = [];
    public ObservableCollection<DeviceSessionViewModel> Sessions { get; } = [];
    public ObservableCollection<AdminMemberViewModel> AdminMembers { get; } = [];
    public ObservableCollection<AudioDeviceViewModel> Microphones { get; } = [];
    public ObservableCollection<AudioDeviceViewModel> Speakers { get; } = [];

    public MainWindow()
    {
        InitializeComponent();
        // The window binds to itself, so XAML bindings resolve against the properties and
        // collections declared here.
        DataContext = this;
        // A chosen data folder is named in the title. Trailing separators are trimmed first,
        // otherwise GetFileName would return an empty string for a path ending in a slash.
        if (ChosenDataDirectory() is { } data)
            Title = "TorveLia - " + Path.GetFileName(data.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // Compact mode lowers the current size but never raises it. A window with Width 1000
        // becomes 860, while one with Width 800 stays 800.
        if (Environment.GetCommandLineArgs().Contains("--compact", StringComparer.OrdinalIgnoreCase))
        {
            Width = Math.Min(Width, 860);
            Height = Math.Min(Height, 650);
            MinWidth = 760;
            MinHeight = 560;
        }

        // Every store path is built from DataDirectory, so a --profile run keeps all of its files
        // apart from the default folder.
        _preferenceStore = new JsonMemberAudioPreferenceStore(Path.Combine(DataDirectory, "audio-preferences.json"));
        _audioDeviceStore = new JsonAudioDevicePreferenceStore(Path.Combine(DataDirectory, "audio-devices.json"));

        _credentialStore = new WindowsCredentialStore(Path.Combine(DataDirectory, "sign-in.dat"));
        // The device id is read from its file or created on first use.
        _deviceId = new DeviceIdentityStore(Path.Combine(DataDirectory, "device-id")).GetOrCreate();
        // The server address comes from the command-line arguments (the executable path is
        // skipped) or from TORVELIA_SERVER_URL.
        var server = ClientServerAddress.Resolve(
            Environment.GetCommandLineArgs().Skip(1).ToArray(),
            Environment.GetEnvironmentVariable("TORVELIA_SERVER_URL"));
        // The server address from the command line or environment becomes the base address for all
        // connection requests.
        _connection = new ClientConnectionService(new HttpClient { BaseAddress = server });
        _voice = new WindowsVoiceSession(_connection, _preferenceStore, AnnounceFromAnyThread);
        // The handlers below that touch controls wrap their work in Dispatcher.BeginInvoke because
        // the connection can raise events off the UI thread.
        _connection.ChannelMessageReceived += Connection_ChannelMessageReceived;
        _connection.ChannelPresenceChanged += Connection_ChannelPresenceChanged;
        _connection.ActivityReceived += a => Dispatcher.BeginInvoke(
            () => AddActivity(a, speak: true));
        _connection.ChannelBooted += channelId => Dispatcher.BeginInvoke(async () =>
        {
            // A boot notice for any channel other than the joined one is ignored. Otherwise the
            // joined state is cleared first, so later refreshes see the window as out of the
            // channel.
            if (_joinedChannel?.Channel.Id != channelId) return;
            _joinedChannel = null;
            UpdateStudioTabVisibility();
            _pttHeld = false;
            await _voice.StopAsync();
            await _musicPlayer.DisposeAsync();
            MessageInput.IsEnabled = SendMessageButton.IsEnabled = false;
            await RefreshStudioAsync();
            Announce("You were booted from the channel.", addToHistory: true);
        });
        _connection.VoiceTransportFailed += message => Dispatcher.BeginInvoke(
            () => Announce(message, addToHistory: true));
        _connection.ChannelsChanged += Connection_ChannelsChanged;
        // A "pause" action also plays the pause cue. Only a "hand" action forces the studio
        // refresh.
        _connection.StudioChanged += action => Dispatcher.BeginInvoke(async () =>
        {
            if (action == "pause") PlayCue("pause");
            await RefreshStudioAsync(force: action == "hand");
            await SyncMicrophoneAsync();
        });
        _connection.MusicControlChanged += (channelId, action) => Dispatcher.BeginInvoke(async () =>
        {
            // Music control for a channel other than the joined one is ignored.
            if (_joinedChannel?.Channel.Id != channelId) return;
            _musicStateRevision++;
            // Only pause and stop play a cue; every action bumps the revision counter and
            // refreshes.
            if (action is "pause" or "stop")
                PlayCue(action);
            await RefreshMusicNowAsync();
        });
        _connection.RegistrationSubmitted += () => Dispatcher.BeginInvoke(async () =>
        {
            await RefreshRegistrationsAsync();
        });
        _connection.ProductionMessage += m => Dispatcher.BeginInvoke(() =>
        {
            ProductionMessages.Items.Add($"{m.SenderName}: {m.Text}");
            Announce($"Production, {m.SenderName}: {m.Text}", addToHistory: true);
        });
        _connection.AccountSessionRevoked += () => Dispatcher.BeginInvoke(() =>
        {
            Announce("Your session ended. Sign in again.", addToHistory: true);
            // The sign-out handler is called directly with a synthetic Click event, so a revoked
            // session follows the same path as pressing Sign out.
            SignOutButton_Click(this, new RoutedEventArgs(ButtonBase.ClickEvent));
        });
        // This is an assignment, not an event subscription, so this window is the single receiver
        // of private messages.
        _connection.AcceptPrivateMessage = Connection_PrivateMessageReceived;
        _connection.Typing += name => Dispatcher.BeginInvoke(() =>
        {
            if (TypingSounds.IsChecked != true) return;
            var now = DateTimeOffset.UtcNow;
            // Typing cues are limited to one per name every five seconds. A name typing at 0 s, 3
            // s and 6 s plays a cue at 0 s and 6 s only; 3 s falls inside the window and does not
            // reset it.
            if (_typingAlerts.TryGetValue(name, out var last) && now - last < TimeSpan.FromSeconds(5)) return;
            _typingAlerts[name] = now;
            PlayCue("typing");
        });
        // Voice frames go straight to the voice session without the dispatcher.
        _connection.VoiceFrameReceived += _voice.Receive;
        _connection.SpeakingStateChanged += Connection_SpeakingStateChanged;
        _connection.LiveConnectionStatusChanged += AnnounceFromAnyThread;
        _designPreview = Environment.GetCommandLineArgs()
            .Contains("--design-preview", StringComparer.OrdinalIgnoreCase);
        _channelRefreshTimer.Tick += async (_, _) => await RefreshChannelListAsync();
        _accountNoticeTimer.Tick += async (_, _) => await CheckAccountNoticesAsync(explicitCheck: false);
        _soundSettingsSaveTimer.Tick += async (_, _) => await SaveCurrentSoundSettingsAsync();
        DeviceNameTextBox.Text = Environment.MachineName;
        ServerAddressText.Text = $"Server: {server.Host}{server.AbsolutePath}";
        Loaded += MainWindow_Loaded;

        PushToTalkKey.ItemsSource = Enumerable.Range(1, 12).Select(i => $"F{i}").ToArray();
        // SelectedIndex 8 is F9, and HelpText shows SelectedIndex + 1 so the help always names the
        // chosen key.
        PushToTalkKey.SelectedIndex = 8; // F9
        _musicTimer.Tick += async (_, _) =>
        {
            await RefreshMusicAsync();
            await RefreshStudioAsync();
            await SyncMicrophoneAsync();
        };
        _audio.DevicesChanged += Audio_DevicesChanged;
        _microphoneMonitor.LevelChanged += peak => Dispatcher.BeginInvoke(() =>
        {
            // Levels are dropped unless Hear yourself is requested, so callbacks that arrive after
            // it is turned off do not move the meter.
            if (!_hearYourselfRequested) return;
            // The peak is scaled to a whole percent and clamped. A peak of 0.456 shows 46, and 1.2
            // shows 100.
            var level = Math.Clamp((int)Math.Round(peak * 100), 0, 100);
            MicrophoneLevel.Value = level;
            MicrophoneLevelText.Text = $"Microphone level: {level} percent";
        });
        _microphoneMonitor.Failed += ex => Dispatcher.BeginInvoke(async () =>
        {
            // Clearing the flag before resyncing means the monitor is brought to its stopped
            // state, and repeated failures announce only once.
            if (!_hearYourselfRequested) return;
            _hearYourselfRequested = false;
            AudioDiagnosticLog.Write("Microphone monitoring stopped", ex);
            await SyncMicrophoneMonitorAsync();
            Announce("Hear yourself stopped because an audio device became unavailable.",
                addToHistory: true);
        });
        // Captured locals shared by both runs of the Closing handler.
        bool closingWithCue = false;
        bool exitCueFinished = false;
        Closing += async (_, e) =>
        {
            // Closing goes ahead at once if the cue already played, no channel is joined, or the
            // exit cue cannot play.
            if (exitCueFinished || _joinedChannel is null ||
                !CanPlayCue("exit")) return;
            e.Cancel = true;
            // Further close attempts while the cue plays stay cancelled without starting a second
            // cue.
            if (closingWithCue) return;
            closingWithCue = true;
            // Yielding first lets the current Closing event return with Cancel set. The later
            // Close() call therefore never runs inside it, even if the cue finishes at once.
            await Task.Yield();
            try { await PlayCueAsync("exit"); }
            finally { exitCueFinished = true; Close(); }
        };
        Closed += async (_, _) =>
        {
            _pushToTalk?.Dispose();
            _musicTimer.Stop();
            _accountNoticeTimer.Stop();
            _soundSettingsSaveTimer.Stop();
            // Settings are saved while the audio objects still exist, before anything is disposed.
            await SaveCurrentSoundSettingsAsync();
            // Clearing the flag before disposing the monitor makes any late level or failure
            // callbacks return early.
            _hearYourselfRequested = false;
            await _microphoneMonitor.DisposeAsync();
            await _notificationAudio.DisposeAsync();
            await _musicPlayer.DisposeAsync();
            await _voice.DisposeAsync();
            await _connection.DisposeAsync();
            _audio.Dispose();
        };
    }

    /// <summary>
    /// With no signed-in member both properties are false.
    /// </summary>
    public bool HasAdministrationRights => _connection.CurrentMember?.Role is "owner" or "administrator";

    public bool IsOwner => _connection.CurrentMember?.Role == "owner";

    /// <summary>
    /// Returns true when the caller may carry on and false when the application is shutting down or
    /// an installation attempt failed. Design preview, the --no-update-check argument, or an
    /// earlier check in this session all skip straight to true.
    /// </summary>
    async Task<bool> CheckForUpdateAsync()
    {
        if (_designPreview || _checkedForUpdate || Environment.GetCommandLineArgs().Contains("--no-update-check"))
            return true;
        // The flag is set before any request, so a check that fails before downloading is not
        // retried during this session.
        _checkedForUpdate = true;
        var origin = new Uri("https://client-updates.example/");
        string? downloadFolder = null;
        try
        {
            // Redirects are not followed. A 3xx response therefore fails EnsureSuccessStatusCode
            // and is handled by the catch below.
            using var handler = new HttpClientHandler { AllowAutoRedirect = false };
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 16 * 1024 };
            Announce("Checking for updates.");
            using var manifestResponse = await http.GetAsync(new Uri(origin, "chat-client/update.json"));
            // No published manifest means there is no update, and the caller continues.
            if (manifestResponse.StatusCode == System.Net.HttpStatusCode.NotFound) return true;
            manifestResponse.EnsureSuccessStatusCode();
            // A declared length over 16 KB is rejected before reading.
            // MaxResponseContentBufferSize also caps the buffered body when no length is given.
            if (manifestResponse.Content.Headers.ContentLength > 16 * 1024)
                throw new InvalidDataException("Update metadata too large.");
            var manifest = await manifestResponse.Content.ReadFromJsonAsync<ClientUpdateManifest>();
            // A null result from NewerVersion means no update applies to the running assembly
            // version.
            if (manifest is null || manifest.NewerVersion(typeof(MainWindow).Assembly.GetName().Version, origin) is null)
                return true;
            Announce($"Installing update {manifest.Version}. The client will reopen.");
            // Setting downloadFolder is the point after which a failure counts as a failed install
            // rather than a failed check.
            downloadFolder = Path.Combine(Path.GetTempPath(), "MisterEllisUpdate-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(downloadFolder);
            var file = Path.Combine(downloadFolder, "setup.exe");
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            // ResponseHeadersRead streams the installer to disk instead of buffering it against
            // the 16 KB limit, and the five-minute token covers the request, reads and writes.
            using var response = await http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            response.EnsureSuccessStatusCode();
            // A declared length that differs from the manifest size is rejected before any bytes
            // are written.
            if (response.Content.Headers.ContentLength is { } downloadLength && downloadLength != manifest.Size)
                throw new InvalidDataException("Update size mismatch.");
            using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
            await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
            // CreateNew in a freshly named folder means no existing file is ever reused.
            await using var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            var buffer = new byte[64 * 1024];
            long total = 0;
            int count;
            while ((count = await input.ReadAsync(buffer, timeout.Token)) > 0)
            {
                total += count;
                // The running total stops an oversized body as soon as it passes the expected
                // size. The check after the loop catches a body that ends short.
                if (total > manifest.Size) throw new InvalidDataException("Update size mismatch.");
                hash.AppendData(buffer, 0, count);
                await output.WriteAsync(buffer.AsMemory(0, count), timeout.Token);
            }
            // The SHA-256 of exactly the bytes written is compared with the manifest hex digest
            // using a constant-time comparison.
            if (total != manifest.Size || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                    hash.GetHashAndReset(), Convert.FromHexString(manifest.Sha256)))
                throw new InvalidDataException("Update integrity check failed.");
            // UseShellExecute starts the installer through the shell.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file,
                "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- /RESTARTCLIENT=1") { UseShellExecute = true });
            // Returning false tells the caller not to continue, because the application is
            // shutting down.
            System.Windows.Application.Current.Shutdown();
            return false;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException
            or OperationCanceledException or System.Text.Json.JsonException
            or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception)
        {
            // A failure during the manifest stage returns true so the caller continues. A failure
            // after the download folder exists cleans up, shows a message and returns false.
            if (downloadFolder is not null)
            {
                try
                {
                    // Cleanup errors are swallowed so the user still sees the message box.
                    File.Delete(Path.Combine(downloadFolder, "setup.exe"));
                    Directory.Delete(downloadFolder);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                // The flag is reset so a later call runs the check again.
                _checkedForUpdate = false;
                System.Windows.MessageBox.Show(this,
                    "The update could not be installed. Please try signing in again or download the current installer from client-updates.example/chat-client/.",
                    "Update unavailable");
                return false;
            }
            return true;
        }
    }

    void Help_Click(object sender, RoutedEventArgs e) =>
        ShowInformation("Help", HelpText);

    void About_Click(object sender, RoutedEventArgs e) =>
        ShowInformation("About Mister Ellis's Chat Client", AboutText);

    void ShowInformation(string title, string text)
    {
        // The dialog is disposed after ShowContent returns.
        using var dialog = new AccessibleTextDialog(this, title, text);
        dialog.ShowContent();
    }

    /// <summary>
    /// With a $$ raw string, double braces mark interpolation and single braces stay literal. The
    /// push-to-talk key is computed each time the property is read.
    /// </summary>
    public string HelpText => $$"""
        Help

        Use Up and Down to read one line at a time.
        Ctrl+Home returns to the beginning. Escape closes this dialog.

        Channels
        Enter joins a channel or opens a member's private conversation.
        Right expands. Left collapses.
        F10 opens member actions, including Mute for me and Audio settings.
        Ctrl+U raises member volume; Ctrl+D lowers it.

        Chat and private messages
        Enter sends. Shift+Enter adds a line.
        Channel history starts at sign-in. Offline private messages wait for delivery.

        Audio
        Choose Open microphone or Push-to-talk. Hold F{{PushToTalkKey.SelectedIndex + 1}} to talk.
        Mute my microphone or Ctrl+Shift+M stops your outgoing voice.
        Mute for me in another member's menu silences only that person for you.
        Audio settings save automatically.
        Open your own member menu for Hear yourself. Use headphones.

        Music
        Add songs to request music. Ten waiting songs per person; sixty per room.
        People take turns. Random request order shuffles songs within those turns.
        Clear or shuffle your own waiting songs, or skip your playing song.
        Anyone in the room can pause, resume or stop any song.
        Admins can seek, skip anyone's song and manage anyone's requests.
        Ctrl+Shift+P pauses or resumes; Ctrl+Shift+S stops music.
        Ctrl+Shift+Page Up or Page Down adjusts your music volume.
        Played or removed files are deleted.

        Podcast Studio
        Entering a podcast channel asks for recording consent. No joins as a listener.
        The Podcast tab appears only in podcast channels.
        Select a participant, then Make speaker, Make listener or Make host.
        Raise hand requests a speaking turn.
        Withdrawing consent silences your microphone; recording continues.
        Hosts control recording. Markers bookmark moments for editing.
        Download saved recordings as a ZIP. Server copies expire after 30 days.

        Account
        Request an account from the sign-in screen. Admins approve or decline requests in Administration.
        Approval notices appear on the requesting computer while the client is open or when it next opens.
        Forgot password lets you choose a new password on a previously trusted computer.
        Trust lasts up to 90 days; signing out removes it. Closing the app keeps it.
        The client checks for updates before sign-in.
        Sign-in usernames stay fixed; display names can change.
        Change your display name from your member menu.

        Administration
        Manage channels to create, rename, remove, or change a channel to mono or stereo.
        Ctrl+K kicks the highlighted member from a channel. Ctrl+B opens ban choices.
        These commands require administration rights and focus in the member list.
        Bans block sign-in. Ctrl+F1 opens Shortcuts.
        Permanent bans and IP information are owner-only.

        Navigation
        Ctrl+Tab changes tabs. Tab and Shift+Tab move between controls.
        Use arrows to read Help and About. Escape closes the dialog.
        """;

    /// <summary>
    /// Fixed text shown by the About command.
    /// </summary>
    public string AboutText { get; } = """
        Mister Ellis's Chat Client

        Voice chat, shared music, and podcasts for TorveLia.

        Developed by Lorlezo

        In memory of the blues man, Ellis.
        Ellison R. Vance
        02/28/52 - 04/10/26

        Ellis named my cat Lorlezo.
        I chose that name for my work, and his name for this client.
        A small way to keep him with us.
        """;

    async void MainTabs_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from selectors inside the tabs, so only events raised by
        // MainTabs itself count. The null check covers the event arriving before the MainTabs
        // field is set.
        if (MainTabs is not null && ReferenceEquals(e.Source, MainTabs) &&
            ReferenceEquals(MainTabs.SelectedItem, StudioTab))
            await RefreshStudioAsync();
    }

    public MemberViewModel? SelectedMember
    {
        get => _selectedMember;
        set
        {
            // Setting the same member again raises no notification and starts no restore.
            if (ReferenceEquals(_selectedMember, value)) return;
            _selectedMember = value;
            OnPropertyChanged();
            // Clearing the selection leaves the previous restore task in place. A new selection
            // replaces it with a restore for that member.
            if (value is not null)
                _selectedPreferenceRestore = RestorePreferenceAsync(value);
        }
    }
}
