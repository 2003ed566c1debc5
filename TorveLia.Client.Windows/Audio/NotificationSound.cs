namespace TorveLia.Client.Windows.Audio;

/// <summary>
/// Finds the cue sounds the build copies beside the program: one WAV file per cue name.
/// </summary>
internal static class NotificationSound
{
    public static string ResourcePath(string cue) => Path.Combine(AppContext.BaseDirectory, "Sounds", cue + ".wav");
}
