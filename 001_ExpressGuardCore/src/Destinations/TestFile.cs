namespace ExpressGuard.Core.Destinations;

// The connection test must create something the destination's real list/delete
// code then finds - testing the connection and using the destination are the
// same code path, so a green test means the destination actually works.
// name.txt because an object store either sets or guesses the Content-Type
// header from the name, and an extensionless one often arrives as binary.
internal static class TestFile
{
    /// <summary>
    /// A new name on every read: eight hex digits from a fresh Guid, so concurrent tests never
    /// collide and each call gives a different file.
    /// </summary>
    public static string Name => "expressguard-test-" + Guid.NewGuid().ToString("N")[..8] + ".txt";

    /// <summary>
    /// Creates the file in the local temp folder; the caller deletes it.
    /// </summary>
    public static string Create()
    {
        var path = Path.Combine(Path.GetTempPath(), Name);
        File.WriteAllText(path, "ExpressGuard destination test. Safe to delete.");
        return path;
    }
}
