using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.AspNetCore.SignalR;
using TorveLia.Client.Windows.Models;
using TorveLia.Protocol.V1;

namespace TorveLia.Client.Windows;

/// <summary>
/// One private conversation. The history collection belongs to MainWindow, so closing and
/// reopening the window keeps the messages until sign-out.
/// </summary>
public sealed class PrivateConversationWindow : Window
{
    private readonly ObservableCollection<ChatMessageViewModel> _history;
    private readonly ListBox _messages;
    private readonly TextBox _reply = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 60, Margin = new Thickness(0, 8, 0, 0) };
    private DateTimeOffset _lastTyping;

    public PrivateConversationWindow(Window owner, string name, ObservableCollection<ChatMessageViewModel> history,
        Func<string, Task> send, Func<Task>? typing)
    {
        Owner = owner; Title = "Private conversation with " + name; Width = 480; Height = 420; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _history = history;
        _messages = new ListBox { ItemsSource = history };
        AutomationProperties.SetName(_messages, "Messages with " + name);
        AutomationProperties.SetName(_reply, "Reply to " + name);
        var panel = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(_reply, Dock.Bottom);
        // The reply box is added first so it docks at the bottom and the history fills the rest.
        panel.Children.Add(_reply); panel.Children.Add(_messages);
        Content = panel;
        // PreviewKeyDown, because a text box that accepts returns handles Enter before KeyDown.
        _reply.PreviewKeyDown += async (_, e) =>
        {
            // Plain Enter sends; Shift+Enter is let through to the text box for a new line.
            if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;
            e.Handled = true;
            if (string.IsNullOrWhiteSpace(_reply.Text)) return;
            // The text is cleared only after a successful send; the server's echo adds it to the
            // history.
            try { await send(_reply.Text); _reply.Clear(); }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or HubException)
            {
                MessageBox.Show(this, "Message was not sent: " + ex.Message, Title);
            }
        };
        _reply.TextChanged += async (_, _) =>
        {
            // As in the channel, typing notices go at most once every 3 seconds, only for non-blank
            // text, and failures are ignored because the notice is best effort.
            if (typing is null || string.IsNullOrWhiteSpace(_reply.Text) ||
                DateTimeOffset.UtcNow - _lastTyping < TimeSpan.FromSeconds(3)) return;
            _lastTyping = DateTimeOffset.UtcNow;
            try { await typing(); }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or IOException or HubException) { }
        };
    }

    /// <summary>
    /// Adds to the shared history, so the message is still listed after the window is reopened.
    /// </summary>
    public void AddMessage(PrivateMessage message)
    {
        _history.Add(ToViewModel(message));
        _messages.ScrollIntoView(_history[^1]);
    }

    /// <summary>
    /// The focused element is recorded for the window, so the reply box gets focus even while the
    /// window is still opening.
    /// </summary>
    public void FocusReply()
    {
        FocusManager.SetFocusedElement(this, _reply);
        Activate();
    }

    /// <summary>
    /// The history lists chat view models, so a private message is shown as a message with no
    /// channel.
    /// </summary>
    internal static ChatMessageViewModel ToViewModel(PrivateMessage message) =>
        new(new ChannelMessage(message.Id, string.Empty, message.SenderId, message.SenderDisplayName, message.Text, message.SentAt));
}
