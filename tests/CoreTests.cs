/*
 * Checks the pure helpers in Core together with PingRing and OutageTracker, using fixed inputs,
 * one temporary CSV file and no UI. Times are whole seconds in ticks, so every expected window,
 * loss count, outage length and file name can be worked out by hand from the inputs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace CpuSpeedMonitor.Tests {
    // The rules the ping, log, temperature, startup and memory jobs rest on.
    public sealed class CoreTests {
        const long Sec = TimeSpan.TicksPerSecond;

        [Fact]
        public void RingKeepsTheNewestAndWindowsCountLosses() {
            // Six adds to a ring of 4 keep seconds 2 to 5, and the reading at 5 s fails. The
            // window from 3 s holds 3, 4 and 5 s: replies of 40 and 30 ms, listed newest first,
            // and one loss.
            var r = new PingRing(4);
            for (int i = 0; i < 6; i++) r.Add(i * Sec, i == 5 ? -1 : i * 10, i == 5 ? "TimedOut" : "Success");
            Assert.Equal(4, r.Count);
            Assert.Equal(2 * Sec, r.Ticks[r.Phys(0)]);
            var ok = new List<int>(); int lost;
            Assert.Equal(3, r.Window(3 * Sec, ok, out lost));
            Assert.Equal(new[] { 40, 30 }, ok);
            Assert.Equal(1, lost);
            // Trimming before 4 s leaves the 40 ms reply and the failure, so half is lost and the
            // average counts only the reply.
            r.RemoveOlderThan(4 * Sec);
            Assert.Equal(2, r.Count);
            PingSummary s = r.Summary(0);
            Assert.Equal(50.0, s.LossPct);
            Assert.Equal(40, s.AvgMs);
        }

        [Fact]
        public void TrackerDropsOnceAndRecoversWithTheOutageLength() {
            var t = new OutageTracker();
            Assert.Null(t.Add(0, true));
            // Four failures stay silent, the fifth reports dropped, and later ones report nothing.
            // The reply at 31 s measures the outage from the first failure at 1 s.
            for (int i = 1; i <= 4; i++) Assert.Null(t.Add(i * Sec, false));
            Assert.Equal("dropped", t.Add(5 * Sec, false));
            Assert.Null(t.Add(6 * Sec, false));
            Assert.Equal("recovered", t.Add(31 * Sec, true));
            Assert.Equal(30.0, t.LastDownSec);
            Assert.Equal("30 s", Core.Duration(t.LastDownSec));
            // a short run is no outage and tells nothing
            t.Add(40 * Sec, false); t.Add(41 * Sec, false);
            Assert.Null(t.Add(42 * Sec, true));
            Assert.Single(t.Outages);
            // The only outage ended at 31 s, before the cut at 32 s, so it goes.
            t.RemoveOld(32 * Sec);
            Assert.Empty(t.Outages);
        }

        [Fact]
        public void PingIconTintFollowsMedianAndLoss() {
            string text, tint; int median;
            // Losses with no replies mean Offline; a median at the good limit is Medium; one loss
            // is Poor even with a fast reply; 1500 ms is capped at 999.
            Core.PingDisplay(new List<int>(), 3, 50, 150, out text, out tint, out median);
            Assert.Equal(new object[] { "--", "Offline", -1 }, new object[] { text, tint, median });
            Core.PingDisplay(new List<int> { 25, 20 }, 0, 50, 150, out text, out tint, out median);
            Assert.Equal(new object[] { "23", "Good" }, new object[] { text, tint });
            Core.PingDisplay(new List<int> { 50 }, 0, 50, 150, out text, out tint, out median);
            Assert.Equal("Medium", tint);
            Core.PingDisplay(new List<int> { 10 }, 1, 50, 150, out text, out tint, out median);
            Assert.Equal("Poor", tint);
            Core.PingDisplay(new List<int> { 1500 }, 0, 50, 150, out text, out tint, out median);
            Assert.Equal(new object[] { "999", "Poor" }, new object[] { text, tint });
        }

        [Fact]
        public void DurationsAndTooltips() {
            // 59.6 s rounds up to a whole minute, and past an hour the seconds are left out.
            Assert.Equal("1 min", Core.Duration(59.6));
            Assert.Equal("1 min 30 s", Core.Duration(90));
            Assert.Equal("1 h 2 min", Core.Duration(3725));
            Assert.Equal("CPU 2.10 GHz\nPing 5 ms\nCPU n/a", Core.Tooltip("CPU 2.10 GHz", "Ping 5 ms", "CPU n/a", "", 63));
            // too long: the temperature goes first, then the text is cut
            Assert.Equal("CPU 2.10 GHz\nPing 5 ms\nLast update check failed", Core.Tooltip("CPU 2.10 GHz", "Ping 5 ms", "CPU 45C/113F GPU 60C/140F", "Last update check failed", 63));
            Assert.Equal(63, Core.Tooltip(new string('x', 80), "", "", "", 63).Length);
        }

        [Fact]
        public void CsvCellsCannotShiftAndOldLogsExpire() {
            string path = Path.GetTempFileName();
            try {
                // The target and status hold commas, quotes and a newline. Read back, the row
                // still has one status, in which each of those characters became a space.
                File.WriteAllLines(path, new[] { Core.PingCsvHeader, Core.CsvLine(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), "a,b", -1, "Bad,\"x\"\nrow") });
                PingRing r = Core.ImportLog(path);
                Assert.Equal(1, r.Count);
                // The stamp comes back with the same clock value that was written.
                Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5).Ticks, r.Ticks[0]);
                Assert.Equal(-1, r.Ms[0]);
                Assert.Equal("Bad  x  row", r.Names[r.St[0]]);
            } finally { File.Delete(path); }
            Assert.Equal("ping-2026-01-02.csv", Core.LogFileName(new DateTime(2026, 1, 2)));
            Assert.Equal(new[] { "ping-2026-01-02.csv" }, Core.ExpiredLogs(new[] { "ping-2026-01-02.csv", "ping-2026-01-03.csv", "ping-x.csv", "notes.txt" }, new DateTime(2026, 1, 10, 15, 0, 0), 7));
        }

        [Fact]
        public void TemperatureReadingsPickTheHottestSane() {
            // 318.15 K is 45 degrees; 500 K is outside the sane range and ignored; 273.15 K alone
            // gives no reading.
            Assert.Equal(45, Core.FromKelvin(new[] { 318.15, 300.15, 500.0 }));
            Assert.Null(Core.FromKelvin(new[] { 273.15 }));
            int t; string name;
            // The hottest parsable line wins and keeps the commas in its name, while a line with
            // no number is skipped. Text with no valid line fails.
            Assert.True(Core.ParseNvidiaSmi("55, GPU A\r\n71, GPU B, rev 2\r\n[N/A], GPU C\r\n", out t, out name));
            Assert.Equal(71, t); Assert.Equal("GPU B, rev 2", name);
            Assert.False(Core.ParseNvidiaSmi("NVIDIA-SMI has failed", out t, out name));
            Assert.Equal("71 C / 160 F", Core.TempCF(71));
            Assert.Equal("n/a", Core.TempShort(null));
        }

        [Fact]
        public void TaskNamesAndTheMemoryLimit() {
            Assert.Equal("ATI CPU Speed Monitor (DOM_a_b_)", Core.TaskName("DOM\\a:b?"));
            // A limit of 0 never triggers, and exactly 100 MB is still within a 100 MB limit.
            Assert.False(Core.MemoryTooHigh(long.MaxValue, 0));
            Assert.False(Core.MemoryTooHigh(100L << 20, 100));
            Assert.True(Core.MemoryTooHigh((100L << 20) + 1, 100));
        }

        [Fact]
        public void IconBytesAreOneBottomUpFrameWithItsMask() {
            var bgra = new byte[2 * 2 * 4];
            for (int i = 0; i < bgra.Length; i++) bgra[i] = 255;
            bgra[3] = 0;                              // top-left pixel transparent
            byte[] ico = Core.IcoBytes(bgra, 2);
            // 22 bytes of file header and directory entry, a 40-byte bitmap header, 16 bytes of
            // pixels and two mask rows padded to 4 bytes each.
            Assert.Equal(22 + 40 + 16 + 8, ico.Length);
            // The header height covers the pixel rows plus the mask rows, so a 2-pixel icon states
            // 4.
            Assert.Equal(4, BitConverter.ToInt32(ico, 22 + 8));   // height doubled
            Assert.Equal(0x00, ico[22 + 40 + 16]);    // mask row of the bottom line
            // Rows are stored bottom-up, so the transparent top-left pixel sets the high bit of
            // the last mask row.
            Assert.Equal(0x80, ico[22 + 40 + 16 + 4]); // mask row of the top line
        }
    }
}
