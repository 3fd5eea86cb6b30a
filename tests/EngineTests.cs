using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SuiteApp.Tests
{
    /// <summary>The jobs as MainWindow joins them: Safety.Enumerate, then the engine, on files in a temporary folder.</summary>
    public sealed class EngineTests : IDisposable
    {
        /// <summary>
        /// A unique folder for each test instance, so tests never share files.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "suiteapp-" + Guid.NewGuid().ToString("N"));
        readonly List<string> log = new();
        readonly Engine engine = new();

        public EngineTests() => Directory.CreateDirectory(Path.Combine(folder, "sub"));
        public void Dispose() => Directory.Delete(folder, true);

        string Write(string name, string text = "private")
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// An empty process name means Running never skips a file, and oldOnly is off.
        /// </summary>
        List<FileItem> Preview(params string[] paths) => Safety.Enumerate(paths, CancellationToken.None, log.Add, "Selected files", "", false);

        /// <summary>
        /// Waits for the tool to finish so its file or link exists before the test continues.
        /// </summary>
        static void Run(string file, string arguments) => Process.Start(file, arguments)!.WaitForExit();

        [Fact]
        public async Task PreviewNamesFilesOfAFolderAndKeepsThem()
        {
            // The space in the name checks that paths survive argument quoting.
            var paths = new[] { Write("a b.txt"), Write(Path.Combine("sub", "c.txt")) };
            var files = Preview(folder);
            await engine.PreviewAsync(files, CancellationToken.None);
            // Sorted on both sides because the test does not fix the order of enumeration.
            Assert.Equal(paths.OrderBy(x => x), files.Select(x => x.Path).OrderBy(x => x));
            Assert.All(files, x => Assert.Equal("Ready", x.State));
            Assert.All(paths, x => Assert.Contains(x, engine.LastOutput));
            // A preview must leave every file in place.
            Assert.All(paths, x => Assert.True(File.Exists(x)));
            Assert.Contains(log, x => x.StartsWith("Selected files: 2 files"));
        }

        [Theory]
        [InlineData(true, "Shredded")]
        [InlineData(false, "Cleaned")]
        public async Task ApplyRemovesPreviewedFiles(bool shred, string state)
        {
            var paths = new[] { Write("a b.txt"), Write(Path.Combine("sub", "c.txt")) };
            var files = Preview(folder);
            var progress = 0;
            // Keeps the largest count, so the final check does not depend on the order of
            // callbacks.
            await engine.ApplyAsync(files, shred, (_, count) => progress = Math.Max(progress, count), log.Add, CancellationToken.None);
            Assert.All(files, x => Assert.Equal(state, x.State));
            Assert.All(paths, x => Assert.False(File.Exists(x)));
            // The highest reported count equals the number of previewed files.
            Assert.Equal(files.Count, progress);
        }

        [Fact]
        public async Task ApplySkipsFilesChangedAfterPreviewOrOfARunningBrowser()
        {
            var changed = Write("changed.txt");
            var browser = Write("browser.txt");
            var files = Preview(changed, browser);
            // Appending changes both size and write time after the preview.
            File.AppendAllText(changed, " and more");
            // The test's own process is surely running, so this file looks like the cache of a
            // running browser.
            files[1].ProcessName = Process.GetCurrentProcess().ProcessName;
            await engine.ApplyAsync(files, true, (_, __) => { }, log.Add, CancellationToken.None);
            Assert.Equal("Skipped: file changed after preview", files[0].State);
            Assert.Equal("Skipped: browser is running", files[1].State);
            Assert.True(File.Exists(changed) && File.Exists(browser));
        }

        [Fact]
        public async Task ErrorSummaryFailsTheRun()
        {
            var options = Path.Combine(folder, "options");
            // A missing file makes the engine report one error, which the run turns into an
            // IOException.
            var failure = await Assert.ThrowsAsync<IOException>(() => engine.RunAsync(new[] { "--shred", Path.Combine(folder, "missing.txt") }, options, CancellationToken.None));
            Assert.Contains("Errors: 1", failure.Message);
        }

        [Fact]
        public async Task CancelStopsTheRunningEngine()
        {
            // The engine blocks reading a settings file that is a pipe with no writer, until it is killed.
            var options = Path.Combine(folder, "options");
            Directory.CreateDirectory(options);
            Run("mkfifo", Path.Combine(options, "bleachbit.ini"));
            // Cancels after one second, while the engine is still blocked on the pipe.
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            var run = engine.RunAsync(new[] { "--shred", Write("kept.txt") }, options, cancellation.Token);
            // The 30-second guard fails the test instead of hanging it if the kill does not end
            // the run.
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(30))));
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        }

        [Fact]
        public void FormatPicksTheLargestWholeUnit()
        {
            Assert.Equal("0 B", FileItem.Format(0));
            // 18,432 is exactly 18 × 1024.
            Assert.Equal("18 KB", FileItem.Format(18_432));
            // 2,457,600 / 1024 / 1024 = 2.34375. The expected text is formatted in the current
            // culture, as Format does.
            Assert.Equal($"{2.3:0.#} MB", FileItem.Format(2_457_600));
        }

        [Fact]
        public void EnumerateSkipsLinksAndWithOldOnlyRecentFiles()
        {
            var old = Write(Path.Combine("sub", "old.txt"));
            // Eight days is past the seven-day cutoff, so this file is kept.
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-8));
            // Newer than the cutoff, so oldOnly drops it.
            Write("recent.txt");
            // One link to a file and one to a folder: both are skipped, giving two log lines, and
            // sub is not walked a second time.
            Run("ln", $"-s \"{old}\" \"{Path.Combine(folder, "file-link")}\"");
            Run("ln", $"-s \"{Path.Combine(folder, "sub")}\" \"{Path.Combine(folder, "folder-link")}\"");
            var files = Safety.Enumerate(new[] { folder }, CancellationToken.None, log.Add, "Old temporary files", "", true);
            Assert.Equal(new[] { old }, files.Select(x => x.Path));
            Assert.Equal(2, log.Count(x => x.StartsWith("Skipped link: ")));
            Assert.Throws<IOException>(() => Safety.Validate(folder));
        }
    }
}
