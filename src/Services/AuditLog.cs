using System.Text;

namespace AutoIntake.Services;

/// Append-only audit log of every send that actually happened.
/// File name `yyyy-MM-dd_DALNOTIX-Secure-Upload-log.txt`.
public static class AuditLog
{
    /// The literal part that marks one of our log files, whichever folder it lands in. Everything
    /// before it is the date.
    private const string Suffix = "_DALNOTIX-Secure-Upload-log.txt";

    private static readonly object Lock = new();
    private static string? _path;

    /// The file this session writes to, created on first use. Computed once; the name carries the
    /// date, so every session on the same day appends to the same file.
    /// Lands, in order: beside the binary (next to the .app); else MyDocuments\DALNOTIX Secure Upload;
    /// else LocalApplicationData\AutoIntake; else the temp folder.
    public static string Path => _path ??= Choose();

    private static string Choose()
    {
        string name = DateTime.Now.ToString("yyyy-MM-dd") + Suffix; // one log per day
        // Environment.ProcessPath can be null, so the folder falls back to
        // AppContext.BaseDirectory.
        string beside = System.IO.Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
        var folders = new List<string>();
        int bundle = beside.IndexOf(".app/Contents/", StringComparison.Ordinal);
        // Slicing to bundle + 4 keeps the path up to and including ".app", so its parent is the
        // folder holding the bundle; "/x/Foo.app/Contents/MacOS" gives "/x".
        if (bundle > 0) folders.Add(System.IO.Path.GetDirectoryName(beside[..(bundle + 4)])!); // next to the .app
        else folders.Add(beside);
        // Fallbacks: Documents first, then local app data.
        folders.Add(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DALNOTIX Secure Upload"));
        folders.Add(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AutoIntake"));
        // The first folder that both creates and opens the file wins; the temp folder is used only
        // when all three fail.
        foreach (string dir in folders)
            try { Directory.CreateDirectory(dir); string path = System.IO.Path.Combine(dir, name);
                  // Prove the file can be opened, not just the folder created.
                  using (File.Open(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { }
                  return path; }
            catch { }                       // that folder won't take it; try the next one
        return System.IO.Path.Combine(System.IO.Path.GetTempPath(), name);
    }

    public static void Write(string line)
    {
        // The lock serializes appends within this process; other processes can still write because
        // the probe opened with FileShare.ReadWrite.
        lock (Lock)
            try { File.AppendAllText(Path, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}  {line}{Environment.NewLine}", Encoding.UTF8); }
            catch { }                       // never let logging break the app
    }

    /// Who sent the last thing that actually went through, taken from the newest log files' last
    /// real send ("Upload started: <case> → <bucket>/<prefix>, sent by <name>").
    public static string? LastUploaderName()
    {
        try
        {
            // Ordinal descending order on names that start with yyyy-MM-dd puts the newest day
            // first, and Take(50) caps the files read.
            foreach (string file in Directory.EnumerateFiles(System.IO.Path.GetDirectoryName(Path)!,
                "*DALNOTIX-Secure-Upload-log.txt").OrderByDescending(f => System.IO.Path.GetFileName(f), StringComparer.Ordinal).Take(50))
                foreach (string l in File.ReadLines(file).Reverse())
                    if (l.Contains("Upload started:"))
                    {
                        // LastIndexOf takes the last ", sent by " on the line, so a case name
                        // containing that text does not shift the name.
                        int i = l.LastIndexOf(", sent by ", StringComparison.Ordinal);
                        if (i >= 0)
                        {
                            string name = l[(i + ", sent by ".Length)..].Trim();
                            // An empty or over-100-character name gives null instead of a
                            // pre-fill; the search stops at the first matching line that has ",
                            // sent by ".
                            return name.Length is > 0 and <= 100 ? name : null;
                        }
                    }
        }
        catch { }
        return null;
    }

    public static void Started()
    {
        string? v = typeof(AuditLog).Assembly.GetName().Version?.ToString(3);
        Write($"=== DALNOTIX Secure Upload {v} started on {Environment.MachineName} " +
              $"({System.Runtime.InteropServices.RuntimeInformation.OSDescription}), user {Environment.UserName}");
    }

    /// Unwraps the AggregateException / TargetInvocationException plumbing the SDK and task
    /// machinery wrap real failures in, and says what went wrong on one line.
    public static string Describe(Exception e)
    {
        Exception inner = e;
        // Only these two wrapper types are peeled; any other exception with an inner one is
        // described as it stands.
        while (inner.InnerException != null && inner is AggregateException or System.Reflection.TargetInvocationException)
            inner = inner.InnerException;
        // Line breaks in the message are flattened so every log entry stays on one line.
        return inner.GetType().Name + ": " + inner.Message.ReplaceLineEndings(" ");
    }
}
