using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using AutoIntake.Views;

namespace AutoIntake.Tests;

public class MainWindowTests
{
    [AvaloniaFact]
    public void Opens_on_the_code_panel_and_enables_Continue_only_for_a_valid_code()
    {
        var window = new MainWindow();
        window.Show();

        Assert.True(window.CodePanel.IsVisible);
        Assert.False(window.UploadPanel.IsVisible);
        Assert.False(window.ContinueButton.IsEnabled);

        window.CodeBox.Text = "k7qf9-xtrm2-wdpb4-h6nvz-3j8ko";
        Dispatcher.UIThread.RunJobs();
        Assert.True(window.ContinueButton.IsEnabled);

        window.CodeBox.Text = "K7QF9-XTRM2-WDPB4-H6NVZ-3J8KU";
        Dispatcher.UIThread.RunJobs();
        Assert.False(window.ContinueButton.IsEnabled);
    }
}
