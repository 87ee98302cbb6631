using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

/*
 * Pure logic, no Windows API.
 */

namespace CpuSpeedMonitor
{
    // ------------------------------------------------------------------
    // Ping history: one reading is (UTC time in ticks, latency in ms,
    // status). Each status text is stored once and referenced by code.
    // ms < 0 means a reply that never arrived.
    // ------------------------------------------------------------------
    internal sealed class PingRing
    {
        public readonly int Cap;
        public long Total;                       // entries ever added
        public int Count;
        public readonly long[] Ticks;
        public readonly int[] Ms;
        public readonly byte[] St;               // status text code
        public readonly List<string> Names = new List<string>();
        private readonly Dictionary<string, byte> nameIdx = new Dictionary<string, byte>();

        public PingRing(int capacity)
        {
            // There is at least one slot, so the modulo in Add and Phys never divides by zero.
            Cap = Math.Max(1, capacity);
            Ticks = new long[Cap]; Ms = new int[Cap]; St = new byte[Cap];
            // Code 0 is always "Success".
            Names.Add("Success"); nameIdx["Success"] = 0;
        }

        // statuses are a handful of fixed words, so each one is
        // stored once
        public byte Code(string status)
        {
            byte c;
            if (nameIdx.TryGetValue(status, out c)) return c;
            // Codes stop growing at 250. Every new status after that maps to "Other", which takes
            // code 250 the first time, so a code always fits in a byte.
            if (Names.Count >= 250) { status = "Other"; if (nameIdx.TryGetValue(status, out c)) return c; }
            c = (byte)Names.Count; Names.Add(status); nameIdx[status] = c;
            return c;
        }

        public void Add(long ticks, int ms, string status)
        {
            // The slot is Total modulo Cap, so once the ring is full each Add overwrites the
            // oldest entry. With Cap 4 the fifth reading (Total 4) goes to slot 0.
            int i = (int)(Total % Cap);
            Ticks[i] = ticks; Ms[i] = ms; St[i] = Code(status);
            Total++; if (Count < Cap) Count++;
        }

        /// <summary>
        /// Logical index 0 is the oldest kept entry. Example: Cap 4, Total 6, Count 4 gives Phys(0)
        /// = 2 and Phys(3) = 1.
        /// </summary>
        public int Phys(long index) { return (int)((Total - Count + index) % Cap); }

        /// <summary>
        /// Only Count shrinks, and the slots keep their data until Add overwrites them. This stops
        /// at the first entry that is new enough, so it assumes readings were added in time order.
        /// </summary>
        public void RemoveOlderThan(long minTicks)
        {
            while (Count > 0 && Ticks[Phys(0)] < minTicks) Count--;
        }

        // first logical entry with Ticks >= given, entries are time
        // ordered so this is a binary search
        public int Find(long ticks)
        {
            // lo can end at Count, meaning every entry is older than the given time.
            int lo = 0, hi = Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (Ticks[Phys(mid)] < ticks) lo = mid + 1; else hi = mid;
            }
            return lo;
        }

        // count, loss and average of the readings since the given time
        public PingSummary Summary(long sinceTicks)
        {
            var s = new PingSummary();
            double sumOk = 0;
            // This walks newest to oldest and stops at the first older reading, which holds only
            // while the ring is time ordered.
            for (int i = Count - 1; i >= 0; i--)
            {
                int p = Phys(i);
                if (Ticks[p] < sinceTicks) break;
                s.Count++;
                if (Ms[p] >= 0) sumOk += Ms[p]; else s.Lost++;
            }
            // Example: 10 readings with 3 lost give 30.0 % loss. AvgMs stays null when all were
            // lost.
            if (s.Count > 0) s.LossPct = Math.Round(100.0 * s.Lost / s.Count, 1);
            if (s.Count - s.Lost > 0) s.AvgMs = (int)Math.Round(sumOk / (s.Count - s.Lost));
            return s;
        }

