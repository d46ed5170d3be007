using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using AutoIntake.Services;
using AutoIntake.Views;
using static AutoIntake.Tests.TestApp;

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

    [AvaloniaFact]
    public async Task A_valid_code_opens_the_upload_panel_and_an_unknown_one_says_so()
    {
        var window = new MainWindow();
        window.Show();

        window.CodeBox.Text = "K7QF9-XTRM2-WDPB4-H6NVZ-3J8KC";
        window.ContinueButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => window.OwnedWindows.Count > 0);
        var message = (MessageWindow)window.OwnedWindows[0];
        Assert.Equal("That code didn't work", message.Heading.Text);
        message.Close();
        Assert.True(window.CodePanel.IsVisible);

        window.CodeBox.Text = ValidCode;
        window.ContinueButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => window.UploadPanel.IsVisible);
        Assert.False(window.CodePanel.IsVisible);
        Assert.Contains("Sam Reyes", window.IntakeInfo.Text);
        Assert.Contains(new DateTimeOffset(2036, 1, 1, 0, 0, 0, TimeSpan.Zero).ToLocalTime().ToString("f"), window.IntakeInfo.Text);
    }
}

public class SendTests
{
    [AvaloniaFact]
    public async Task Dropped_files_go_up_on_Start_and_show_as_received()
    {
        var window = new MainWindow();
        window.Show();
        window.CodeBox.Text = ValidCode;
        window.ContinueButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => window.UploadPanel.IsVisible);

        var dir = TempDir();
        File.WriteAllText(Path.Combine(dir, "one.txt"), "one");
        File.WriteAllText(Path.Combine(dir, "two.txt"), "two");
        var data = new DataTransfer();
        data.Add(DataTransferItem.CreateFile((await window.StorageProvider.TryGetFolderFromPathAsync(new Uri(dir)))!));
        window.CaptureRenderedFrame();
        var at = window.DropZone.TranslatePoint(new Point(20, 20), window)!.Value;
        window.DragDrop(at, RawDragEventType.DragEnter, data, DragDropEffects.Copy);
        window.DragDrop(at, RawDragEventType.Drop, data, DragDropEffects.Copy);
        var items = (IList<UploadItem>)window.QueueList.ItemsSource!;
        await Until(() => items.Count == 2);

        window.StartButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => window.OwnedWindows.Count > 0);
        Assert.Equal("All done", ((MessageWindow)window.OwnedWindows[0]).Heading.Text);
        Assert.All(items, i => Assert.Equal(ItemStatus.Done, i.Status));
        var folder = Path.GetFileName(dir);
        Assert.Equal([folder + "/one.txt", folder + "/two.txt"], ((List<RemoteFile>)window.RemoteList.ItemsSource!).Select(f => f.Path));
    }
}
