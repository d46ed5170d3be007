using Avalonia;
using Avalonia.Headless;
using AutoIntake.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]

namespace AutoIntake.Tests;

/// <summary>The app as Program builds it, drawn by Skia on the headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => Program.BuildAvaloniaApp()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
