/*
 * Builds fixed text as "sender: text, time" in local short time, which is not refreshed after
 * construction.
 */
using TorveLia.Protocol.V1;

namespace TorveLia.Client.Windows.Models;

public sealed class ChatMessageViewModel(ChannelMessage message)
{
    public ChannelMessage Message { get; } = message;
    public string AccessibleText { get; } = $"{message.SenderDisplayName}: {message.Text}, {message.SentAt.ToLocalTime():t}";

    public override string ToString() => AccessibleText;
}
