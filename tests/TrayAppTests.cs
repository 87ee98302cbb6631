/*
 * Drives TrayApp through its real constructor on a fresh temporary folder per test. The exe there
 * holds the text "old build", so swaps and rollbacks show in its contents. The assembly attribute
 * runs tests one at a time, because several set environment variables that the whole process
 * shares. Those variables are cleared in finally, and Dispose exits any app still running before
 * it deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CpuSpeedMonitor.Tests {
    // One test a job, through TrayApp as Main starts it, on a temporary folder. Needs a display
    // (xvfb-run) and stubs/ on PATH; tests/App.config points PingTarget at 127.0.0.1.
    public sealed class TrayAppTests : IDisposable {
        readonly string dir = Path.Combine(Path.GetTempPath(), "csm-test-" + Guid.NewGuid().ToString("N"));
        string exe;
        TrayApp app;

        public TrayAppTests() {
            Directory.CreateDirectory(dir);
            exe = Path.Combine(dir, "CpuSpeedMonitor.exe");
            File.WriteAllText(exe, "old build");
        }

        /// <summary>
        /// A null confirm path makes this a normal start, with the data folder inside the test's
        /// own folder.
        /// </summary>
        TrayApp Start() { return app = new TrayApp(exe, Path.Combine(dir, "data"), null); }
        string AppLog() { return File.ReadAllText(Path.Combine(app.AppDir, "CpuSpeedMonitor.log")); }

        public void Dispose() {
            if (app != null && !app.Exiting) app.ExitApp();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void HistoryWindowNamesVersionAndTarget() {
            Start();
            Assert.Equal("4.0.0", TrayApp.AppVersion);
            using (var f = new HistoryForm(app)) Assert.Equal("CPU Speed Monitor v4.0.0 - Ping history (127.0.0.1)", f.Text);
        }

        [Fact]
        public void ReadingsComeBackFromTheDailyCsvAndOutagesAreTold() {
            Start();
            DateTime t0 = DateTime.UtcNow.AddSeconds(-20);
            app.AddReading(t0, 12, "Success");
            // Five failures in a row report dropped; the reply one second later reports recovered
            // after 5 s, measured from the first failure.
            for (int i = 1; i <= 5; i++) app.AddReading(t0.AddSeconds(i), -1, "TimedOut");
            app.AddReading(t0.AddSeconds(6), 30, "Success");
            app.FlushLog();

            string path = Path.Combine(app.LogDir, Core.LogFileName(t0.ToLocalTime()));
            Assert.Equal(Core.PingCsvHeader, File.ReadAllLines(path)[0]);
            PingRing r = Core.ImportLog(path);
            Assert.Equal(7, r.Count);
            Assert.Equal(new[] { 12, -1, -1, -1, -1, -1, 30 }, Enumerable.Range(0, r.Count).Select(i => r.Ms[r.Phys(i)]));
            Assert.Equal("TimedOut", r.Names[r.St[r.Phys(1)]]);
            // The re-imported log shows the same five-second run as one outage.
            Assert.Single(Core.Outages(r));
            string log = AppLog();
            Assert.Contains("error: Ping to 127.0.0.1 dropped.", log);
            Assert.Contains("Ping to 127.0.0.1 recovered after 5 s.", log);
            // The only reply in the last five seconds is 30 ms, so that is the median.
            Assert.Contains("30 ms median", app.PingLine);
        }

        [Fact]
        public void TemperaturesAndClockFillTheHeaderLine() {
            string readings = Path.Combine(dir, "gpus.csv");
            File.WriteAllText(readings, "55, GPU A\n71, GPU B\n");
            Environment.SetEnvironmentVariable("NVIDIA_SMI_READINGS", readings);
            try {
                Start();
                var sw = Stopwatch.StartNew();
                while (!app.TempHeaderText().Contains("GPU") && sw.ElapsedMilliseconds < 15000) Application.DoEvents();
            } finally { Environment.SetEnvironmentVariable("NVIDIA_SMI_READINGS", null); }
            // no WMI under Mono: the CPU temperature is n/a
            Assert.Equal("CPU temp n/a    GPU GPU B 71 C / 160 F", app.TempHeaderText());
            Assert.StartsWith("CPU ", app.CpuLine);
        }

        [Fact]
        public void StartWithWindowsCreatesAndDeletesTheUsersTask() {
            string tasks = Path.Combine(dir, "tasks");
            Environment.SetEnvironmentVariable("SCHTASKS_DIR", tasks);
            try {
                Start();
                // The task starts absent, each click flips it, and the check mark follows what
                // schtasks then reports.
                Assert.False(app.StartItem.Checked);
                app.StartItem.PerformClick();
                Assert.True(app.StartItem.Checked);
                string task = Path.Combine(tasks, Core.TaskName(Environment.UserName));
                // The task holds the exe path in quotes, as ToggleStartup passes it.
                Assert.Contains("\"" + exe + "\"", File.ReadAllText(task));
                app.StartItem.PerformClick();
                Assert.False(app.StartItem.Checked);
                Assert.False(File.Exists(task));
            } finally { Environment.SetEnvironmentVariable("SCHTASKS_DIR", null); }
        }

        [Fact]
        public void MemoryOverTheLimitRestarts() {
            // Restart starts whatever exe names, so it is set before Start. The logged text shows
            // a 1 MB limit in force here, which the process exceeds.
            exe = "/bin/true";   // what the restart starts
            Start();
            app.CheckMemory();
            Assert.True(app.Exiting);
            Assert.Contains("over the 1 MB limit; restarting", AppLog());
        }

        [Fact]
        public void UpdateSwapsAndTheCrashGuardRollsBack() {
            Start();
            Updater u = app.Updater;
            // no download: nothing is swapped, and a manual check says so
            app.BeginSwap("4.0.1", true);
            Assert.Equal("old build", File.ReadAllText(exe));
            Assert.Contains("Update to v4.0.1 not installed", AppLog());

            // After a swap, the new build is in place and the old one is kept beside it for a
            // rollback.
            File.WriteAllText(u.NewPath, "new build");
            string err;
            Assert.True(u.SwapFiles(out err));
            Assert.Equal("new build", File.ReadAllText(exe));
            Assert.Equal("old build", File.ReadAllText(u.OldPath));
            // the third quick start with exe.old present rolls back
            Assert.False(u.CrashGuard());
            Assert.False(u.CrashGuard());
            Assert.True(u.CrashGuard());
            Assert.Equal("old build", File.ReadAllText(exe));
            Assert.Equal(UpdateCore.Sha256Hex(System.Text.Encoding.UTF8.GetBytes("new build")), u.FailedSha);
            app.ExitApp();

            // The marker holds the version that was running when the guard fired, here the test's
            // 4.0.0. The next start reports it and deletes the marker.
            Start();   // the previous build again tells what was rolled back
            Assert.Contains("The update to v4.0.0 did not stay up", AppLog());
            Assert.False(File.Exists(app.Updater.RolledBackPath));
        }
    }
}
