/*
 * Drives one upload session from start to end: an intake code is checked with the config service,
 * then the chosen files and folders upload several at a time, and a manifest marks the session
 * finished. `_items` holds the rows on screen. `_files` maps each row to its `ResumeFile` in
 * `_state`, and `_state` is saved through `ResumeStore` so an interrupted session can carry on
 * later. `OnContinue` must succeed first, because it sets `_cfg` and `_up`; every upload and
 * listing call needs them. `RunUpload` creates or reuses `_state`, registers the rows, and runs
 * `Worker` tasks until the queue is empty. It then either pauses, reports failures or calls
 * `Finish`. Two timers refresh the progress line each second and the server's list of received
 * files every 20 seconds.
 */
using System.Collections.ObjectModel;
using System.Net;
using Amazon.S3;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AutoIntake.Crypto;
using AutoIntake.Services;

namespace AutoIntake.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Number of `Worker` tasks started on each pass of `RunUpload`, so at most this many files
    /// upload at the same time.
    /// </summary>
    const int ParallelFiles = 4;

    /// <summary>System junk files found in dropped folders; such files are skipped.</summary>
    static readonly HashSet<string> Junk = new(StringComparer.OrdinalIgnoreCase)
        { ".DS_Store", "Thumbs.db", "desktop.ini" };

    /// <summary>Past this many files the list is advised to be zipped first.</summary>
    const int ManyFilesHint = 1000;

    /// <summary>
    /// Rows shown in the queue list. Workers choose their next file from here by `Status`, and
    /// changes to it must happen on the UI thread.
    /// </summary>
    readonly ObservableCollection<UploadItem> _items = [];
    /// <summary>
    /// Set only once a code has been accepted. It stays null until then, and every upload path
    /// returns early while it is null.
    /// </summary>
    IntakeConfig? _cfg;
    /// <summary>
    /// Built from `_cfg` right after the code is accepted. It is used for uploads, aborts, listings
    /// and the manifest.
    /// </summary>
    Uploader? _up;
    /// <summary>
    /// Saved state of the current session. It is null when no session is held: before the first
    /// run, and after `Finish` or Clear.
    /// </summary>
    ResumeState? _state;
    /// <summary>
    /// Links each row to its entry in `_state.Files`, so removing a row can also remove its saved
    /// entry. `Register` fills it.
    /// </summary>
    readonly Dictionary<UploadItem, ResumeFile> _files = [];
    /// <summary>
    /// Cancels the whole run. Each file's own token source is linked to it, so one cancel stops
    /// every worker.
    /// </summary>
    CancellationTokenSource? _cts;
    bool _running;
    /// <summary>
    /// Lets the second close request through after the user has confirmed, since `OnClosing`
    /// cancels the first one.
    /// </summary>
    bool _closeConfirmed;
    readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Bytes sent at the previous tick. With `_lastTick`, this gives the speed between ticks.
    /// </summary>
    long _lastBytes;
    DateTime _lastTick = DateTime.UtcNow;
    double _speed; // bytes per second, smoothed

    public MainWindow()
    {
        InitializeComponent();
        // The list binds to the observable collection, so adding and removing rows updates the
        // view directly.
        QueueList.ItemsSource = _items;
        // `ToString(3)` keeps major, minor and build. "?" is shown when the assembly carries no
        // version.
        VersionText.Text = "v" + (typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "?");
        ToolTip.SetTip(VersionText, "Log of this computer's uploads: " + AuditLog.Path);

        // Drops are handled only on the drop zone. `DragOver` advertises Copy so the drop is
        // accepted.
        DropZone.AddHandler(DragDrop.DropEvent, OnDrop);
        DropZone.AddHandler(DragDrop.DragOverEvent,
            (_, e) => e.DragEffects = DragDropEffects.Copy);

        // Runs on the UI thread every second, whether or not an upload is running. `UpdateTotals`
        // resets the speed when idle.
        _tick.Tick += (_, _) => UpdateTotals();
        // Only starts once `OnContinue` has shown the upload panel. Before that `_up` is null and
        // `RefreshRemote` returns at once.
        _refresh.Tick += async (_, _) => await RefreshRemote();
        Closing += OnClosing;
        Opened += (_, _) => CodeBox.Focus();

        // The uploader's name is prefilled from the last name recorded in the local audit log.
        AuditLog.Started();
        NameBox.Text = AuditLog.LastUploaderName();
    }

    /// <summary>
    /// Continue is enabled only while the text normalizes to a valid code.
    /// </summary>
    void OnCodeChanged(object? sender, TextChangedEventArgs e)
        => ContinueButton.IsEnabled = IntakeCode.Normalize(CodeBox.Text) is not null;

    async void OnContinue(object? sender, RoutedEventArgs e)
    {
        // The text is normalized again here because it may have changed since the button was
        // enabled.
        var normalized = IntakeCode.Normalize(CodeBox.Text);
        if (normalized is null) return;

        ContinueButton.IsEnabled = false;
        CheckingPanel.IsVisible = true;
        ConfigResult result;
        // The `finally` restores the button and hides the spinner whether the fetch returns or
        // throws.
        try { result = await ConfigClient.FetchAsync(normalized); }
        finally { CheckingPanel.IsVisible = false; ContinueButton.IsEnabled = true; }

        // The `Ok` and `Expired` results carry a `Config`, which is why both of those arms
        // dereference it.
        AuditLog.Write(result.Status switch
        {
            ConfigStatus.Ok =>
                $"Code accepted: intake {result.Config!.Intake}, valid until {result.Config.Expires.ToLocalTime():g}",
            ConfigStatus.Expired =>
                $"Code expired (intake {result.Config!.Intake}, expired {result.Config.Expires.ToLocalTime():g})",
            ConfigStatus.CodeNotFound => "Code not recognised",
            _ => "Couldn't check the code: " + result.Detail
        });

        // Each status listed here shows a message and returns. `Ok` is not listed, so it falls
        // through to set up the upload panel.
        switch (result.Status)
        {
            case ConfigStatus.CodeNotFound:
                await MessageWindow.Show(this, "That code didn't work",
                    "We couldn't find an upload with that code. Check it for typos and try again.\n\n" +
                    "If it still doesn't work, the code may have expired: please contact your DALNOTIX contact for a new code.");
                return;
            case ConfigStatus.Expired:
                await MessageWindow.Show(this, "This code has expired",
                    $"The upload code expired on {result.Config!.Expires.ToLocalTime():f}.\n\n" +
                    $"Please contact {result.Config.Contact} for a new code.");
                return;
            case ConfigStatus.NetworkError:
                await MessageWindow.Show(this, "Can't reach DALNOTIX",
                    "Please check your internet connection and try again.\n\n(" + result.Detail + ")");
                return;
            case ConfigStatus.ServerError:
            case ConfigStatus.Malformed:
                await MessageWindow.Show(this, "Couldn't check the code",
                    result.Detail ?? "The DALNOTIX config service sent an answer this app can't read. Please try again later.");
                return;
        }

        // The code box is cleared once the code has been accepted.
        CodeBox.Text = "";
        _cfg = result.Config;
        // The uploader is built only from an accepted, unexpired config.
        _up = new Uploader(_cfg!);

        IntakeLabel.Text = "Send your files to DALNOTIX";
        IntakeInfo.Text = $"Files go securely to DALNOTIX Consulting. " +
                          $"This upload code works until {_cfg!.Expires.ToLocalTime():f}. " +
                          $"Questions? Contact {_cfg.Contact}.";
        CodePanel.IsVisible = false;
        UploadPanel.IsVisible = true;
        // Both timers start only now, because the totals and the remote list need a configured
        // uploader.
        _tick.Start();
        _refresh.Start();

        // The resume offer runs before the first refresh. If it is accepted, the restored rows go
        // straight into `RunUpload` without waiting for Start.
        var resumed = await OfferResume();
        await RefreshRemote();
        if (resumed) await RunUpload(); // interrupted before: carry straight on
    }

    /// <summary>Offers to continue an interrupted upload from the resume file.</summary>
    async Task<bool> OfferResume()
    {
        // Saved state is looked up by intake, so a different code does not pick up another
        // intake's unfinished session.
        var old = ResumeStore.Load(_cfg!.Intake);
        if (old is null) return false;

        // Only entries that are not Done and whose local file still exists count as left to send.
        var left = old.Files
            .Where(f => !f.Done && File.Exists(f.LocalPath)).ToList();
        // Nothing left to send: the stale resume file is deleted and no question is asked.
        if (left.Count == 0)
        {
            ResumeStore.Delete(_cfg.Intake); // everything was already sent
            return false;
        }

        var resume = await MessageWindow.Ask(this, "Continue your earlier upload?",
            $"An upload you started on {old.Started.ToLocalTime():f} didn't finish: " +
            $"{left.Count} file(s), {Format.Bytes(left.Sum(f => f.Size))} still to send. " +
            "Parts that already arrived aren't sent again.",
            "Continue it", "Start fresh");
        AuditLog.Write(resume
            ? $"Continuing the upload started {old.Started.ToLocalTime():g} ({left.Count} file(s) left)"
            : "Earlier unfinished upload discarded; starting fresh");
        if (!resume)
        {
            ResumeStore.Delete(_cfg.Intake);
            return false;
        }

        // Adopting the saved state means `RunUpload` reuses its session name instead of creating a
        // new one, so parts already sent can be skipped.
        _state = old;
        // Rows are rebuilt for every saved file that still exists, Done ones included. Unfinished
        // rows are marked Cancelled, which makes Start read "Continue upload".
        foreach (var f in old.Files.Where(f => File.Exists(f.LocalPath)))
        {
            var it = new UploadItem
            {
                LocalPath = f.LocalPath, RelativePath = f.RelativePath, Size = f.Size,
                Status = f.Done ? ItemStatus.Done : ItemStatus.Cancelled, Sha256 = f.Sha256
            };
            if (f.Done) it.BytesSent = f.Size;
            // Same key form as `OnRemoveItem` uses for aborts: session prefix plus the relative
            // path.
            it.Key = _up!.SessionPrefix(old.Session) + f.RelativePath;
            _items.Add(it);
            // Filling `_files` here makes `Register` skip these rows, so the saved entries are not
            // duplicated.
            _files[it] = f;
        }
        UpdateButtons();
        UpdateTotals();
        return true;
    }

    // --- Adding files ---

    async void OnAddFiles(object? sender, RoutedEventArgs e)
    {
        // Picked items without a local path come back null from `TryGetLocalPath`, and
        // `OfType<string>` drops them.
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            { Title = "Choose files to send", AllowMultiple = true });
        await AddPaths(files.Select(p => p.TryGetLocalPath()).OfType<string>());
    }

    async void OnAddFolder(object? sender, RoutedEventArgs e)
    {
        // Several folders may be picked. Each one becomes its own top-level name in `AddPaths`.
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            { Title = "Choose a folder to send", AllowMultiple = true });
        // add folders; each keeps its own name so nested structure stays separate
        await AddPaths(folders.Select(p => p.TryGetLocalPath()).OfType<string>());
    }

    async void OnDrop(object? sender, DragEventArgs e)
    {
        // Only file and folder drops are used. Any other dragged data is ignored.
        if (e.DataTransfer.TryGetFiles() is { } files)
            await AddPaths(files.Select(i => i.TryGetLocalPath()).OfType<string>());
    }

    /// <summary>Adds files and/or folders. Folders keep their own name, so sending two
    /// folders keeps them separate instead of merging them together.</summary>
    async Task AddPaths(IEnumerable<string> paths)
    {
        // Starting a new upload after a finished batch doesn't mix the two together.
        if (BatchFinished)
            NewBatch();

        // Incremented inside the UI-thread `Invoke` calls, so it counts only rows that were
        // actually added, after the skips.
        var added = 0;
        // Walk folders off the UI thread so a huge folder can't freeze the app.
        await Task.Run(() =>
        {
            foreach (var p in paths)
            {
                // A single file is listed under its own name, with no folder prefix.
                if (File.Exists(p))
                {
                    Add(p, Path.GetFileName(p));
                    continue;
                }
                // A path that is neither an existing file nor a directory is skipped without
                // notice.
                if (!Directory.Exists(p)) continue;
                var root = new DirectoryInfo(p);
                // `IgnoreInaccessible` skips folders that cannot be read instead of throwing and
                // ending the whole walk.
                var opts = new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.ReparsePoint // don't follow symlinks out of the folder
                };
                // The path is prefixed with the root folder's name and uses forward slashes. For
                // example, root `C:\Data\Photos` and file `C:\Data\Photos\2\a.jpg` give
                // `Photos/2/a.jpg`.
                foreach (var fi in root.EnumerateFiles("*", opts))
                    Add(fi.FullName, root.Name + "/" + Path.GetRelativePath(root.FullName, fi.FullName).Replace('\\', '/'));
            }
        });

        // Adds one file to the list. The list change runs on the UI thread via Invoke
        // (collection changes must come from there), so duplicate names are handled
        // against the list as it stands.
        void Add(string local, string rel)
        {
            // Junk files are matched by bare file name, ignoring case, wherever they appear.
            if (Junk.Contains(Path.GetFileName(local))) return; // folder-junk files
            // File metadata is read here, off the UI thread. Only the `Length` is used later.
            var info = new FileInfo(local);
            Dispatcher.UIThread.Invoke(() =>
            {
                // The same local file added twice is ignored, so dropping a folder again does not
                // duplicate its rows.
                if (_items.Any(i => string.Equals(i.LocalPath, local, StringComparison.Ordinal)))
                    return;
                // A relative name already in the list gets a numbered suffix before its extension.
                // If `Photos/a.jpg` is taken, the next is `Photos/a (2).jpg`, then `(3)`, and so
                // on.
                var name = rel;
                for (var n = 2; _items.Any(i => i.RelativePath == name); n++)
                    name = Path.ChangeExtension(rel, null) + $" ({n})" + Path.GetExtension(rel);
                // The size is taken at add time. `Register` reads it again from disk when the
                // session starts.
                _items.Add(new UploadItem { LocalPath = local, RelativePath = name, Size = info.Length });
                added++;
            });
        }

        // Runs after the whole walk, back on the UI context.
        UpdateButtons();
        UpdateTotals();
        if (added > 0)
            AuditLog.Write(_running ? $"Added {added} file(s) to the running upload (queued)"
                                    : $"Added {added} file(s) to the list");
        // The zip hint counts only this call's additions, not the whole list.
        if (added >= ManyFilesHint)
            await MessageWindow.Show(this, "That's a lot of files",
                $"You added {added:N0} files. Uploading many small files is slow: zipping the " +
                $"folder first and sending the zip file is usually much faster.\n\n" +
                $"You can carry on as you are, or press Clear list, zip the folder, and add the " +
                $"zip file instead (see \"How do I zip many small files?\" at the bottom).");
    }

    async void OnRemoveItem(object? sender, RoutedEventArgs e)
    {
        // The row is found from the clicked button's `DataContext`. Rows whose `CanRemove` is
        // false are left alone.
        if ((sender as Control)?.DataContext is not UploadItem item || !item.CanRemove) return;

        // Only a file that is currently uploading asks for confirmation. Waiting or finished rows
        // are removed at once.
        if (item.Status == ItemStatus.Uploading &&
            !await MessageWindow.Ask(this, "Stop sending this file?",
                $"{item.RelativePath} is uploading right now. Stop it and take it off the list? The other files carry on.",
                "Stop and remove", "Keep it"))
            return;

        // `Removed` must be set before the cancel, because the `Worker` catch filter reads it to
        // treat the cancellation as a removal rather than a pause.
        item.Removed = true;
        item.Cts?.Cancel();
        _items.Remove(item);
        AuditLog.Write($"  removed from the list: {item.RelativePath}");

        // A row registered in the session also loses its saved entry. An unfinished multipart
        // upload is aborted in the background without being awaited.
        if (_files.Remove(item, out var f) && _state is not null)
        {
            _state.Files.Remove(f);
            if (f.UploadId is not null && _up is not null && !f.Done)
                _ = _up.AbortAsync(_up.SessionPrefix(_state.Session) + f.RelativePath, f.UploadId);
            // Forced so the resume file stops listing the removed file right away.
            Save(force: true);
        }
        UpdateButtons();
        UpdateTotals();
    }

    void OnClear(object? sender, RoutedEventArgs e)
    {
        // Clearing is ignored while uploading, because workers still hold rows from the list.
        if (_running) return;
        _items.Clear();
        _files.Clear();
        if (_state is not null)
        {
            // Clearing discards the held session and its resume file, so the next Start opens a
            // new session.
            ResumeStore.Delete(_state.Intake);
            _state = null;
        }
        UpdateButtons();
        UpdateTotals();
    }

    /// <summary>No session is held and every row is Done or Failed: Finish has run on this list.</summary>
    bool BatchFinished => !_running && _state is null && _items.Count > 0 &&
                          _items.All(i => i.Status is ItemStatus.Done or ItemStatus.Failed);

    /// <summary>Clears the finished list so that new files start a fresh upload session.</summary>
    void NewBatch()
    {
        // Called when a finished batch gets new files, so `_state` is already null here and no
        // resume file remains to delete.
        _items.Clear();
        _files.Clear();
        _state = null;
    }

    // --- Uploading ---

    async void OnStart(object? sender, RoutedEventArgs e) => await RunUpload();

    /// <summary>
    /// Resets Failed and Cancelled rows and then starts a run. `RunUpload` would reset them itself
    /// too.
    /// </summary>
    async void OnRetry(object? sender, RoutedEventArgs e)
    {
        // Failed and cancelled files go back in the queue; done files are left alone.
        foreach (var i in _items.Where(i => i.Status is ItemStatus.Failed or ItemStatus.Cancelled))
        {
            i.Status = ItemStatus.Waiting;
            i.Error = null;
        }
        await RunUpload();
    }

    async void OnFinishAnyway(object? sender, RoutedEventArgs e)
    {
        // Counts every row that is not Done, Failed or otherwise.
        var missing = _items.Count(i => i.Status != ItemStatus.Done);
        if (!await MessageWindow.Ask(this, "Finish without the failed files?",
                $"{missing} file(s) didn't upload. DALNOTIX will be told the upload is finished and " +
                $"which files are missing.", "Finish", "Go back"))
            return;
        // `Finish` writes the manifest over all rows, so the missing files are recorded as not
        // done.
        await Finish();
    }

    async void OnCancel(object? sender, RoutedEventArgs e)
    {
        // Pausing is offered only while a run is active.
        if (!_running) return;
        if (!await MessageWindow.Ask(this, "Pause the upload?",
                "The files that have finished stay with DALNOTIX. The rest stops for now: press " +
                "Continue upload to carry on (parts that already arrived aren't sent again), or " +
                "close the app and continue later with the same code.",
                "Pause upload", "Keep uploading")) return;
        // Checked again because the dialog awaits, and the run may have ended while it was open.
        if (_running) _cts?.Cancel();
    }

    async Task RunUpload()
    {
        // Nothing to do without an accepted code or without any rows.
        if (_cfg is null || _up is null || _items.Count == 0) return;
        // The expiry is checked before any session state is created or saved.
        if (_cfg.IsExpired)
        {
            await MessageWindow.Show(this, "This code has expired",
                "Please contact " + _cfg.Contact + " for a new code.");
            return;
        }

        // A new session is made only when none is held. A resumed or paused session keeps its
        // name, so its earlier parts stay usable.
        if (_state is null)
        {
            _state = new ResumeState
            {
                Intake = _cfg.Intake,
                Session = SessionTime.NewName(),
                Started = DateTimeOffset.UtcNow,
                Uploader = NameBox.Text?.Trim() ?? ""
            };
            // Old links belonged to a previous state and would make `Register` skip the rows, so
            // they are cleared.
            _files.Clear();
        }

        // Ensure every queued file is registered under this session (covers repeated runs
        // and adding files after cancel/pause).
        foreach (var item in _items) Register(item);
        // Forced so the resume file exists before any bytes are sent.
        Save(force: true);

        // A new source is made for each run, so a pause from an earlier run does not carry over.
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // The counts cover only rows not yet Done. A resumed session re-logs just its remainder.
        AuditLog.Write($"Upload started: session {_state.Session}, " +
                       $"{_items.Count(i => i.Status != ItemStatus.Done)} file(s), " +
                       $"{Format.Bytes(_items.Where(i => i.Status != ItemStatus.Done).Sum(i => i.Size))}" +
                       (string.IsNullOrWhiteSpace(_state.Uploader) ? "" : $", sent by {_state.Uploader}"));
        // Set after registration and saving, and before the workers start, so the buttons show the
        // running state.
        _running = true;
        UpdateButtons();

        // A fresh run retries everything that didn't finish, so leftovers from an earlier,
        // interrupted run (waiting/failed/cancelled) don't get stuck.
        foreach (var i in _items.Where(i => i.Status != ItemStatus.Done).ToList())
        {
            // Every unfinished row goes back to Waiting, so rows left Failed or Cancelled by an
            // earlier run are picked up again.
            i.Status = ItemStatus.Waiting;
            i.Error = null;
        }

        // Workers end their loop when no Waiting row is left. The outer loop catches rows added
        // just as the last worker ended.
        try
        {
            do
            {
                // All workers continue on the UI context after each await. Picking a row and
                // marking it Uploading therefore never interleave, and two workers cannot take the
                // same file.
                await Task.WhenAll(Enumerable.Range(0, ParallelFiles)
                    .Select(_ => Worker(token)));
                // Files that show up while an upload is running are queued too: keep going
                // until nothing is left, but stop if the upload was cancelled.
            } while (!token.IsCancellationRequested && _items.Any(i => i.Status == ItemStatus.Waiting && !i.Removed));
        }
        catch (OperationCanceledException)
        {
        }

        finally
        {
            // Runs even if something other than a cancellation escapes, so the progress made stays
            // on disk.
            Save(force: true); // keep the resume state so work isn't lost if the app is quit now
            _running = false;
        }

        // If cancelled, remaining items stay in the queue (ready to continue later).
        foreach (var i in _items.Where(i => i.Status is ItemStatus.Uploading or ItemStatus.Waiting))
            i.Status = ItemStatus.Cancelled;

        // Rows still Waiting or Uploading were turned Cancelled just above, so Start now reads
        // "Continue upload".
        UpdateButtons();
        UpdateTotals();
        await RefreshRemote();

        // The token tells a user pause apart from a run that ended with failures.
        if (token.IsCancellationRequested)
        {
            AuditLog.Write("Upload paused (cancelled by the user)");
            OverallText.Text = "Paused. Press Start upload to carry on: parts that already " +
                                "arrived aren't sent again. You can also close this window and " +
                                "continue later with the same code.";
            return;
        }

        // Any row not Done counts as failed here. After a completed run that means Failed rows.
        var failed = _items.Count(i => i.Status != ItemStatus.Done);
        if (failed > 0)
        {
            AuditLog.Write($"Upload stopped with {failed} failed file(s)");
            await MessageWindow.Show(this, "Some files didn't upload",
                $"{failed} file(s) failed (see the list). Press Retry failed to try them again. " +
                $"If they keep failing, you can finish without them, and DALNOTIX will see which files are missing.");
            return;
        }

        // Reached only when every row is Done and the run was not paused.
        await Finish();
    }

    /// <summary>Registers an item as a file of this upload session (idempotent).</summary>
    void Register(UploadItem item)
    {
        // Skips rows that are already registered, and does nothing when no session is held.
        if (_state is null || _files.ContainsKey(item)) return;
        // Reads the size and modification time from disk now, because the file may have changed
        // since it was added.
        var info = new FileInfo(item.LocalPath);
        var file = new ResumeFile
        {
            LocalPath = item.LocalPath, RelativePath = item.RelativePath,
            // A file gone since it was added keeps its listed size; its upload then fails.
            Size = info.Exists ? info.Length : item.Size, LastWriteUtc = info.LastWriteTimeUtc
        };
        // The entry joins the saved state and the row-to-entry map together, keeping the two in
        // step.
        _state.Files.Add(file);
        _files[item] = file;
    }

    /// <summary>A worker takes the next waiting file until the queue is empty.</summary>
    async Task Worker(CancellationToken token)
    {
        // A pause stops each worker before it takes another file.
        while (!token.IsCancellationRequested)
        {
            // Removed rows are skipped even if their status is still Waiting.
            var item = _items.FirstOrDefault(i => i.Status == ItemStatus.Waiting && !i.Removed);
            if (item is null) return;
            // Covers rows added while the run was already going, which were not registered when
            // the run started.
            Register(item);
            item.Status = ItemStatus.Uploading;
            // The per-file source is linked to the run token, so removing one row cancels only
            // that file while a pause cancels all of them.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
            item.Cts = linked;
            try
            {
                AuditLog.Write($"  sending {item.LocalPath} ({Format.Bytes(item.Size)})");
                // The save callback runs when a multipart upload starts, when its parts are all in,
                // and when the file is done. The first two are written at once, since the upload id
                // must survive a crash; a finished file waits for the throttled save.
                var file = _files[item];
                // The callback forces a save until the file is Done. After that the two-second
                // throttle applies.
                await _up!.UploadFileAsync(_state!, file, item,
                    () => Save(force: !file.Done), linked.Token);
                AuditLog.Write($"  done    {item.RelativePath}  {item.Size} bytes  SHA-256 {item.Sha256}");
            }
            catch (OperationCanceledException) when (item.Removed && !token.IsCancellationRequested)
            {
                // Taken off the list while uploading: cleanup already ran in OnRemoveItem.
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // The run was paused: this file is left Cancelled so the next run resumes it. If
                // the row was removed and the run paused at the same time, this handler applies
                // instead of the removal one.
                item.Status = ItemStatus.Cancelled;
            }
            catch (Exception ex)
            {
                // `Friendly` gives the short text shown on the row. The full detail goes only to
                // the audit log.
                item.Error = Friendly(ex);
                item.Status = ItemStatus.Failed;
                AuditLog.Write($"  FAILED  {item.RelativePath}: {AuditLog.Describe(ex)}");
            }
            finally
            {
                // Cleared so a later remove does not cancel a token source that has already been
                // disposed.
                item.Cts = null;
                UpdateButtons();
            }
        }
    }

    async Task Finish()
    {
        try
        {
            // Uses no token, so a pause cannot interrupt the finish marking.
            await _up!.WriteManifestAsync(_state!, _items, CancellationToken.None);
        }
        catch (Exception ex)
        {
            AuditLog.Write("Marking the session finished FAILED: " + AuditLog.Describe(ex));
            await MessageWindow.Show(this, "Almost done",
                "The files arrived, but telling DALNOTIX the upload is finished failed: " +
                Friendly(ex) + "\nPress Start upload to try again.");
            // `_state` is kept, so Start can try the manifest again with the same session.
            return;
        }

        // The totals count only Done rows. Failed rows are reported as missing.
        var done = _items.Count(i => i.Status == ItemStatus.Done);
        var bytes = _items.Where(i => i.Status == ItemStatus.Done).Sum(i => i.Size);
        var missing = _items.Count(i => i.Status != ItemStatus.Done);
        AuditLog.Write($"Session {_state!.Session} finished: {done} file(s), {bytes} bytes received by DALNOTIX"
                       + (missing > 0 ? $", {missing} file(s) not sent" : ""));
        // The resume file is deleted only after the manifest has been written.
        ResumeStore.Delete(_state!.Intake);
        // With `_state` null and every row Done or Failed, `BatchFinished` turns true, so the next
        // added files start a new batch.
        _state = null;
        _files.Clear();
        UpdateButtons();
        OverallText.Text = $"Finished: {done} file(s), {Format.Bytes(bytes)} sent to DALNOTIX. " +
                           "To send more, add them and press Start upload.";
        await RefreshRemote();
        await MessageWindow.Show(this, "All done",
            $"{done} file(s), {Format.Bytes(bytes)}, arrived safely at DALNOTIX Consulting. " +
            $"Your DALNOTIX contact has been told.\n\nYou can close this window, or add more files to send.");
    }

    /// <summary>Turns upload exceptions into plain English without losing the detail.</summary>
    static string Friendly(Exception ex) => ex switch
    {
        AmazonS3Exception { StatusCode: HttpStatusCode.Forbidden } => "access refused (the upload code may have expired)",
        FileNotFoundException => "the file can't be found any more",
        UnauthorizedAccessException => "this computer won't let the app read the file",
        IOException io => "can't read the file: " + io.Message,
        HttpRequestException => "connection problem",
        _ => ex.Message.Split('\n')[0].Split(". ")[0]
    };

    /// <summary>
    /// Workers and the UI can call `Save` from different points. The lock keeps the throttle time
    /// and the write from overlapping.
    /// </summary>
    readonly object _saveLock = new();
    DateTime _lastSave;

    void Save(bool force = false)
    {
        // Nothing to save when no session is held.
        if (_state is null) return;
        lock (_saveLock)
        {
            // Saving is throttled: called for every part, but it needn't be more than
            // every couple of seconds to be safe.
            if (!force && DateTime.UtcNow - _lastSave < TimeSpan.FromSeconds(2)) return;
            // The time is stamped before writing, so a failing write still counts toward the
            // throttle.
            _lastSave = DateTime.UtcNow;
            // Write errors are swallowed, so a failed save never stops an upload.
            try { ResumeStore.Save(_state); } catch { /* best effort */ }
        }
    }

    void UpdateButtons()
    {
        // A finished batch's rows, failed ones too, start nothing: only new files start the next session.
        var finished = BatchFinished;
        // Retry and Finish anyway appear only when idle, outside a finished batch, with at least
        // one Failed row.
        var anyFailed = !_running && !finished && _items.Any(i => i.Status == ItemStatus.Failed);
        // Outside a finished batch there is work for Start: files not yet Done, or a held session whose
        // files are all Done but whose marking finished failed or was paused.
        StartButton.IsEnabled = !_running && !finished && _items.Count > 0;
        // The label reads "Continue upload" whenever any row is Cancelled, meaning paused or
        // restored from a resume file.
        StartButton.Content = _items.Any(i => i.Status == ItemStatus.Cancelled) && !_running ? "Continue upload" : "Start upload";
        CancelButton.IsVisible = _running;
        // Clear is blocked during a run, matching the guard in `OnClear`.
        ClearButton.IsEnabled = !_running && _items.Count > 0;
        RetryButton.IsVisible = anyFailed;
        FinishButton.IsVisible = anyFailed;
        // The summary covers every listed row, Done ones included.
        QueueSummary.Text = _items.Count == 0 ? "" :
            $"{_items.Count} file(s), {Format.Bytes(_items.Sum(i => i.Size))}";
    }

    void UpdateTotals()
    {
        var total = _items.Sum(i => i.Size);
        var sent = _items.Sum(i => i.BytesSent);
        // Percentage of all listed bytes. An empty list shows 0 instead of dividing by zero.
        OverallBar.Value = total == 0 ? 0 : sent * 100.0 / total;

        var now = DateTime.UtcNow;
        // The speed is an average that blends new readings in slowly. For example, a smoothed 1000
        // B/s and a new reading of 2000 B/s give 1000×0.8 + 2000×0.2 = 1200 B/s.
        var dt = (now - _lastTick).TotalSeconds;
        if (dt > 0)
        {
            // `Max` stops a drop in sent bytes, such as a row being removed, from producing a
            // negative speed.
            var instant = Math.Max(0, sent - _lastBytes) / dt;
            _speed = _speed == 0 ? instant : _speed * 0.8 + instant * 0.2;
        }
        // The baseline updates even when idle, so the first tick of a run does not count old
        // bytes.
        _lastBytes = sent;
        _lastTick = now;

        // When idle the speed is reset, and the progress text is left unchanged.
        if (!_running) { _speed = 0; return; }
        // The time left is shown only above 1 B/s. For example, 10 MB left at 2 MB/s shows about 5
        // seconds.
        var left = _speed > 1 ? TimeSpan.FromSeconds((total - sent) / _speed) : (TimeSpan?)null;
        OverallText.Text = $"{Format.Bytes(sent)} of {Format.Bytes(total)} sent  ·  " +
                           $"{Format.Bytes((long)_speed)}/s" +
                           (left is { } t ? "  ·  about " + Format.Duration(t) + " left" : "");
    }

    /// <summary>Asks the DALNOTIX server what has arrived and shows it.</summary>
    async Task RefreshRemote()
    {
        // Nothing to list before a code has been accepted.
        if (_up is null) return;
        try
        {
            // Returns the sessions and files the server already holds, shown in two lists.
            var (sessions, files) = await _up.ListAsync();
            SessionList.ItemsSource = sessions;
            RemoteList.ItemsSource = files;
            ReceivedSummary.Text = files.Count == 0
                ? "Nothing yet. Files appear here as each one finishes uploading."
                : $"{files.Count} file(s), {Format.Bytes(files.Sum(f => f.Size))} in total";
        }
        catch (Exception ex)
        {
            // Listing errors only change the summary text. They never interrupt an upload.
            ReceivedSummary.Text = "Can't show the list right now (" + Friendly(ex) + ")";
        }
    }

    async void OnRefresh(object? sender, RoutedEventArgs e) => await RefreshRemote();

    /// <summary>
    /// Keeps the window above others while the box is ticked.
    /// </summary>
    void OnTopChanged(object? sender, RoutedEventArgs e)
        => Topmost = OnTopBox.IsChecked == true;

    async void OnZipHelp(object? sender, RoutedEventArgs e)
        => await new ZipHelpWindow().ShowDialog(this);

    async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // The second close request, after confirmation, passes straight through.
        if (_closeConfirmed) return;
        // The close must be cancelled before awaiting the dialog, because the event's result is
        // read as soon as this handler first awaits.
        e.Cancel = true;
        // Any row not Done, or any held session, counts as unfinished, even when no run is active.
        var unfinished = _running || _items.Any(i => i.Status != ItemStatus.Done) || _state is not null;
        var message = _running
            ? "Files are still uploading. If you quit now, the upload pauses: start the app " +
              "again later with the same code to finish it (parts that already arrived aren't sent again)."
            : unfinished
                ? "Some files haven't been sent yet. You can finish later with the same code."
                : "Everything you added has been sent. Close DALNOTIX Secure Upload?";
        if (!await MessageWindow.Ask(this, unfinished ? "Quit DALNOTIX Secure Upload?" : "Close DALNOTIX Secure Upload?", message,
                unfinished ? "Quit" : "Close", unfinished ? "Keep going" : "Stay")) return;
        // A running upload is cancelled so workers stop before the window closes.
        if (_running) _cts?.Cancel();
        // Forced so the resume file holds the latest progress for a later continue.
        Save(force: true);
        AuditLog.Write(unfinished
            ? "Quit with the upload unfinished (it can be continued later with the same code)"
            : "Closed");
        // Set before `Close` so that the close request is let through instead of asking again.
        _closeConfirmed = true;
        Close();
    }
}
