using Microsoft.Win32;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TorveLia.Client.Core;
using TorveLia.Protocol;
using TorveLia.Protocol.V1;

namespace TorveLia.Client.Windows;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private const string ClientVersion = "0.4.16";
    private bool _isConnected;
    private bool _isManualDisconnecting;
    private bool _isClosing;
    private bool _isShuttingDown;
    private bool _isReconnecting;
    private string _connectionStatus = "Disconnected";
    private CancellationTokenSource? _shutdownCancellation;
    private readonly TorveLiaClient _client = new();
    private TorveLiaSoundboard? _soundboard;
    private TorveLiaFileTransfers? _transfers;
    private readonly DispatcherTimer _fileProgressTimer = new() { Interval = TimeSpan.FromMilliseconds(350) };
    private readonly DispatcherTimer _audioLevelTimer = new() { Interval = TimeSpan.FromMilliseconds(80) };
    private readonly DispatcherTimer _typingTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private readonly DispatcherTimer _studioTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private Task? _loggedInConnectTask;
    private Task? _connectTask;
    private Task? _signInTask;
    private Task? _reconnectTask;
    private Task? _accountRefreshTask;
    private bool _suppressTreeSelection;
    private MemberRow? _selectedMember;
    private bool _showTemporaryChannels;
    public MainWindow()
    {
        _client.DisplayNameMayDiffer += Client_DisplayNameMayDiffer;
        var args = Environment.GetCommandLineArgs();
        var data = Environment.GetEnvironmentVariable("TORVELIA_DATA_DIRECTORY");
        var compact = args.Contains("--compact", StringComparer.OrdinalIgnoreCase);
        // The loop stops one short of the end so a trailing --profile with no value is ignored
        // rather than reading past the array.
        for (var index = 0; index < args.Length - 1; index++)
        {
            if (string.Equals(args[index], "--profile", StringComparison.OrdinalIgnoreCase))
            {
                data = Path.GetFullPath(args[index + 1]);
            }
        }

        // A --profile argument overrides the environment variable; with several, the last one
        // wins. A blank value keeps the default data directory.
        if (!string.IsNullOrWhiteSpace(data))
        {
            DataDirectory = data;
            // Trailing separators are trimmed first, otherwise GetFileName would return an empty
            // string for a path ending in a slash.
            Title = "TorveLia - " + Path.GetFileName(data.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }

        _client.GoneAway += Client_GoneAway;
        _fileProgressTimer.Tick += RefreshFileProgress;
        _audioLevelTimer.Tick += RefreshAudioLevel;
        _typingTimer.Tick += PublishTypingUpdate;
        _studioTimer.Tick += (_, _) => RefreshStudioClock();
        // LoadSettingsAsync runs only after the window has loaded, once the named controls exist.
        Loaded += async (_, _) => await LoadSettingsAsync();
        InitializeComponent();
        // Compact mode runs after InitializeComponent so it overrides the sizes set in XAML.
        if (compact)
        {
            Width = Math.Min(Width, 860);
            Height = Math.Min(Height, 650);
            MinWidth = 760;
            MinHeight = 560;
        }
    }

    public string ConnectionStatus
    {
        get => _connectionStatus;
        private set
        {
            _connectionStatus = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConnectionStatus)));
            // The status text is also mirrored into the announcement element so screen readers
            // speak each change.
            StatusAnnouncement.Text = value;
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (ConnectedPanel.Visibility == Visibility.Visible && e.KeyboardDevice.Modifiers == ModifierKeys.Alt)
        {
            // Alt+Right and Alt+Left clamp at the first and last tab instead of wrapping, and only
            // apply while the connected panel is shown.
            if (e.Key == Key.Right) { MainTabs.SelectedIndex = Math.Min(MainTabs.Items.Count - 1, MainTabs.SelectedIndex + 1); e.Handled = true; return; }
            if (e.Key == Key.Left) { MainTabs.SelectedIndex = Math.Max(0, MainTabs.SelectedIndex - 1); e.Handled = true; return; }
        }
        var keyboardFocus = e.KeyboardDevice.FocusedElement as DependencyObject;
        // Focus counts as inside chat when it is on the chat tab's container or any descendant of
        // it; with no container generated yet, it counts as outside.
        var insideChat = keyboardFocus != null && MainTabs.ItemContainerGenerator.ContainerFromItem(ChatTab) is Visual chatTab &&
            (ReferenceEquals(keyboardFocus, chatTab) || chatTab.IsAncestorOf(keyboardFocus));
        // Bare Up and Down switch rooms only when the chat tab is selected but focus sits outside
        // it, so arrow keys inside chat controls keep their normal behaviour.
        if (!insideChat && ConnectedPanel.Visibility == Visibility.Visible && MainTabs.SelectedItem == ChatTab)
        {
            if (e.Key == Key.Up && e.KeyboardDevice.Modifiers == ModifierKeys.None) { SelectAdjacentChannel(-1); e.Handled = true; return; }
            if (e.Key == Key.Down && e.KeyboardDevice.Modifiers == ModifierKeys.None) { SelectAdjacentChannel(1); e.Handled = true; return; }
        }
        if (e.Key == Key.F6)
        {
            // Shift+F6 steps back one tab, wrapping to the last, but only when focus is within one
            // of the listed controls; otherwise the key is still marked handled and nothing moves.
            if (e.KeyboardDevice.Modifiers == ModifierKeys.Shift) { FocusTabAdjacent(MainTabs, SignInButton, DeviceNameTextBox, RememberSignInCheckBox, FilesStatus, StudioControls, ServerAddressText, ReportIssueButton, ShortcutsButton, AboutButton); e.Handled = true; return; }
            // F6 walks a fixed ring of regions; each branch matches where focus is now and jumps
            // to the next region, so the order of these checks defines the cycle.
            if (SignInButton.IsKeyboardFocusWithin || UsernameTextBox.IsKeyboardFocusWithin || PasswordInput.IsKeyboardFocusWithin || RememberSignInCheckBox.IsKeyboardFocusWithin || DeviceNameTextBox.IsKeyboardFocusWithin) { Focus(ProductionInput); e.Handled = true; return; }
            if (ProductionInput.IsKeyboardFocusWithin || ProductionMessages.IsKeyboardFocusWithin || RecordingsList.IsKeyboardFocusWithin || RecordingsStatus.IsKeyboardFocusWithin) { FocusTab(StudioTab); Focus(StudioStatus); e.Handled = true; return; }
            if (StudioControls.IsKeyboardFocusWithin || StudioStatus.IsKeyboardFocusWithin || StudioPeople.IsKeyboardFocusWithin) { FocusTab(FilesTab); Focus(FilesStatus); e.Handled = true; return; }
            // From the files region the next stop depends on sign-in state: the server address
            // while signed out, otherwise the selected tab's content.
            if (FilesStatus.IsKeyboardFocusWithin || TransferList.IsKeyboardFocusWithin || ClearTransfersButton.IsKeyboardFocusWithin || HistoryButton.IsKeyboardFocusWithin) if (SignInPanel.Visibility == Visibility.Visible) { Focus(ServerAddressText); e.Handled = true; return; } else { FocusTab(MainTabs); FocusTabContent(MainTabs); e.Handled = true; return; }
            // Column headers are set before the admin list takes focus so the screen reader reads
            // named columns.
            if (MainTabs.IsKeyboardFocusWithin) { NameAdminList(); Focus(AdminMemberList); e.Handled = true; return; }
            if (AdminPanel.IsKeyboardFocusWithin) { FocusTab(AccountTab); Focus(AccountUsername); e.Handled = true; return; }
            if (AccountPanel.IsKeyboardFocusWithin) { FocusTab(AudioTab); Focus(MicrophoneList); e.Handled = true; return; }
            if (AudioPanel.IsKeyboardFocusWithin) { FocusTab(ChatTab); FocusTabContent(MainTabs); e.Handled = true; return; }
            if (ReportIssueButton.IsKeyboardFocusWithin || ShortcutsButton.IsKeyboardFocusWithin || AboutButton.IsKeyboardFocusWithin) { FocusTab(MainTabs); FocusTabContent(MainTabs); e.Handled = true; }
        }
    }

    private static void FocusTabAdjacent(TabControl tabs, params UIElement[] previous)
    {
        // Shift+F6 does nothing unless focus is within one of the given controls.
        if (!previous.Any(control => control.IsKeyboardFocusWithin)) return;
        // Adding the item count before the modulo keeps the index non-negative; from index 0 with
        // 5 tabs this gives (0 - 1 + 5) % 5 = 4, the last tab.
        var next = (tabs.SelectedIndex - 1 + tabs.Items.Count) % tabs.Items.Count;
        FocusTab(tabs, next);
        FocusTabContent(tabs, next);
    }

    private static void Focus(UIElement control)
    {
        // Both logical focus and keyboard focus are set so the element also receives key input.
        control.Focus();
        Keyboard.Focus(control);
    }

    private static void FocusTabContent(TabControl tabs, int? index = null)
    {
        var position = index ?? tabs.SelectedIndex;
        // Focus moves in a later dispatcher pass because the tab's container may not exist or be
        // laid out yet right after the selection changes.
        tabs.Dispatcher.InvokeAsync(() => (tabs.ItemContainerGenerator.ContainerFromIndex(position) as UIElement)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)));
    }

    private void NameAdminList()
    {
        var admin = (GridView)AdminPanel.Resources["AdminGrid"];
        admin.Columns[0].Header = "Username";
        admin.Columns[1].Header = "Display name";
        admin.Columns[2].Header = "Role";
        admin.Columns[3].Header = "Access";
    }

    private void Client_GoneAway(string message)
    {
        // During process shutdown no dialog is shown and the sign-in view is not restored.
        if (!IsProcessShuttingDown)
        {
            // Invoke is synchronous: the raising thread waits until the user dismisses the message
            // box.
            Dispatcher.Invoke(() =>
        {
            MessageBox.Show(this, message, "TorveLia", MessageBoxButton.OK, MessageBoxImage.Information);
            ShowSignIn();
        });
        }
    }

    private void Help_Click(object sender, RoutedEventArgs e)
    {
        Browser.Open("https://docs.example/torvelia/help/en/");
    }

    private void Shortcuts_Click(object sender, RoutedEventArgs e)
    {
        // Focus goes to the first tab before the dialog opens, so focus returns there when it
        // closes.
        FocusTab(MainTabs, 0); MainTabs.Focus(); FocusTabContent(MainTabs);
        MessageBox.Show(this, "TorveLia shortcuts:\n\n" +
            "Enter or Space opens the focused account, room, or sorting command.\n" +
            "Type while the people or rooms list is focused to find a room by name.\n" +
            "Alt-arrow switches the main tabs.\n\n" +
            "In chat, rooms are shown as a connection tree. Up and Down select rooms. Right-click or context opens People actions." +
            (ConnectedPanel.Visibility == Visibility.Visible ? "\n\nF6 and Shift-F6 move between Chat, Studio, Account, Audio, People, Files, Messages, and the editor. Alt-F4 closes the app." : ""),
            "Keyboard shortcuts", MessageBoxButton.OK, MessageBoxImage.Information);
        // Sent with the element focused at this point so the announcement is tied to where the
        // user is.
        DisplayAccessibilityMessage("Shortcuts: Enter or Space activates. Type in the room list to find a room. Alt-right and Alt-left switch tabs. Right-click people for actions.", default, FocusManager.GetFocusedElement(this));
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        DisplayAccessibilityMessage("TorveLia version " + ClientVersion + ". Copyright Northwind Labs.", default, FocusManager.GetFocusedElement(this));
        MessageBox.Show(this, "TorveLia\n\n" +
            "Version " + ClientVersion + "\n\nCopyright Northwind Labs.", "About TorveLia", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async void ChangeMyDisplayName_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(MyDisplayName.Text))
        {
            return;
        }

        try
        {
            // Only the display name field is sent; the returned account is discarded.
            _ = await _client.UpdateMyAccountAsync(new AccountUpdateRequest(MyDisplayName.Text));
            DisplayAccessibilityMessage("Display name updated.");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            MessageBox.Show(this, exception.Message, "Could not change display name", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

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
        /// The consent note is left off for audience members, who are not asked to consent.
        /// </summary>
        public string Label => $"{Participant.Name}, {RoleName(Participant.Role)}{(!Participant.Consented && Participant.Role != "audience" ? ", awaiting consent" : "")}{(Participant.HandRaised ? ", hand raised" : "")}";

        public override string ToString() => Label;
    }

    private sealed partial record SavedRecording(RecordingSummary Recording)
    {
        /// <summary>
        /// A recording with zero audio tracks is flagged so the user knows it holds no sound.
        /// </summary>
        public string Label => $"Recording {Recording.CreatedAt.LocalDateTime:g}" + (Recording.AudioTracks == 0 ? ", no audio captured" : "");

        public override string ToString() => Label;
    }
}
