/*
 * Runs a microphone start action and returns false when it succeeds. If the action throws one of
 * the listed device-failure exception types, including their subclasses, it awaits the fallback
 * with that error and returns true. Any other exception, or any failure when the fallback is null,
 * propagates.
 */
namespace TorveLia.Client.Core.Audio;

public static class MicrophoneStartup
{
    public static bool IsDeviceFailure(Exception error) =>
        error is InvalidOperationException
            or System.Runtime.InteropServices.COMException
            or NotSupportedException
            or ArgumentException
            or IOException
            or UnauthorizedAccessException;

    public static async Task<bool> StartAsync(
        Action start,
        Func<Exception, Task> fallback)
    {
        try
        {
            start();
            return false;
        }
        catch (Exception error) when (fallback is not null && IsDeviceFailure(error))
        {
            await fallback(error);
            return true;
        }
    }
}
