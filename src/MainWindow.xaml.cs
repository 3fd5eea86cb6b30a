/*
 * Runs a preview-then-act workflow: files are added by dialog, or in privacy mode gathered from
 * checked cache categories, then deduplicated by path, previewed by the engine and shown in a
 * bound list. Only items whose State is "Ready" after a valid preview are passed to the engine's
 * apply step, and only after a confirmation. All long work goes through JobAsync, which owns the
 * cancellation source, toggles the busy state, and clears previewValid on cancel or error. Any
 * change to the selection, and every apply, clears previewValid, so each apply needs a fresh
 * preview. Closing while busy is deferred: it cancels, and the window closes when the job's
 * finally block runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace SuiteApp;

public partial class MainWindow : Window
{
    private readonly BrandSettings brand;
    private readonly string[] args;
    private readonly WindowWorkArea workArea;
    /// <summary>
    /// Bound to FileList in the constructor, so clearing or refilling it updates the visible list
    /// directly.
    /// </summary>
    private readonly ObservableCollection<FileItem> items = new();
    private readonly Engine engine = new();
    /// <summary>
    /// In-memory copy of the activity log, capped at 400 lines by Log.
    /// </summary>
    private readonly List<string> log = new();
    /// <summary>
    /// Non-null only while JobAsync is running; CancelClick and ClosingWindow use it to stop the
    /// current job.
    /// </summary>
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// previewValid gates ApplyButton and ApplyClick; demo keeps the action buttons disabled;
    /// closeAfterStop makes JobAsync close the window once the job has ended.
    /// </summary>
    private bool previewValid, busy, demo, closeAfterStop;

    public MainWindow(BrandSettings brand, string[] args)
    {
        this.brand = brand; this.args = args;
        InitializeComponent();
        workArea = new WindowWorkArea(this);
        BrandVisual.Apply(this, brand);
        BrandTaglineText.Text = brand.Tagline;
        Title = brand.Name;
        TitleName.Text = brand.Name;
        SidebarName.Text = brand.Name;
        FileList.ItemsSource = items;
        AboutText.Text = brand.Name + " 8.1.0\n" + brand.Tagline +
            "\nUses the BleachBit 5.0.2 engine. This application and its integration source are provided under GPL-3.0-or-later. See COPYING and NOTICE.txt beside the application.";

        // Privacy mode rewrites the copy and swaps the controls: cache choices and Scan are shown,
        // the add-files and add-folder buttons are collapsed.
        if (Product.Privacy)
        {
            Headline.Text = "A little less left behind.";
            Subtitle.Text = "Choose caches, preview the files, then decide what to clean.";
            ModeBadge.Text = "PRIVACY CLEANER";
            WorkspaceLabel.Text = "Cache preview";
            PrivacyChoices.Visibility = Visibility.Visible;
            ScanButton.Visibility = Visibility.Visible;
            AddFilesButton.Visibility = AddFolderButton.Visibility = Visibility.Collapsed;
            ApplyButton.Content = "Clean preview…";
            ThirdLabel.Text = "YOUR CONTROL";
            ThirdValue.Text = "Preview first";
            BoundaryText.Text = "Only selected caches and old temp files are offered. Close browsers first. Passwords, cookies and browsing history are excluded.";
            EmptyTitle.Text = "Nothing selected. Nothing touched.";
            EmptyDetail.Text = "Choose one or more cache categories, then preview the exact files.";
            SettingsBoundary.Text = "All categories start unchecked. Only previewed files can be cleaned. Running browsers, locked files, links and files changed after preview are skipped. Cleaning does not erase every trace or remove copies from backups.";
        }
        // Demo setup and screenshot export run after the window has loaded, not in the
        // constructor.
        Loaded += LoadedAsync;
        Closing += ClosingWindow;
    }

    private async void LoadedAsync(object sender, RoutedEventArgs e)
    {
        demo = args.Contains("--demo");
        if (demo)
        {
            var root = @"C:\Users\Public\Documents\Review samples";
            string[] names = Product.Privacy
                ? new[] { "data_000041", "data_000042", "startup.cache", "session.tmp", "image_003.bin" }
                : new[] { "Client notes.txt", "Quarterly report.pdf", "Archive copy.zip", "Draft contract.docx", "Old export.csv" };
            // Sizes pair with names by index; both arrays hold five entries.
            long[] sizes = { 18_432, 2_457_600, 8_650_752, 376_832, 98_304 };
            for (var i = 0; i < names.Length; i++)
                items.Add(new FileItem { Path = Path.Combine(root, Product.Privacy ? "Browser cache" : "Private records", names[i]),
                    Size = sizes[i], State = "Example only" });
            PreviewBadge.Text = "Example preview";
            ProgressTitle.Text = "Review before you proceed";
            ProgressDetail.Text = "Example files shown for a guided tour.";
            StatusText.Text = "Example preview · no files processed";
            UpdateSummary();
            // These stay off afterwards too, because SetBusy and UpdateSummary also check demo.
            ApplyButton.IsEnabled = false; ScanButton.IsEnabled = false;
            AddFilesButton.IsEnabled = false; AddFolderButton.IsEnabled = false;
        }
        // The path is the argument after --export-screenshot; if no argument follows the flag, it
        // is ignored. Export runs after the demo items are added, so "--demo" combined with export
        // captures the example list.
        var exportIndex = Array.IndexOf(args, "--export-screenshot");
        if (exportIndex >= 0 && exportIndex + 1 < args.Length)
        {
            // Exit code 0 means the export succeeded; on any failure the exception text goes to
            // the path plus ".error.txt" and the exit code is 2.
            try { await WindowScreenshotExporter.ExportAsync(this, args[exportIndex + 1]); Application.Current.Shutdown(0); }
            catch (Exception exception) { File.WriteAllText(args[exportIndex + 1] + ".error.txt", exception.ToString()); Application.Current.Shutdown(2); }
        }
    }

    private async void AddFilesClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Multiselect = true, Title = "Choose files to preview" };
        if (dialog.ShowDialog(this) == true) await AddAsync(dialog.FileNames);
    }

    private async void AddFolderClick(object sender, RoutedEventArgs e)
    {
        using var dialog = new WinForms.FolderBrowserDialog
        {
            Description = "Choose a specific folder to preview",
            ShowNewFolderButton = false
        };
        // FolderBrowserDialog is a WinForms dialog, so this WPF window is wrapped in a DialogOwner
        // to serve as its owner.
        if (dialog.ShowDialog(new FrameworkCompat.DialogOwner(this)) is WinForms.DialogResult.OK)
            await AddAsync(new[] { dialog.SelectedPath });
    }

    private async Task AddAsync(string[] paths)
    {
        await JobAsync(async token =>
        {
            // Enumeration runs off the UI thread; Log marshals itself back, so it can be passed as
            // the callback.
            var found = await Task.Run(() => Safety.Enumerate(paths, token, Log, "Selected files", "", false), token);
            // Merges existing and new items case-insensitively, keeping the first occurrence. For
            // example, an existing "C:\A.txt" and a newly found "c:\a.txt" give one entry, the
            // existing one.
            var combined = items.Concat(found).GroupBy(x => x.Path, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.First()).ToList();
            // The preview runs before the list is replaced. If it throws, items stay as they were
            // and JobAsync clears previewValid.
            await engine.PreviewAsync(combined, token);
            Log("BleachBit preview:\n" + engine.LastOutput);
            items.Clear(); foreach (var item in combined) items.Add(item);
            previewValid = true;
            PreviewBadge.Text = "Ready for review";
            ProgressTitle.Text = "Your selection is ready";
            ProgressDetail.Text = "Review the paths below. No files have been changed.";
        });
    }

    private IEnumerable<CacheChoice> Choices()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Each checked box yields one CacheChoice. Its Label, Process, Root, Layout and OldOnly
        // values are what ScanClick and CacheRoots read.
        if (ChromeChoice.IsChecked == true) yield return new CacheChoice("Chrome cache", "Cache and compiled scripts", "chrome", Path.Combine(local, @"Google\Chrome\User Data"), "chromium", false);
        if (EdgeChoice.IsChecked == true) yield return new CacheChoice("Edge cache", "Cache and compiled scripts", "msedge", Path.Combine(local, @"Microsoft\Edge\User Data"), "chromium", false);
        if (FirefoxChoice.IsChecked == true) yield return new CacheChoice("Firefox cache", "Local cached content", "firefox", Path.Combine(local, @"Mozilla\Firefox\Profiles"), "firefox", false);
        if (TempChoice.IsChecked == true) yield return new CacheChoice("Old temporary files", "Last changed at least seven days ago", "", Path.GetTempPath(), "temp", true);
    }

    private IEnumerable<string> CacheRoots(CacheChoice choice)
    {
        // The temp layout yields its root folder itself, without the existence check or validation
        // used for browser roots.
        if (choice.Layout == "temp") { yield return choice.Root; yield break; }
        // A browser that is not installed yields nothing instead of throwing. This is an iterator,
        // so Validate and the directory reads only run when ScanClick enumerates it inside its try
        // block.
        if (!Directory.Exists(choice.Root)) yield break;
        Safety.Validate(choice.Root);
        foreach (var profile in Directory.EnumerateDirectories(choice.Root))
        {
            // Profiles that are reparse points are logged and skipped, so a link is never followed
            // into another tree.
            if ((File.GetAttributes(profile) & FileAttributes.ReparsePoint) != 0) { Log("Skipped linked browser profile: " + profile); continue; }
            var name = Path.GetFileName(profile);
            // Chromium profiles must be named "Default" or start with "Profile " (ordinal,
            // case-sensitive). For example, "Profile 2" is kept and "Guest Profile" is skipped.
            if (choice.Layout == "chromium" && name != "Default" && !name.StartsWith("Profile ", StringComparison.Ordinal)) continue;
            // Only the listed cache subfolders that actually exist are yielded.
            foreach (var relative in choice.Layout == "chromium" ? new[] { @"Cache\Cache_Data", "Code Cache", "GPUCache" } : new[] { @"cache2\entries" })
            { var candidate = Path.Combine(profile, relative); if (Directory.Exists(candidate)) yield return candidate; }
        }
    }

    private async void ScanClick(object sender, RoutedEventArgs e)
    {
        // Checkbox states are read here on the UI thread and materialized before the background
        // task starts.
        var choices = Choices().ToList();
        if (choices.Count == 0) { ProgressTitle.Text = "Choose a cache category first"; return; }
        // The old preview is discarded before scanning, so a failed or cancelled scan leaves an
        // empty list.
        previewValid = false; items.Clear();
        await JobAsync(async token =>
        {
            var snapshot = await Task.Run(() =>
            {
                var collected = new List<FileItem>();
                foreach (var choice in choices)
                {
                    token.ThrowIfCancellationRequested();
                    // Categories whose process is running are skipped with a log line; the scan
                    // continues with the others.
                    if (Safety.Running(choice.Process)) { Log("Skipped " + choice.Label + ": browser is running. Close it and preview again."); continue; }
                    // IO and access errors skip only this category. Any other exception ends the
                    // whole job through JobAsync.
                    try { collected.AddRange(Safety.Enumerate(CacheRoots(choice).ToList(), token, Log, choice.Label, choice.Process, choice.OldOnly)); }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { Log("Skipped " + choice.Label + ": " + exception.Message); }
                }
                // Deduplicates across categories, case-insensitively; the first category listed
                // wins.
                return collected.GroupBy(x => x.Path, StringComparer.OrdinalIgnoreCase).Select(x => x.First()).ToList();
            }, token);
            // The list is filled only after the engine preview succeeds, so a failed preview shows
            // no files.
            await engine.PreviewAsync(snapshot, token);
            Log("BleachBit preview:\n" + engine.LastOutput);
            foreach (var item in snapshot) items.Add(item);
            previewValid = true;
            PreviewBadge.Text = "Exact file snapshot";
            ProgressTitle.Text = "Preview complete"; ProgressDetail.Text = "Only these files are eligible. Review their paths before cleaning.";
        });
    }

    private async void ApplyClick(object sender, RoutedEventArgs e)
    {
        // Guards against stale state even though the button is normally disabled in these cases.
        if (!previewValid || items.Count == 0 || demo) return;
        // Only items still "Ready" after the preview are offered.
        var files = items.Where(x => x.State == "Ready").ToList();
        if (files.Count == 0) return;
        var action = Product.Privacy ? "clean" : "shred";
        var boundary = Product.Privacy
            ? "This permanently deletes only the files in the current preview. Running browser files, locked files and changed files will be skipped."
            : "This overwrites and deletes the selected files. It cannot be undone. SSD remapping, backups and snapshots may retain copies. Cancelling may leave the current file partly overwritten.";
        // Shows at most three paths; the message adds "…" when there are more.
        var sample = string.Join("\n", files.Take(3).Select(f => f.Path));
        // No is the default button, so pressing Enter cancels.
        if (MessageBox.Show(this, $"Permanently {action} {files.Count} files ({FileItem.Format(files.Sum(x => x.Size))})?\n\n{sample}{(files.Count > 3 ? "\n…" : "")}\n\n{boundary}", brand.Name,
            MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        // Cleared before applying, so even a successful run needs a new preview before another
        // apply.
        previewValid = false;
        await JobAsync(async token =>
        {
            // Switches to a determinate bar that counts from zero up to the number of files.
            Progress.IsIndeterminate = false; Progress.Maximum = files.Count;
            // The progress callback can arrive off the UI thread, so it is marshalled with
            // Dispatcher.Invoke before touching controls.
            await engine.ApplyAsync(files, !Product.Privacy, (item, count) => Dispatcher.Invoke(() =>
            {
                Progress.Value = count; ProgressDetail.Text = item.Path;
            }), Log, token);
            // Counts only items the engine marked "Cleaned" or "Shredded"; the rest were skipped
            // and are explained in the log.
            var changed = files.Count(x => x.State is "Cleaned" or "Shredded");
            ProgressTitle.Text = $"{changed} of {files.Count} files {(Product.Privacy ? "cleaned" : "shredded")}";
            ProgressDetail.Text = "Review the status column and activity log for skipped files.";
        });
    }

    private async Task JobAsync(Func<CancellationToken, Task> action)
    {
        // SetBusy(true) disables every button that starts a job, which keeps the UI to one job at
        // a time.
        cancellation = new(); SetBusy(true);
        ProgressTitle.Text = "Working…"; ProgressDetail.Text = "You can cancel at any time."; Progress.IsIndeterminate = true;
        // A cancel or error clears previewValid, because part of the work may already have been
        // done.
        try { await action(cancellation.Token); StatusText.Text = "Finished · see activity log"; }
        catch (OperationCanceledException) { previewValid = false; ProgressTitle.Text = "Cancelled"; ProgressDetail.Text = "Completed actions remain. Preview again before continuing."; StatusText.Text = "Cancelled"; Log("Cancelled by user. An active overwrite may be partial."); }
        catch (Exception exception) { previewValid = false; ProgressTitle.Text = "Could not complete this operation"; ProgressDetail.Text = exception.Message; StatusText.Text = "Error · see activity log"; Log(exception.ToString()); }
        finally { Progress.IsIndeterminate = false; cancellation.Dispose(); cancellation = null; SetBusy(false); UpdateSummary(); if (closeAfterStop) Close(); }
    }

    private void SetBusy(bool value)
    {
        busy = value;
        CancelButton.IsEnabled = value;
        // Demo mode keeps these disabled even when idle.
        AddFilesButton.IsEnabled = AddFolderButton.IsEnabled = ClearButton.IsEnabled = ScanButton.IsEnabled = !value && !demo;
        PrivacyChoices.IsEnabled = !value;
        // Apply needs all four conditions: idle, a valid preview, at least one "Ready" item, and
        // not demo.
        ApplyButton.IsEnabled = !value && previewValid && items.Any(x => x.State == "Ready") && !demo;
    }

    private void UpdateSummary()
    {
        // N0 adds group separators, for example 1234 files is shown as "1,234 files".
        CountText.Text = string.Format("{0:N0} files", items.Count);
        SizeText.Text = FileItem.Format(items.Sum(x => x.Size));
        EmptyPanel.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ApplyButton.IsEnabled = !busy && previewValid && items.Any(x => x.State == "Ready") && !demo;
    }

    private void Log(string text)
    {
        // Invoke blocks the background caller until the line has been recorded on the UI thread.
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => Log(text)); return; }
        var line = $"[{DateTime.Now:HH:mm:ss}] {text}";
        // Once the list passes 400 lines, the oldest line is dropped.
        log.Add(line); if (log.Count > 400) log.RemoveAt(0);
        LogBox.Text = string.Join("\n\n", log); LogBox.ScrollToEnd();
        // The file copy is not capped. IO and access failures are ignored, so logging never ends a
        // job.
        try { Directory.CreateDirectory(Product.Data); File.AppendAllText(Path.Combine(Product.Data, "activity.log"), line + Environment.NewLine); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private void ChoicesChanged(object sender, RoutedEventArgs e)
    {
        // Changing a category invalidates the preview. The change is ignored before load and while
        // busy, because the choices panel is disabled then.
        if (!IsLoaded || busy) return; previewValid = false; items.Clear(); UpdateSummary(); PreviewBadge.Text = "Preview required";
    }
    /// <summary>
    /// Clear also leaves demo mode; SetBusy(false) then re-enables the buttons that demo had
    /// disabled.
    /// </summary>
    private void ClearClick(object sender, RoutedEventArgs e) { items.Clear(); previewValid = false; demo = false; SetBusy(false); UpdateSummary(); PreviewBadge.Text = "Nothing selected yet"; }
    /// <summary>
    /// The button is disabled so the cancel request is sent only once; JobAsync reports the
    /// outcome.
    /// </summary>
    private void CancelClick(object sender, RoutedEventArgs e) { cancellation?.Cancel(); CancelButton.IsEnabled = false; }

    /// <summary>
    /// An unknown panel name hides all three panels.
    /// </summary>
    private void ShowPanel(string panel)
    {
        WorkPanel.Visibility = panel == "work" ? Visibility.Visible : Visibility.Collapsed;
        ActivityPanel.Visibility = panel == "activity" ? Visibility.Visible : Visibility.Collapsed;
        SettingsPanel.Visibility = panel == "settings" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void WorkspaceClick(object sender, RoutedEventArgs e) => ShowPanel("work");
    private void ActivityClick(object sender, RoutedEventArgs e) => ShowPanel("activity");
    private void SettingsClick(object sender, RoutedEventArgs e) => ShowPanel("settings");

    private void SetTheme(string theme)
    {
        // The theme is applied even if saving the preference fails; the failure is only logged.
        Theme.Apply(theme);
        try { Theme.SavePreference(Product.Data); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { Log("Could not save appearance: " + exception.Message); }
    }
    private void DarkClick(object sender, RoutedEventArgs e) => SetTheme("dark");
    private void LightClick(object sender, RoutedEventArgs e) => SetTheme("light");
    private void ToggleTheme(object sender, RoutedEventArgs e)
        => SetTheme(Theme.Current == "dark" ? "light" : "dark");

    private void WebsiteClick(object sender, RoutedEventArgs e)
    {
        // UseShellExecute opens the address with the system's default handler; failures are only
        // logged.
        try { Process.Start(new ProcessStartInfo(brand.WebsiteUrl) { UseShellExecute = true }); }
        catch (Exception exception) { Log(exception.Message); }
    }

    private void TitleDrag(object sender, MouseButtonEventArgs e)
    {
        // A double click toggles maximize instead of starting a drag.
        if (e.ClickCount == 2) { MaximizeClick(sender, e); return; }
        // DragMove is called only while the left button is pressed.
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }
    private void MinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void MaximizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void CloseClick(object sender, RoutedEventArgs e) => Close();

    private void ClosingWindow(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // When idle, the window closes normally.
        if (!busy) return;
        e.Cancel = true;
        // A repeated close request while stopping is refused without asking again.
        if (closeAfterStop) return;
        if (MessageBox.Show(this, "Cancel this operation and close after the engine has stopped? Completed actions remain. An active overwrite may be partial.",
            brand.Name, MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        // The window is not closed here; JobAsync's finally block closes it once the engine has
        // stopped.
        closeAfterStop = true; cancellation?.Cancel(); ProgressTitle.Text = "Stopping…"; ProgressDetail.Text = "The window will close after the engine has stopped.";
    }
}
