namespace GalneTro.Interop.Native;

public static class RuntimeSecurityLog
{
    /// <summary>
    /// Writes a short diagnostic line to the user's local application data directory.
    /// Logging is intentionally best-effort and must never throw.
    /// </summary>
    public static void Report(string message, Exception? exception = null)
    {
        // Every failure is swallowed, including a missing folder, a denied write or a file lock
        // held elsewhere, so reporting cannot crash a caller.
        try
        {
            var baseDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalneTro",
                "logs");

            Directory.CreateDirectory(baseDirectory);

            var logPath = Path.Combine(baseDirectory, "runtime-security.log");
            var builder = new System.Text.StringBuilder();

            // The local time is written with its offset, so entries stay unambiguous across
            // time-zone changes.
            builder.Append('[').Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz")).Append("] ");
            builder.Append(message);

            if (exception is not null)
            {
                builder.Append(" :: ").Append(exception.GetType().Name).Append(": ").Append(exception.Message);
            }

            // The lock serialises appends within this process only. Other processes can still
            // interleave their lines.
            lock (Sync)
            {
                File.AppendAllText(logPath, builder.AppendLine().ToString(), System.Text.Encoding.UTF8);
            }
        }
        catch
        {
            // Logging is a convenience feature, never a dependency.
        }
    }

    /// <summary>
    /// This field is initialised before Report can run, because static initialisers complete before
    /// first use.
    /// </summary>
    private static readonly object Sync = new();
}
