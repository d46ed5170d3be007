using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Threading;
using AutoIntake.Services;
using AutoIntake.Stubs;
using AutoIntake.Tests;
using AutoIntake.Views;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
// The stand-ins' addresses and the app's settings are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoIntake.Tests;

/// <summary>The app as Program builds it, drawn by Skia on the headless platform, against the stand-ins.</summary>
public static class TestApp
{
    public const string ValidCode = "D3MQ7-T8VXC-4PWNZ-R6KHA-92JFB";
    public const string ExpiredCode = "E5XPR-NW4TC-8ZKQM-3HVDA-7GJ2B";
    public static readonly string Intakes = Path.Combine(AppContext.BaseDirectory, "intakes");
    public static string IntakeUrl = "";
    public static readonly string S3Data = TempDir();

    public static AppBuilder BuildAvaloniaApp() => Program.BuildAvaloniaApp()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>Keeps resume files out of the user's folders and starts the stand-ins on free ports.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TempDir());
        ConfigClient.BaseUrl = IntakeUrl = IntakeApi.Start("http://127.0.0.1:0", Intakes).Urls.First();
        Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", S3StandIn.Start("http://127.0.0.1:0", S3Data).Urls.First());
    }

    /// <summary>Where the S3 stand-in keeps the sample intakes' bucket.</summary>
    public static readonly string Bucket = Path.Combine(S3Data, "dalnotix-intake");

    /// <summary>The bytes the S3 stand-in holds for a key of the sample intakes' bucket.</summary>
    public static byte[] Stored(string key) => File.ReadAllBytes(Path.Combine(Bucket, key));

    /// <summary>The key of the finished marker of the session this row was sent in.</summary>
    public static string MarkerKey(UploadItem sent) => sent.Key![..^sent.RelativePath.Length] + "_COMPLETE.json";

    public static Manifest StoredManifest(UploadItem sent) => JsonSerializer.Deserialize(Stored(MarkerKey(sent)), AppJson.Default.Manifest)!;

    /// <summary>A file of the given size, written sparse so big ones cost no time.</summary>
    public static string MakeFile(long size, string name = "file.bin", string? dir = null)
    {
        var path = Path.Combine(dir ?? TempDir(), name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var fs = File.Create(path);
        fs.SetLength(size);
        return path;
    }

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static IList<UploadItem> Items(MainWindow window) => (IList<UploadItem>)window.QueueList.ItemsSource!;

    /// <summary>A main window past the code panel with the valid sample code, and no earlier run to resume.</summary>
    public static async Task<MainWindow> OpenUploadPanel(string name = "")
    {
        ResumeStore.Delete("demo-2026-001");
        var window = new MainWindow();
        window.Show();
        window.NameBox.Text = name;
        window.CodeBox.Text = ValidCode;
        Click(window.ContinueButton);
        await Until(() => window.UploadPanel.IsVisible);
        window.CaptureRenderedFrame();
        return window;
    }

    /// <summary>Drops files and folders on the drop zone, then waits until the list holds this many rows.</summary>
    public static async Task Drop(MainWindow window, int rows, params string[] paths)
    {
        var data = new DataTransfer();
        foreach (var p in paths)
            data.Add(DataTransferItem.CreateFile(Directory.Exists(p)
                ? await window.StorageProvider.TryGetFolderFromPathAsync(new Uri(p))
                : await window.StorageProvider.TryGetFileFromPathAsync(new Uri(p))));
        var at = window.DropZone.TranslatePoint(new Point(20, 20), window)!.Value;
        window.DragDrop(at, RawDragEventType.DragEnter, data, DragDropEffects.Copy);
        window.DragDrop(at, RawDragEventType.Drop, data, DragDropEffects.Copy);
        await Until(() => Items(window).Count == rows);
    }

    /// <summary>Waits for the message with this heading and answers it.</summary>
    public static async Task<MessageWindow> Answer(Window owner, string heading, bool yes = true)
    {
        MessageWindow? message = null;
        await Until(() => (message = owner.OwnedWindows.OfType<MessageWindow>().FirstOrDefault(m => m.Heading.Text == heading)) != null);
        Click(yes ? message!.YesButton : message!.NoButton);
        await Until(() => !owner.OwnedWindows.Contains(message));
        return message;
    }

    /// <summary>Waits until the resume file holds the multipart upload id of this row's file.</summary>
    public static Task UploadStarted(UploadItem item) => Until(() =>
        ResumeStore.Load("demo-2026-001")?.Files.Any(f => f.LocalPath == item.LocalPath && f.UploadId != null) == true);

    public static string TempDir() => Directory.CreateTempSubdirectory("autointake-test-").FullName;

    /// <summary>Runs the UI thread's jobs until the condition holds.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var end = DateTime.UtcNow.AddSeconds(60); !condition(); await Task.Delay(20))
        {
            Dispatcher.UIThread.RunJobs();
            if (DateTime.UtcNow > end) throw new TimeoutException("the condition never held");
        }
    }
}
