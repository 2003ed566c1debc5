namespace TorveLia.Client.Windows.Audio;

internal static class AudioDiagnosticLog
{
    /// <summary>
    /// One lock object shared by every caller of this static class.
    /// </summary>
    private static readonly object Gate = new();
}
