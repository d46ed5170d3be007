using System.Globalization;

namespace AutoIntake.Services;

/// <summary>One upload session found in the bucket.</summary>
public sealed record RemoteSession(string Session, bool Complete, int Count, long Size)
{
    /// <summary>The session's start in local time, or its name if it isn't one of ours.</summary>
    public string Label =>
        DateTime.TryParseExact(Session, SessionTime.Pattern, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)
            ? "Sent " + t.ToLocalTime().ToString("g") : Session;
    public string Summary => $"{Count} file(s), {Format.Bytes(Size)}" + (Complete ? "" : ", not finished");
}

/// <summary>One file found in the bucket, by its path inside its session.</summary>
public sealed record RemoteFile(string Session, string Path, long Size, DateTime LastModified)
{
    public string Name => Path[(Path.LastIndexOf('/') + 1)..];
    public string SizeText => Format.Bytes(Size);
}
