namespace AutoIntake.Services;

/// <summary>The saved cursor of one upload session, written by ResumeStore.</summary>
public sealed class ResumeState
{
    public string Intake { get; set; } = "";
    public string Session { get; set; } = "";
    public DateTimeOffset Started { get; set; }
    public string Uploader { get; set; } = "";
    public List<ResumeFile> Files { get; set; } = [];
}

/// <summary>One file of a session and how far it got.</summary>
public sealed class ResumeFile
{
    public string LocalPath { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public long Size { get; set; }
    public DateTime LastWriteUtc { get; set; }
    /// <summary>The multipart upload the parts already sent belong to.</summary>
    public string? UploadId { get; set; }
    public string? Sha256 { get; set; }
    public long PartSize { get; set; }
    public string? Checksum { get; set; }
    public bool Done { get; set; }
}
