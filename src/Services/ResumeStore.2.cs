using System.Text;
using System.Text.Json;

namespace AutoIntake.Services;

/// <summary>Resume cursor, stored per intake.</summary>
public static class ResumeStore
{
    static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AutoIntake");

    static string FileFor(string intake) => Path.Combine(Dir, $"resume-{intake}.json");

    /// <summary>Load the saved cursor for this intake, or null.</summary>
    public static ResumeState? Load(string intake)
    {
        // Unreadable or malformed files also give null, the same as having no saved cursor.
        try
        {
            var p = FileFor(intake);
            return File.Exists(p)
                ? JsonSerializer.Deserialize(File.ReadAllText(p), AppJson.Default.ResumeState)
                : null;
        }
        catch { return null; }
    }

    /// <summary>Persist the cursor atomically (temp + rename).</summary>
    public static void Save(ResumeState s)
    {
        // The folder must exist before the temp file is written into it.
        Directory.CreateDirectory(Dir);
        var p = FileFor(s.Intake);
        var tmp = p + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(s, AppJson.Default.ResumeState), Encoding.UTF8);
        // A reader sees either the old cursor or the complete new one, never partial JSON.
        File.Move(tmp, p, overwrite: true);
    }

    /// <summary>Drop the cursor once a run finishes cleanly.</summary>
    public static void Delete(string intake)
    {
        // A missing file or a failed delete is ignored.
        try { File.Delete(FileFor(intake)); } catch { }
    }
}
