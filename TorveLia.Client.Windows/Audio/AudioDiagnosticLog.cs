namespace TorveLia.Client.Windows.Audio;

internal static class AudioDiagnosticLog
{
    /// <summary>
    /// One lock object shared by every caller of this static class.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Appends one timestamped line to audio-diagnostics.log beside the other per-user files. A
    /// failed write is dropped, because callers log from catch blocks and must not fail there.
    /// </summary>
    public static void Write(string message, Exception? exception)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(MainWindow.DataDirectory);
                File.AppendAllText(Path.Combine(MainWindow.DataDirectory, "audio-diagnostics.log"),
                    $"{DateTimeOffset.Now:O} {message}{(exception is null ? "" : ": " + exception)}{Environment.NewLine}");
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }
}
