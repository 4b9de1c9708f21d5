/*
 * Writes and reads the watchdog's heartbeat file: one monotonic tick stamp in invariant decimal
 * digits. Both sides open the file with read, write and delete sharing, so the writer never fails
 * because the watchdog is reading it and either side may delete it. A stamp is written in place
 * with a single write; stamps only grow, so the new text covers the old one, and a reader that
 * catches a half-written or empty file gets null, which the watchdog ignores.
 */
using System.Globalization;
using System.Text;

namespace SyvoLio.Networking;

internal static class CaptureHeartbeat
{
    internal static void Write(string path, long stamp)
    {
        var bytes = Encoding.ASCII.GetBytes(stamp.ToString(CultureInfo.InvariantCulture));
        using var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        file.Write(bytes);
        // Cuts any longer leftover, e.g. from a stamp written before a reboot.
        file.SetLength(bytes.Length);
    }

    /// <summary>
    /// Reads at most 32 bytes; text that is not a whole invariant integer gives null. A missing
    /// file throws FileNotFoundException, an IOException the watchdog already catches.
    /// </summary>
    internal static long? Read(string path)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var buffer = new byte[32];
        var length = file.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
        return long.TryParse(Encoding.ASCII.GetString(buffer, 0, length), NumberStyles.None, CultureInfo.InvariantCulture, out var stamp) ? stamp : null;
    }
}
