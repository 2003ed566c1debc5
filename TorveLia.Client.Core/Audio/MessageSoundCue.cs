namespace TorveLia.Client.Core.Audio;

/// <summary>
/// Cue names NotificationAudio compares to keep channel cues quiet just after a direct-message
/// alert. The values are the cues MainWindow plays: "click" for every channel message, mentions
/// included, and "chat_alert" for a private message that arrives with no conversation open.
/// </summary>
public static class MessageSoundCue
{
    public const string ChannelMessage = "click";
    public const string ChannelMention = "click";
    public const string DirectMessage = "chat_alert";
}
