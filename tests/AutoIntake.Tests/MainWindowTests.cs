using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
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
        Click(window.ContinueButton);
        await Answer(window, "That code didn't work");
        Assert.True(window.CodePanel.IsVisible);

        window.CodeBox.Text = ValidCode;
        Click(window.ContinueButton);
        await Until(() => window.UploadPanel.IsVisible);
        Assert.False(window.CodePanel.IsVisible);
        Assert.Contains("Sam Reyes", window.IntakeInfo.Text);
        Assert.Contains(new DateTimeOffset(2036, 1, 1, 0, 0, 0, TimeSpan.Zero).ToLocalTime().ToString("f"), window.IntakeInfo.Text);
    }

    [AvaloniaFact]
    public async Task Zip_help_closes_with_its_button_Enter_and_Escape()
    {
        var window = new MainWindow();
        window.Show();
        var help = window.GetVisualDescendants().OfType<Button>().First(b => b.Content is "How do I zip many small files?");
        foreach (var key in new Key?[] { Key.Enter, Key.Escape, null })
        {
            Click(help);
            ZipHelpWindow? zip = null;
            await Until(() => (zip = window.OwnedWindows.OfType<ZipHelpWindow>().FirstOrDefault()) != null);
            if (key is { } k) zip!.KeyPress(k, RawInputModifiers.None, PhysicalKey.None, null);
            else Click(zip!.GetVisualDescendants().OfType<Button>().Single(b => b.Content is "Close"));
            await Until(() => window.OwnedWindows.Count == 0);
        }
    }

    [AvaloniaFact]
    public void Keep_on_top_sets_and_clears_Topmost()
    {
        var window = new MainWindow();
        window.Show();
        window.OnTopBox.IsChecked = true;
        Assert.True(window.Topmost);
        window.OnTopBox.IsChecked = false;
        Assert.False(window.Topmost);
    }
}

public class UploadPanelTests
{
    [AvaloniaFact]
    public async Task Dropped_files_go_up_on_Start_and_show_as_received_and_more_files_start_a_new_session()
    {
        var window = await OpenUploadPanel();
        var dir = Path.GetDirectoryName(MakeFile(3, "one.txt"))!;
        MakeFile(4, "two.txt", dir);
        await Drop(window, 2, dir);

        Click(window.StartButton);
        // A marker already stored makes marking the session finished fail: Start tries it again,
        // and files added meanwhile join the unfinished session.
        var marker = MakeFile(0, MarkerKey(Items(window)[0]), Bucket);
        await Answer(window, "Almost done");
        Assert.True(window.StartButton.IsEnabled);
        await Drop(window, 3, MakeFile(6, "late.txt"));
        File.Delete(marker);
        Click(window.StartButton);
        await Answer(window, "All done");
        Assert.All(Items(window), i => Assert.Equal(ItemStatus.Done, i.Status));
        var folder = Path.GetFileName(dir);
        Assert.Equal([folder + "/one.txt", folder + "/two.txt"],
            ((List<RemoteFile>)window.RemoteList.ItemsSource!).Select(f => f.Path).Where(p => p.StartsWith(folder)));

        await Drop(window, 1, MakeFile(5, "three.txt"));
        Assert.Equal("three.txt", Items(window)[0].RelativePath);
    }

    [AvaloniaFact]
    public async Task Adding_skips_junk_links_and_duplicates_numbers_clashes_and_hints_at_many_files()
    {
        var window = await OpenUploadPanel();
        var docs = Path.Combine(TempDir(), "Docs");
        MakeFile(1, "report.pdf", docs);
        MakeFile(1, ".DS_Store", docs);
        MakeFile(1, "sub/Thumbs.db", docs);
        MakeFile(1, "sub/desktop.ini", docs);
        MakeFile(1, "sub/a.txt", docs);
        Directory.CreateSymbolicLink(Path.Combine(docs, "link"), Path.GetDirectoryName(MakeFile(1, "outside.txt"))!);
        await Drop(window, 2, docs);
        Assert.Equal(["Docs/report.pdf", "Docs/sub/a.txt"], Items(window).Select(i => i.RelativePath).Order());

        var otherDocs = Path.GetDirectoryName(MakeFile(1, "Docs/report.pdf"))!;
        await Drop(window, 3, docs, otherDocs);
        Assert.Equal("Docs/report (2).pdf", Items(window)[2].RelativePath);

        var many = TempDir();
        for (var n = 0; n < 1000; n++) File.WriteAllBytes(Path.Combine(many, $"{n}.txt"), []);
        await Drop(window, 1003, many);
        await Answer(window, "That's a lot of files");
    }

    [AvaloniaFact]
    public async Task Removing_an_uploading_file_asks_then_stops_aborts_and_leaves_out_only_that_file()
    {
        var window = await OpenUploadPanel();
        await Drop(window, 2, MakeFile(200 << 20, "big.bin"), MakeFile(10, "small.txt"));
        var big = Items(window).Single(i => i.RelativePath == "big.bin");
        Click(window.StartButton);
        await UploadStarted(big);
        var uploadId = ResumeStore.Load("demo-2026-001")!.Files.Single(f => f.LocalPath == big.LocalPath).UploadId!;

        window.CaptureRenderedFrame();
        Click(window.QueueList.GetVisualDescendants().OfType<Button>().First(b => b.DataContext == big));
        await Answer(window, "Stop sending this file?");
        await Until(() => !Items(window).Contains(big));
        Assert.DoesNotContain(ResumeStore.Load("demo-2026-001")?.Files ?? [], f => f.LocalPath == big.LocalPath);

        await Answer(window, "All done");
        var manifest = StoredManifest(Items(window)[0]);
        Assert.Equal(["small.txt"], manifest.Files.Select(f => f.Path));
        Assert.Empty(manifest.Failed);
        await Until(() => !Directory.Exists(Path.Combine(S3Data, ".uploads", uploadId)));
    }

