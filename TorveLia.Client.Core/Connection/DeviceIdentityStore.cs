namespace TorveLia.Client.Core.Connection;

/// <summary>
/// Creates and reads the local random identity for this device.
/// </summary>
public sealed class DeviceIdentityStore
{
    private readonly string _filePath;

    /// <summary>
    /// Initializes a device identity store using the supplied absolute file path.
    /// </summary>
    /// <param name="filePath">Absolute path to the device identity file.</param>
    /// <exception cref="ArgumentException">Thrown when the file path is empty.</exception>
    public DeviceIdentityStore(string filePath)
    {
        // Resolving to a full path once keeps the file fixed even if the working directory changes
        // later.
        _filePath = !string.IsNullOrWhiteSpace(filePath)
            ? Path.GetFullPath(filePath)
            : throw new ArgumentException($"A {nameof(filePath)} path is required.", nameof(filePath));
    }

    /// <summary>
    /// Gets or creates the random local device identity.
    /// </summary>
    /// <returns>A 32-character hexadecimal device identity.</returns>
    /// <exception cref="InvalidDataException">Thrown when the saved identity is invalid.</exception>
    /// <exception cref="IOException">Thrown when the identity file cannot be read or written.</exception>
    /// <exception cref="UnauthorizedAccessException">Thrown when the identity file cannot be accessed.</exception>
    public string GetOrCreate()
    {
        if (File.Exists(_filePath))
        {
            var saved = File.ReadAllText(_filePath).Trim();
            // A corrupt file throws instead of being replaced, so the identity is never silently
            // changed.
            return Guid.TryParseExact(saved, "N", out _) ? saved : throw new InvalidDataException("The saved device identity is invalid.");
        }

        var id = Guid.NewGuid().ToString("N");
        // GetDirectoryName is non-null here because the path was made absolute in the constructor.
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        // A unique temporary name lets concurrent creators write without touching each other's
        // files.
        var temp = $"{_filePath}.{Guid.NewGuid():N}.new";
        File.WriteAllText(temp, id);
        // Moving without overwrite makes creation first-writer-wins; a losing process deletes its
        // temp file and adopts the saved identity.
        try { File.Move(temp, _filePath, overwrite: false); return id; }
        catch (IOException) when (File.Exists(_filePath)) { File.Delete(temp); var winner = File.ReadAllText(_filePath).Trim(); return Guid.TryParseExact(winner, "N", out _) ? winner : throw new InvalidDataException("The saved device identity is invalid."); }
    }
}
