namespace AutoIntake.Services;

/// <summary>A session's finished marker, `_COMPLETE.json`.</summary>
public sealed class Manifest
{
    public string Intake { get; set; } = "";
    public string Label { get; set; } = "";
    public string Box { get; set; } = "";
    public string Session { get; set; } = "";
    public string Prefix { get; set; } = "";
    public List<ManifestFile> Files { get; set; } = [];
    public List<ManifestFailure> Failed { get; set; } = [];
    public long TotalBytes { get; set; }
    public DateTimeOffset Started { get; set; }
    public DateTimeOffset Finished { get; set; }
    public string Uploader { get; set; } = "";
    public string Machine { get; set; } = "";
    public string Os { get; set; } = "";
    public string AppVersion { get; set; } = "";
}

public sealed class ManifestFile
{
    public string Path { get; set; } = "";
    public string Key { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}

public sealed class ManifestFailure
{
    public string Path { get; set; } = "";
    public string Error { get; set; } = "";
}
