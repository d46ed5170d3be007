using System.Globalization;

namespace AutoIntake.Services;

/// <summary>Sizes and durations as the window shows them.</summary>
public static class Format
{
    static readonly string[] Units = ["B", "KB", "MB", "GB", "TB"];

    public static string Bytes(long bytes)
    {
        double v = bytes;
        var u = 0;
        while (v >= 1024 && u < Units.Length - 1) { v /= 1024; u++; }
        return u == 0 ? $"{bytes} B" : $"{v:0.#} {Units[u]}";
    }

    public static string Duration(TimeSpan t) =>
        t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes} min" :
        t.TotalMinutes >= 1 ? $"{t.Minutes} min" :
        $"{Math.Max(1, t.Seconds)} s";
}

/// <summary>Session names: the UTC start time, so they sort by time and form one key segment.</summary>
public static class SessionTime
{
    internal const string Pattern = "yyyyMMdd'T'HHmmssfff'Z'";

    public static string NewName() => DateTime.UtcNow.ToString(Pattern, CultureInfo.InvariantCulture);
}
