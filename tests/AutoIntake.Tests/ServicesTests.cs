/*
 * Checks three AuditLog and ResumeStore behaviours: which uploader name is read from the newest
 * log, how a wrapped exception is turned into one line of text, and whether a saved resume state
 * is read back intact. The log test writes files next to AuditLog.Path and deletes them
 * afterwards. The resume test writes its state under the app's local data folder.
 */
using System.Reflection;
using AutoIntake.Services;

namespace AutoIntake.Tests;

public class ServicesTests
{
    [Fact]
    public void LastUploaderName_reads_the_newest_log_and_the_last_sent_by()
    {
        var dir = Path.GetDirectoryName(AuditLog.Path)!;
        // The 2999 dates sort after any real log in the folder, so the newer file is the one read.
        var newer = Path.Combine(dir, "2999-01-02_DALNOTIX-Secure-Upload-log.txt");
        var older = Path.Combine(dir, "2999-01-01_DALNOTIX-Secure-Upload-log.txt");
        try
        {
            File.WriteAllText(older, "Upload started: session s, 1 file(s), 1 B, sent by Old\n");
            // One line holds two "sent by" parts, and the expected name is the last one on it.
            File.WriteAllText(newer, "Upload started: session s, 1 file(s), 1 B, sent by X, sent by Zed\n  done    a.txt\n");
            Assert.Equal("Zed", AuditLog.LastUploaderName());

            // A 101-character name gives null, not the name.
            File.WriteAllText(newer, "Upload started: session s, 1 file(s), 1 B, sent by " + new string('n', 101) + "\n");
            Assert.Null(AuditLog.LastUploaderName());
        }
        finally
        {
            // Deleting in finally keeps a failed assertion from leaving far-future logs that later
            // runs would read.
            File.Delete(newer);
            File.Delete(older);
        }
    }

    [Fact]
    public void Describe_unwraps_the_plumbing_and_keeps_one_line()
    {
        // The expected text drops the AggregateException and TargetInvocationException layers and
        // turns the message's newline into a space.
        var wrapped = new AggregateException(new TargetInvocationException(new IOException("disk\nfull")));
        Assert.Equal("IOException: disk full", AuditLog.Describe(wrapped));
        // An ordinary inner exception is not unwrapped; the outer type and message are reported.
        Assert.Equal("InvalidOperationException: outer", AuditLog.Describe(new InvalidOperationException("outer", new IOException("inner"))));
    }

    [Fact]
    public void ResumeStore_reads_back_what_it_saved_and_a_corrupt_file_as_none()
    {
        var state = new ResumeState
        {
            Intake = "resume-test", Session = "s", Started = DateTimeOffset.UtcNow, Uploader = "Ann",
            Files = [new ResumeFile { LocalPath = "/x/a.bin", RelativePath = "a.bin", Size = 5, LastWriteUtc = DateTime.UtcNow, UploadId = "u", PartSize = 7, Checksum = "CRC32" }]
        };
        ResumeStore.Save(state);
        var back = ResumeStore.Load("resume-test")!;
        Assert.Equal((state.Session, state.Started, state.Uploader), (back.Session, back.Started, back.Uploader));
        var (f, g) = (state.Files[0], back.Files.Single());
        Assert.Equal((f.LocalPath, f.Size, f.LastWriteUtc, f.UploadId, f.PartSize, f.Checksum, f.Done), (g.LocalPath, g.Size, g.LastWriteUtc, g.UploadId, g.PartSize, g.Checksum, g.Done));

        // Overwrites the saved file with truncated JSON; Load must return null rather than throw.
        File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AutoIntake", "resume-resume-test.json"), "{\"Files\": [");
        Assert.Null(ResumeStore.Load("resume-test"));
    }
}
