using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using AutoIntake.Services;
using AutoIntake.Stubs;
using AutoIntake.Tests;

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

    /// <summary>The bytes the S3 stand-in holds for a key of the sample intakes' bucket.</summary>
    public static byte[] Stored(string key) => File.ReadAllBytes(Path.Combine(S3Data, "dalnotix-intake", key));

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
