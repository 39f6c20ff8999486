namespace GarmeTo.POS.Services;

/// <summary>
/// Tiny running <c>till.log</c> next to the database.
/// </summary>
public static class TillLog
{
    /// <summary>
    /// Serializes appends from concurrent callers so their lines do not interleave in the file.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// <c>till.log</c> in the database's directory; just <c>till.log</c> when
    /// that directory cannot be resolved.
    /// </summary>
    public static string Path
    {
        get
        {
            try
            {
                return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(PosHome.DbPath) ?? ".", "till.log");
            }
            catch
            {
                return "till.log";
            }
        }
    }

    /// <summary>Append-only, best-effort, thread-safe trace line.</summary>
    public static void Write(string area, string message)
    {
        try
        {
            lock (Gate)
            {
                // The path is resolved again on every write, and any IO failure is swallowed so
                // logging never throws to the caller.
                System.IO.File.AppendAllText(Path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{area}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }
}