        // ok/lost within the window, reuses the caller's list
        public int Window(long sinceTicks, List<int> okBuf, out int lost)
        {
            // okBuf ends up newest first, and the return value is replies plus losses.
            okBuf.Clear(); lost = 0;
            for (int i = Count - 1; i >= 0; i--)
            {
                int p = Phys(i); if (Ticks[p] < sinceTicks) break;
                if (Ms[p] >= 0) okBuf.Add(Ms[p]); else lost++;
            }
            return okBuf.Count + lost;
        }
    }

    internal sealed class PingSummary { public int Count, Lost; public double LossPct; public int? AvgMs; }

    internal sealed class Outage
    {
        public long StartTicks;            // first failed ping
        public long EndTicks;              // reply that ended it, or last failure when unfinished
        public int Count;                  // failed pings in the run
        public bool Ongoing;
    }

    // ------------------------------------------------------------------
    // Consecutive failures into outages
    // ------------------------------------------------------------------
    internal sealed class OutageTracker
    {
        public int MinRun = 3;                   // run length that counts as an outage
        public int DropAfter = 5;                // failures before "dropped"
        public readonly List<Outage> Outages = new List<Outage>();
        public int ConsecFail;
        public long RunStart, LastFail;
        public bool Down;
        public double LastDownSec;               // length of the run that just recovered

        // "dropped" once the run reaches DropAfter failures, "recovered"
        // when a dropped run ends, null otherwise. Runs of MinRun or more
        // are stored as outages.
        public string Add(long ticks, bool ok)
        {
            if (!ok)
            {
                if (ConsecFail == 0) RunStart = ticks;
                ConsecFail++; LastFail = ticks;
                // The test is == rather than >= so "dropped" is returned once per run, not on
                // every later failure.
                if (ConsecFail == DropAfter) { Down = true; return "dropped"; }
                return null;
            }
            string note = null;
            // run over: long enough, record it
            if (ConsecFail >= MinRun) Outages.Add(new Outage { StartTicks = RunStart, EndTicks = ticks, Count = ConsecFail });
            if (Down)
            {
                Down = false;
                // The length is measured from the first failure: a first failure 30 s before the
                // reply gives 30.0.
                LastDownSec = (ticks - RunStart) / (double)TimeSpan.TicksPerSecond;
                note = "recovered";
            }
            ConsecFail = 0;
            return note;
        }

        public void Reset()
        {
            // a run cut off here is still recorded, ending at its last failure
            if (ConsecFail >= MinRun)
                Outages.Add(new Outage { StartTicks = RunStart, EndTicks = LastFail, Count = ConsecFail });
            // Down is cleared so a reply after Reset does not report "recovered".
            ConsecFail = 0; Down = false;
        }

        // finished outages plus the one still going (drawn as ongoing)
        public List<Outage> All()
        {
            // This is a new list, so callers can't grow Outages, though the Outage objects are
            // shared.
            var l = new List<Outage>(Outages);
            if (ConsecFail >= MinRun) l.Add(new Outage { StartTicks = RunStart, EndTicks = LastFail, Count = ConsecFail, Ongoing = true });
            return l;
        }

        public void RemoveOld(long minTicks)
        {
            // Outages are filtered by end time, so one that started before the cutoff but ended
            // after it stays.
            Outages.RemoveAll(o => o.EndTicks < minTicks);
        }
    }

    internal static class Core
    {
        public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // header for every ping-*.csv this tool writes
        public const string PingCsvHeader = "Time,Target,Ms,Status";

        // ------------------------------------------------------------------
        public static string Limit(string t, int max)
        {
            if (t == null) return "";
            return t.Length <= max ? t : t.Substring(0, max);
        }

        // ------------------------------------------------------------------
        // temperature: stored in whole degrees C, null = not available
        public static int ToF(double c) { return (int)Math.Round(c * 9.0 / 5.0 + 32.0); }
        public static string TempCF(int? c) { return c == null ? "n/a" : string.Format(Inv, "{0} C / {1} F", c.Value, ToF(c.Value)); }
        public static string TempShort(int? c) { return c == null ? "n/a" : string.Format(Inv, "{0}C/{1}F", c.Value, ToF(c.Value)); }

        // hottest sensor wins, values are in Kelvin
        public static int? FromKelvin(IEnumerable<double> kelvin)
        {
            double? hot = null;
            foreach (double k in kelvin)
            {
                double c = k - 273.15;
                // Only readings strictly between 1 and 125 C count, and others are ignored. For
                // example, 318.15 K gives 45.
                if (c > 1 && c < 125) { if (hot == null || c > hot) hot = c; }
            }
            return hot == null ? (int?)null : (int)Math.Round(hot.Value);
        }

        // nvidia-smi CSV: "<temperature>, <name>" - hottest wins, false when nothing OK
        public static bool ParseNvidiaSmi(string text, out int tempC, out string name)
        {
            tempC = 0; name = "";
            bool got = false;
            if (string.IsNullOrWhiteSpace(text)) return false;
            foreach (string line in text.Split('\n'))
            {
                // The line is split at the first comma only, so a name with commas stays whole.
                // Trim also drops a trailing \r.
                string[] p = line.Split(new[] { ',' }, 2);
                if (p.Length >= 2 && int.TryParse(p[0].Trim(), out int i) && i >= 1 && i <= 125)
                {
                    // Ties keep the first line's name.
                    if (!got || i > tempC) { tempC = i; name = p[1].Trim(); got = true; }
                }
            }
            return got;
        }

        // "1 h 5 min" / "43 min" / "42 s" - hours only once the gap reaches an hour, seconds once it is under a minute.
        // rounded=true gives whole minutes with no leftover seconds
        public static string Duration(double seconds, bool rounded = false)
        {
            // The value is rounded before any split, so 59.6 s shows as "1 min". Negatives become
            // "0 s".
            long t = (long)Math.Max(0, Math.Round(seconds));
            if (t < 60) return t + " s";
            if (t < 3600)
            {
                long min = t / 60, s = t % 60;
                // Math.Round rounds halves to even, so 90 s gives "2 min" and 150 s also gives "2
                // min".
                if (rounded) return ((long)Math.Round(t / 60.0)) + " min";
                return s <= 0 ? min + " min" : min + " min " + s + " s";
            }
            // Past an hour, seconds are dropped and minutes truncated: 3725 s gives "1 h 2 min".
            return (t / 3600) + " h " + ((t % 3600) / 60) + " min";
        }

        // ------------------------------------------------------------------
        // tooltip that fits max characters
        public static string Tooltip(string cpu, string ping, string temp, string upd, int max)
        {
            string s = Join(cpu, ping, temp, upd);
            // too long: leave the temperature out
            if (s.Length > max) s = Join(cpu, ping, upd);
            // If even the shorter text is too long, it is cut at max.
            return Limit(s, max);
        }

        // join non-empty lines with \n
        static string Join(params string[] parts)
        {
            var b = new StringBuilder();
            foreach (string p in parts)
            {
                if (string.IsNullOrEmpty(p)) continue;
                if (b.Length > 0) b.Append('\n');
                b.Append(p);
            }
            return b.ToString();
        }

        // ------------------------------------------------------------------
        public static string FormatSummary(string label, PingSummary s)
        {
            if (s == null || s.Count == 0) return label + ": no data yet";
            string avg = s.AvgMs != null ? ("avg " + s.AvgMs.Value + " ms") : "no replies";
            return string.Format(Inv, "{0}: {1:0.0}% loss, {2} ({3} pings)", label, s.LossPct, avg, s.Count);
        }

        // "ddd h:mm:ss tt to h:mm:ss tt  (42 s, 117 missed)" - ongoing gets no end time
        public static string FormatOutage(Outage o)
        {
            var start = new DateTime(o.StartTicks, DateTimeKind.Utc).ToLocalTime();
            var end = new DateTime(o.EndTicks, DateTimeKind.Utc).ToLocalTime();
            string len = Duration((o.EndTicks - o.StartTicks) / (double)TimeSpan.TicksPerSecond);
            // Day names and AM/PM come from the current culture, not Inv.
            if (o.Ongoing) return string.Format("{0} to now  (ongoing, {1}, {2} missed)", start.ToString("ddd h:mm:ss tt"), len, o.Count);
            return string.Format("{0} to {1}  ({2}, {3} missed)", start.ToString("ddd h:mm:ss tt"), end.ToString("h:mm:ss tt"), len, o.Count);
        }

        // ------------------------------------------------------------------
        // "--" for no reply, capped at 999
        public static string PingIconText(int ms) { return (ms < 0) ? "--" : (ms > 999 ? "999" : ms.ToString(Inv)); }

        // box number = median of the replies; poor on any loss or above poorMs, medium from goodMs, good below
        public static void PingDisplay(List<int> ok, int lost, int goodMs, int poorMs, out string text, out string tint, out int median)
        {
            if (ok.Count == 0) { text = "--"; tint = "Offline"; median = -1; return; }
            // This sorts the caller's list in place.
            ok.Sort();
            int n = ok.Count;
            // An even count takes the mean of the two middle values, with halves rounded away from
            // zero: 20 and 25 give 23.
            median = (n % 2 == 1) ? ok[(n - 1) / 2] : (int)Math.Round((ok[n / 2 - 1] + ok[n / 2]) / 2.0, MidpointRounding.AwayFromZero);
            // Any loss is Poor whatever the latency. A median equal to poorMs with no loss is not
            // Poor.
            if (lost > 0 || median > poorMs) tint = "Poor";
            else if (median >= goodMs) tint = "Medium";
            else tint = "Good";
            text = PingIconText(median);
        }

        // ------------------------------------------------------------------
        // log files - one per local day, and those older than the retention go
        public static string LogFileName(DateTime localDay) { return "ping-" + localDay.ToString("yyyy-MM-dd", Inv) + ".csv"; }

        // the day of a "ping-yyyy-MM-dd.csv" file name, null for any other name
        public static DateTime? LogDate(string fileName)
        {
            // 19 is "ping-" (5) plus the date (10) plus ".csv" (4).
            if (fileName == null || fileName.Length != 19 || !fileName.StartsWith("ping-") || !fileName.EndsWith(".csv")) return null;
            return DateTime.TryParseExact(fileName.Substring(5, 10), "yyyy-MM-dd", Inv, DateTimeStyles.None, out DateTime d) ? (DateTime?)d : null;
        }

        // which of these file names to delete - nothing here touches the disk
        public static List<string> ExpiredLogs(IEnumerable<string> names, DateTime today, int retentionDays)
        {
            // A file dated exactly at the cutoff is kept. On day 10 with 7 days retention, day 3
            // stays and day 2 goes.
            DateTime cutoff = today.Date.AddDays(-retentionDays);
            var old = new List<string>();
            foreach (string n in names) { DateTime? d = LogDate(n); if (d != null && d.Value < cutoff) old.Add(n); }
            return old;
        }

        // ------------------------------------------------------------------
        // one CSV line: local time with offset
        // strip the separators so a weird status can not shift the columns
        public static string CsvLine(DateTime utc, string target, int ms, string status)
        {
            string st = Clean(status), tgt = Clean(target);   // one rule for the CSV cells, see Clean()
            // The offset lets ImportLog turn the time back into UTC.
            string t = utc.ToLocalTime().ToString("yyyy-MM-ddTHH:mm:sszzz", Inv);
            // A lost ping leaves Ms empty, and ImportLog reads that back as -1.
            return t + "," + tgt + "," + (ms >= 0 ? ms.ToString(Inv) : "") + "," + st;
        }

        // commas, quotes and line ends would split or forge a row
        static string Clean(string s)
        {
            if (s == null) return "";
            var b = new StringBuilder(s.Length);
            foreach (char ch in s) b.Append(ch == ',' || ch == '"' || ch == '\r' || ch == '\n' ? ' ' : ch);
            return b.ToString().Trim();
        }

        // ------------------------------------------------------------------
        // IMPORT - a ping-*.csv file back into a ring, in file order;
        // the ring holds at most maxRows, so only the last rows are kept
        public static PingRing ImportLog(string path, int maxRows = 200_000)
        {
            // ReadWrite sharing lets the file be read while it is still open for writing
            // elsewhere.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs))
            {
                // The ring size is guessed at one row per 30 bytes plus 16, capped at maxRows.
                // Extra rows overwrite the oldest, so the last rows survive. Example: a 3,000-byte
                // file gives 116 slots.
                int guess = (int)Math.Min(maxRows, Math.Max(1, fs.Length / 30 + 16));
                var r = new PingRing(guess);
                string[] fmts = { "yyyy-MM-ddTHH:mm:sszzz", "yyyy-MM-ddTHH:mm:ss" };
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    string[] f = line.Split(',');
                    // The header row has four fields but fails the time parse below and is
                    // skipped.
                    if (f.Length < 4) continue;
                    // Rows without an offset are read as local time.
                    if (!DateTimeOffset.TryParseExact(f[0].Trim(), fmts, Inv, DateTimeStyles.AssumeLocal, out DateTimeOffset t)) continue;
                    int ms = -1; if (int.TryParse(f[2].Trim(), out int m) && m >= 0) ms = m;
                    // Everything after the third comma is the status.
                    r.Add(t.UtcDateTime.Ticks, ms, string.Join(",", f, 3, f.Length - 3).Trim());
                }
                return r;
            }
        }

        // outages out of the whole ring - runs of at least minRun failed
        // pings; a run still going at the end is marked ongoing
        public static List<Outage> Outages(PingRing r, int minRun = 3)
        {
            var all = new List<Outage>();
            int run = 0; long runStart = 0, lastFail = 0;
            for (int i = 0; i < r.Count; i++)
            {
                int p = r.Phys(i);
                if (r.Ms[p] < 0) { if (run == 0) runStart = r.Ticks[p]; run++; lastFail = r.Ticks[p]; }
                else
                {
                    // As in OutageTracker, a finished outage ends at the reply that ended it.
                    if (run >= minRun) all.Add(new Outage { StartTicks = runStart, EndTicks = r.Ticks[p], Count = run });
                    run = 0;
                }
            }
            // A run at the end of the ring is marked ongoing and ends at its last failure.
            if (run >= minRun) all.Add(new Outage { StartTicks = runStart, EndTicks = lastFail, Count = run, Ongoing = true });
            return all;
        }

        // ------------------------------------------------------------------
        // startup task - one per Windows user so two logons never share the name
        // ------------------------------------------------------------------
        public static string TaskName(string user)
        {
            var bad = "\\/:*?\"<>|";                            // schtasks rejects these
            var sb = new StringBuilder();
            // Each rejected character becomes '_'.
            foreach (char c in user) sb.Append(bad.IndexOf(c) >= 0 ? '_' : c);
            return "ATI CPU Speed Monitor (" + sb + ")";
        }

        // ------------------------------------------------------------------
        // true once private bytes pass the limit, 0 = off
        public static bool MemoryTooHigh(long privateBytes, int limitMB) { return limitMB > 0 && privateBytes > (long)limitMB * 1048576; }

        // a .ico with a single 32 bit frame
        public static byte[] IcoBytes(byte[] bgra, int size)
        {
            // This is the whole 32-bit pixel area, size * size * 4 bytes. bgra must hold at least
            // this, with rows top-down.
            int pixelBytes = size * size * 4;               // BGRA rows, bottom-up
            // Example: size 16 or 32 gives 4 bytes per mask row, and size 48 gives 8.
            int maskRow = ((size + 31) / 32) * 4;           // AND mask, 1bpp, rows padded to 32 bits
            int maskBytes = maskRow * size;
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                // In the directory entry, a width or height of 0 stands for 256.
                byte dim = (byte)(size >= 256 ? 0 : size);
                // These are reserved, type 1 (icon), and one image.
                bw.Write((ushort)0); bw.Write((ushort)1); bw.Write((ushort)1);
                bw.Write(dim); bw.Write(dim); bw.Write((byte)0); bw.Write((byte)0); // w,h,palette,reserved
                // One colour plane, 32 bits per pixel.
                bw.Write((ushort)1); bw.Write((ushort)32);
                bw.Write((uint)(40 + pixelBytes + maskBytes));// BITMAPINFOHEADER + pixels + mask
                bw.Write(22u);                              // offset, 6 + 16
                // BITMAPINFOHEADER - height is doubled, the XOR and AND masks stack
                bw.Write(40u); bw.Write(size); bw.Write(size * 2); bw.Write((ushort)1); bw.Write((ushort)32);
                // Compression 0 (uncompressed), then the image data size.
                bw.Write(0u); bw.Write((uint)(pixelBytes + maskBytes));
                // Resolution and palette counts are left at 0.
                bw.Write(0); bw.Write(0); bw.Write(0u); bw.Write(0u);
                // Rows are written bottom-up as the bitmap expects, taken from top-down input.
                for (int y = size - 1; y >= 0; y--) bw.Write(bgra, y * size * 4, size * 4);
                var row = new byte[maskRow];
                for (int y = size - 1; y >= 0; y--)         // AND mask: 1 = transparent
                {
                    Array.Clear(row, 0, maskRow);
                    // Only fully transparent pixels (alpha 0) set a mask bit, and the highest bit
                    // is the leftmost pixel.
                    for (int x = 0; x < size; x++) if (bgra[(y * size + x) * 4 + 3] == 0) row[x / 8] |= (byte)(0x80 >> (x % 8));
                    bw.Write(row, 0, maskRow);
                }
                bw.Flush();
                return ms.ToArray();
            }
        }
    }
}