    [AvaloniaFact]
    public async Task Pause_keeps_the_resume_file_and_Clear_list_empties_it_and_the_list()
    {
        var window = await OpenUploadPanel();
        await Drop(window, 1, MakeFile(200 << 20, "big.bin"));
        Click(window.StartButton);
        await UploadStarted(Items(window)[0]);
        Assert.False(window.ClearButton.IsEnabled);

        Click(window.CancelButton);
        await Answer(window, "Pause the upload?");
        await Until(() => window.OverallText.Text?.StartsWith("Paused") == true);
        Assert.Equal("Continue upload", window.StartButton.Content);
        Assert.Equal(ItemStatus.Cancelled, Items(window)[0].Status);
        Assert.False(ResumeStore.Load("demo-2026-001")!.Files[0].Done);
        Assert.Contains("Upload paused", File.ReadAllText(AuditLog.Path));

        Click(window.ClearButton);
        Assert.Empty(Items(window));
        Assert.Null(ResumeStore.Load("demo-2026-001"));
    }

    [AvaloniaFact]
    public async Task Closing_asks_first_and_while_uploading_pauses_and_keeps_the_resume_file()
    {
        var window = await OpenUploadPanel();
        await Drop(window, 1, MakeFile(10, "small.txt"));
        window.Close();
        Assert.Contains("finish later", (await Answer(window, "Quit DALNOTIX Secure Upload?", yes: false)).Body.Text);
        Click(window.StartButton);
        await Answer(window, "All done");
        window.Close();
        await Answer(window, "Close DALNOTIX Secure Upload?", yes: false);
        Assert.True(window.IsVisible);

        await Drop(window, 1, MakeFile(200 << 20, "big.bin"));
        Click(window.StartButton);
        await UploadStarted(Items(window)[0]);
        window.Close();
        Assert.Contains("still uploading", (await Answer(window, "Quit DALNOTIX Secure Upload?")).Body.Text);
        await Until(() => !window.IsVisible);
        var left = ResumeStore.Load("demo-2026-001")!.Files.Single();
        Assert.False(left.Done);
        Assert.NotNull(left.UploadId);
    }

    [AvaloniaFact]
    public async Task The_name_is_recorded_in_the_manifest_and_log_and_filled_in_at_the_next_start()
    {
        var window = await OpenUploadPanel("Ann Lee");
        await Drop(window, 1, MakeFile(10, "small.txt"));
        Click(window.StartButton);
        await Answer(window, "All done");
        var sent = Items(window)[0];

        Assert.Equal("Ann Lee", StoredManifest(sent).Uploader);
        var log = File.ReadAllText(AuditLog.Path);
        Assert.Matches(@"\d{4}-\d\d-\d\d_DALNOTIX-Secure-Upload-log\.txt$", AuditLog.Path);
        Assert.Contains(AuditLog.Path, (string)ToolTip.GetTip(window.VersionText)!);
        Assert.Contains("Code accepted: intake demo-2026-001", log);
        Assert.Contains($"done    small.txt  10 bytes  SHA-256 {sent.Sha256}", log);
        Assert.Contains("finished: 1 file(s), 10 bytes", log);
        Assert.Equal("Ann Lee", new MainWindow().NameBox.Text);
    }

    [AvaloniaFact]
    public async Task A_failed_file_can_be_retried_or_left_out_when_finishing()
    {
        var window = await OpenUploadPanel();
        var a = MakeFile(10, "a.txt");
        var b = MakeFile(10, "b.txt");
        await Drop(window, 2, a, b);
        File.Delete(a);
        File.Delete(b);
        Click(window.StartButton);
        await Answer(window, "Some files didn't upload");
        Assert.All(Items(window), i => Assert.Equal(ItemStatus.Failed, i.Status));
        Assert.Contains("FAILED  a.txt", File.ReadAllText(AuditLog.Path));

        MakeFile(10, "a.txt", Path.GetDirectoryName(a));
        Click(window.RetryButton);
        await Answer(window, "Some files didn't upload");
        Click(window.FinishButton);
        await Answer(window, "Finish without the failed files?");
        await Answer(window, "All done");
        var manifest = StoredManifest(Items(window)[0]);
        Assert.Equal(["a.txt"], manifest.Files.Select(f => f.Path));
        Assert.Equal(["b.txt"], manifest.Failed.Select(f => f.Path));
        Assert.False(window.RetryButton.IsVisible || window.FinishButton.IsVisible || window.StartButton.IsEnabled);

        await Drop(window, 1, MakeFile(5, "c.txt"));
        Assert.Equal("c.txt", Items(window)[0].RelativePath);
    }
}
