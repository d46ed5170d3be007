using System.ComponentModel;
using Avalonia.Threading;

namespace AutoIntake.Services;

public enum ItemStatus { Waiting, Uploading, Done, Failed, Cancelled }

/// <summary>One row of the "To send" list.</summary>
public sealed class UploadItem : INotifyPropertyChanged
{
    ItemStatus _status;
    string? _error;
    long _bytesSent;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string LocalPath { get; init; } = "";
    public string RelativePath { get; init; } = "";
    public long Size { get; init; }
    public string? Key { get; set; }
    public string? Sha256 { get; set; }
    /// <summary>Set when the row is taken off the list, so its worker can tell removal from a pause.</summary>
    public bool Removed { get; set; }
    /// <summary>This file's own cancellation while it uploads.</summary>
    public CancellationTokenSource? Cts { get; set; }

    public ItemStatus Status
    {
        get => _status;
        set { _status = value; Changed(nameof(Status), nameof(StatusText), nameof(Percent), nameof(CanRemove)); }
    }

    public string? Error
    {
        get => _error;
        set { _error = value; Changed(nameof(Error), nameof(StatusText)); }
    }

    /// <summary>Set from the part tasks' threads while parts go up.</summary>
    public long BytesSent
    {
        get => Interlocked.Read(ref _bytesSent);
        set { Interlocked.Exchange(ref _bytesSent, value); Changed(nameof(BytesSent), nameof(Percent), nameof(StatusText)); }
    }

    public string SizeText => Format.Bytes(Size);

    public double Percent => Size == 0 ? (Status == ItemStatus.Done ? 100 : 0) : BytesSent * 100.0 / Size;

    public string StatusText => Status switch
    {
        ItemStatus.Uploading => $"Sending {Percent:0}%",
        ItemStatus.Done => "Done",
        ItemStatus.Failed => Error is null ? "Failed" : "Failed: " + Error,
        ItemStatus.Cancelled => "Paused",
        _ => "Waiting"
    };

    /// <summary>A file that has arrived stays on the list.</summary>
    public bool CanRemove => Status != ItemStatus.Done;

    // Bindings may only be touched on the UI thread, so notifications from other threads are posted there.
    void Changed(params string[] names)
    {
        if (PropertyChanged is null) return;
        if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Post(() => Changed(names)); return; }
        foreach (var n in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
