/*
 * Shows ping samples, either from the live ring buffer held by TrayApp or from a ring imported
 * from a daily CSV log, in a virtual-mode grid, a ten-minute sparkline and an outage list. A
 * one-second timer calls RefreshFast, which keeps the live grid aligned with the ring, and every
 * fifth tick it also calls RefreshSlow for the summaries and the outage list. SetView swaps the
 * data source and resets the rows. Grid rows are turned into ring slots through a running sample
 * sequence number kept in viewBase. UpdateCore holds static helpers for auto-update: it reads and
 * validates the version manifest, downloads over HTTPS with host checks on every redirect and caps
 * on size and time, hashes the result, and decides when a check is due and when to alert.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace CpuSpeedMonitor {

    // The ping-history window: a sparkline of the last 10 min, a list of outages,
    // and a tabular ping log (live, or an older day's log file).
    internal sealed class HistoryForm : Form {
        private readonly TrayApp              app;
        private readonly DataGridView         grid = new DataGridView();
        private readonly ListBox              lb = new ListBox();
        private readonly Panel                spark = new Panel();
        private readonly Label                lblSum = new Label();
        private readonly Label                lblTemps = new Label();
        private readonly ComboBox             combo = new ComboBox();
        private readonly Timer                timer = new Timer() { Interval = 1000 };
        private readonly Font                 sparkFont = new Font("Segoe UI", 8f);
        private readonly Pen                  penLine = new Pen(Color.SteelBlue, 1.5f);
        private readonly Pen                  penFail = new Pen(Color.Red, 1f);
        private readonly Pen                  penSlow = new Pen(Color.Goldenrod, 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
        /// <summary>
        /// Both lists are cleared at the start of every paint and reused, so the sparkline does not
        /// build new lists each frame.
        /// </summary>
        private readonly List<int>            slots = new List<int>(700);
        private readonly List<PointF>         pts = new List<PointF>(700);
        private readonly List<Outage>         outageItems = new List<Outage>();
        private List<string>                  dayFiles = new List<string>();
        private PingRing                      view;          // the window being shown (live, or an older log)
        private List<Outage>                  dayOutages;    // outages of the imported log (live uses app.Tracker)
        private string                        daySummary = "";
        /// <summary>
        /// Signature of the outage list last shown; RefreshSlow rebuilds the list box only when the
        /// newly computed signature differs from it.
        /// </summary>
        private string                        outageSig = "";
        private long                          viewBase;      // sample sequence number shown in row 0
        private bool                          viewLive = true;
        /// <summary>
        /// Counts timer ticks so that RefreshSlow runs on every fifth one.
        /// </summary>
        private int                           tick;

        public HistoryForm(TrayApp app) {
            this.app = app;
            Text = "CPU Speed Monitor v" + TrayApp.AppVersion + " - Ping history (" + app.PingTarget + ")";
            Size = new Size(900, 680); MinimumSize = new Size(600, 420);
            StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 9f);
            Icon = app.MainIcon;

            // In virtual mode the grid stores no values; OnCellValueNeeded reads each visible cell
            // from the ring, so RowCount only says how many rows exist.
            grid.Dock = DockStyle.Fill; grid.VirtualMode = true; grid.ReadOnly = true;
            grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false; grid.AllowUserToResizeRows = false;
            grid.RowHeadersVisible = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = false; grid.BackgroundColor = Color.White; grid.BorderStyle = BorderStyle.None;
            grid.RowTemplate.Height = 20; grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.Columns.Add("Time", "Time"); grid.Columns.Add("Ms", "Ms"); grid.Columns.Add("Status", "Status");
            grid.Columns[0].Width = 170; grid.Columns[1].Width = 70; grid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            foreach (DataGridViewColumn col in grid.Columns) col.SortMode = DataGridViewColumnSortMode.NotSortable;
            // DoubleBuffered is a protected property, so it is set through reflection; if that
            // fails, the grid simply stays single-buffered.
            SetDoubleBuffered(grid);
            grid.CellValueNeeded += OnCellValueNeeded;
            grid.CellFormatting += OnCellFormatting;

            var middle = new Panel { Dock = DockStyle.Top, Height = 140, Padding = new Padding(4) };
            spark.Dock = DockStyle.Fill; spark.BorderStyle = BorderStyle.FixedSingle; spark.BackColor = Color.White;
            SetDoubleBuffered(spark);
            // Exceptions thrown while painting are swallowed, so one bad frame cannot bring down
            // the form.
            spark.Paint += (s, e) => { try { PaintSpark(e.Graphics, spark.ClientSize.Width, spark.ClientSize.Height); } catch { } };
            var left = new Panel { Dock = DockStyle.Left, Width = 440, Padding = new Padding(0, 0, 6, 0) };
            lb.Dock = DockStyle.Fill; lb.IntegralHeight = false;
            lb.SelectedIndexChanged += (s, e) => SelectOutage();
            var lblHint = new Label { Dock = DockStyle.Top, Height = 18, Text = "Outages (3+ missed pings in a row) - click one to jump to it:" };
            left.Controls.Add(lb); left.Controls.Add(lblHint);
            middle.Controls.Add(spark); middle.Controls.Add(left);

            lblSum.Dock = DockStyle.Top; lblSum.Height = 40; lblSum.Padding = new Padding(6, 2, 6, 0);
            lblTemps.Dock = DockStyle.Top; lblTemps.Height = 22; lblTemps.Padding = new Padding(6, 4, 6, 0);
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, Padding = new Padding(4, 4, 4, 0) };
            var lbl = new Label { Text = "Show:", AutoSize = true, Margin = new Padding(3, 7, 3, 0) };
            combo.DropDownStyle = ComboBoxStyle.DropDownList; combo.Width = 220;
            var btn = new Button { Text = "Open log folder", AutoSize = true };
            btn.Click += (s, e) => app.OpenLogFolder();
            bar.Controls.Add(lbl); bar.Controls.Add(combo); bar.Controls.Add(btn);

            // Top-docked controls stack in the reverse of the order they were added: the bar ends
            // up topmost, then the temperature line, the summary, the middle panel, and the grid
            // fills what is left.
            Controls.Add(grid); Controls.Add(middle); Controls.Add(lblSum); Controls.Add(lblTemps); Controls.Add(bar);

            combo.Items.Add("Live (last 24 h)");
            // Only file names that Core.LogDate can parse are kept, sorted by name in descending
            // order; combo entry i (i > 0) maps to dayFiles[i - 1]. Any error, such as a missing
            // folder, leaves the list empty.
            try { dayFiles = Directory.GetFiles(app.LogDir, "ping-*.csv").Select(Path.GetFileName).Where(n => Core.LogDate(n) != null).OrderByDescending(n => n).ToList(); } catch { }
            foreach (string n in dayFiles) combo.Items.Add(Core.LogDate(n).Value.ToString("yyyy-MM-dd (ddd)") + " log");
            combo.SelectedIndex = 0;
            // The handler is attached after the initial SelectedIndex is set, so that assignment
            // does not trigger SetView; the first load happens in Shown.
            combo.SelectedIndexChanged += (s, e) => { try { SetView(combo.SelectedIndex); } catch { } };
            timer.Tick += (s, e) => { try { RefreshFast(); } catch { } };
            // The timer is started even if the first SetView throws.
            Shown += delegate { try { SetView(0); } catch { } timer.Start(); };
        }

        /// <summary>
        /// The timer is stopped first so that no tick runs against disposed pens or fonts. The
        /// form's font is detached before it is disposed.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e) {
            timer.Stop(); timer.Dispose(); sparkFont.Dispose(); penLine.Dispose(); penFail.Dispose(); penSlow.Dispose();
            view = null; dayOutages = null;
            base.OnFormClosed(e);
            Font f = this.Font; this.Font = null; f.Dispose();
        }
        private static void SetDoubleBuffered(Control c) { try { typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(c, true, null); } catch { } }

        // Switch between Live (the in-memory ring) and an imported past log: sparkline, list and grid all follow.
        private void SetView(int index) {
            if (index <= 0) {
                viewLive = true;
                view = app.Ring;
                // The first sequence number still held in the ring, which becomes grid row 0.
                viewBase = view.Total - view.Count;
                dayOutages = null;
                daySummary = "";
            } else {
                app.FlushLog();
                Cursor = Cursors.WaitCursor;
                PingRing r;
                // The import is capped at 200000 samples. On failure an empty ring of capacity 1
                // is used, so view is never null after this step.
                try { r = Core.ImportLog(Path.Combine(app.LogDir, dayFiles[index - 1]), 200000); }
                catch { r = new PingRing(1); }
                finally { Cursor = Cursors.Default; }
                viewLive = false;
                view = r;
                viewBase = 0;
                // A threshold of 3 missed pings in a row, matching the list's hint label.
                dayOutages = Core.Outages(r, 3);
                daySummary = Core.FormatSummary("Whole day", r.Summary(0));
            }
            grid.RowCount = 0;                 // must drop the virtual rows first
            grid.RowCount = view.Count;
            // "-" can never equal a computed signature, so the following RefreshSlow always
            // rebuilds the outage list for the new view.
            outageSig = "-";
            RefreshFast();
            RefreshSlow();
            // Jumps to the newest row; the catch covers a grid that cannot scroll yet.
            if (grid.RowCount > 0) { try { grid.FirstDisplayedScrollingRowIndex = grid.RowCount - 1; } catch { } }
        }

        // Keep the view stuck to the bottom only while the user is already at the bottom;
        // scroll up to read and the view stays put.
        private bool AtBottom() {
            if (grid.RowCount == 0) return true;
            int first = grid.FirstDisplayedScrollingRowIndex;
            if (first < 0) return true;
            // One row of slack. Example: RowCount 100, first 80, 19 rows displayed gives 99 >= 99,
            // so the view counts as at the bottom.
            return first + grid.DisplayedRowCount(false) >= grid.RowCount - 1;
        }

        private void RefreshFast() {
            if (IsDisposed) return;
            if (viewLive) {
                PingRing r = app.Ring;
                bool atBottom = AtBottom();
                // Read before RowCount changes, so that the old position can be shifted by the
                // number of vanished rows.
                int first = grid.FirstDisplayedScrollingRowIndex;
                long newBase = r.Total - r.Count;          // rows that dropped off the front of the window
                // Example: viewBase 1000, and the full ring goes from Total 5000 / Count 4000 to
                // Total 5003 / Count 4000. newBase is 1003, so vanished is 3 and every row moves
                // up three. While the ring is not yet full, newBase stays the same, vanished is 0
                // and only RowCount grows.
                int vanished = (int)(newBase - viewBase);
                if (vanished > 0) viewBase = newBase;
                if (grid.RowCount != r.Count) grid.RowCount = r.Count;
                if (vanished > 0) {
                    // Keep the same rows on screen (everything moved up), but never start past the new top.
                    if (!atBottom && first >= 0) { try { grid.FirstDisplayedScrollingRowIndex = Math.Max(0, first - vanished); } catch { } }
                    // Row indexes now point at different samples, so the whole grid is repainted
                    // rather than only the new rows.
                    grid.Invalidate();
                }
                if (atBottom && grid.RowCount > 0) { try { grid.FirstDisplayedScrollingRowIndex = grid.RowCount - 1; } catch { } }
                spark.Invalidate();
            }
            // The tick counter advances in both live and imported views, so the summaries refresh
            // about every 5 s either way.
            if (++tick % 5 == 0) RefreshSlow();
        }

        // Summary lines, temp line and the outage list (rebuilt only when a 3-miss run appears or grows).
        public void RefreshSlow() {
            if (IsDisposed) return;
            long now = DateTime.UtcNow.Ticks;
            // Both windows always come from the live ring, even while an imported day is shown.
            // Summary receives a cut-off in UTC ticks, here 300 s and 3600 s ago.
            string sum = Core.FormatSummary("Last 5 min", app.Ring.Summary(now - 300L * TimeSpan.TicksPerSecond))
                       + "      " + Core.FormatSummary("Last 1 h", app.Ring.Summary(now - 3600L * TimeSpan.TicksPerSecond));
            if (viewLive)
                sum += "\r\nNow: " + app.PingLine + "   (red = no reply, yellow = over " + app.SlowPingMs + " ms; ping icon: white under "
                     + app.GoodPingMs + ", amber " + app.GoodPingMs + "-" + app.SlowPingMs + ", red over " + app.SlowPingMs + " or loss)";
            else
                sum += "\r\nShowing " + combo.Text + ": " + daySummary;
            lblSum.Text = sum;
            lblTemps.Text = app.TempHeaderText() + "    |    " + app.CpuLine;

            List<Outage> outs = viewLive ? app.Tracker.All() : (dayOutages ?? new List<Outage>());
            // The signature changes when the number of outages changes or when the last outage
            // gets a new end time or count. This is the case where a run of misses is still
            // growing.
            string sig = outs.Count + (outs.Count > 0 ? "|" + outs[outs.Count - 1].EndTicks + "|" + outs[outs.Count - 1].Count : "");
            if (sig == outageSig) return;
            outageSig = sig;
            lb.BeginUpdate(); lb.Items.Clear(); outageItems.Clear();
            // The list shows the newest outages first. outageItems follows the same order, so a
            // list index picks its Outage directly. The "(none ...)" placeholder has no entry
            // there, so SelectOutage ignores a click on it.
            for (int i = outs.Count - 1; i >= 0; i--) { lb.Items.Add(Core.FormatOutage(outs[i])); outageItems.Add(outs[i]); }
            if (outs.Count == 0) lb.Items.Add("(none - no runs of 3+ missed pings)");
            lb.EndUpdate();
        }

        private void SelectOutage() {
            int i = lb.SelectedIndex;
            if (i < 0 || i >= outageItems.Count || view == null) return;
            // Find's result is taken as a position counted from the oldest sample, which turns it
            // into a sequence number; subtracting viewBase gives the grid row. Example: Total
            // 5003, Count 4000, viewBase 1003, Find 10 gives row 10.
            int row = (int)(view.Total - view.Count + view.Find(outageItems[i].StartTicks) - viewBase);
            if (row < 0 || row >= grid.RowCount) return;
            // The selected row is placed three rows below the top of the visible area, so a little
            // context shows above it.
            try { grid.ClearSelection(); grid.FirstDisplayedScrollingRowIndex = Math.Max(0, row - 3); grid.Rows[row].Selected = true; } catch { }
        }

        // Window position (0 = oldest) -> ring slot; -1 once it has scrolled out of the ring.
        private int Slot(int rowIndex) {
            if (view == null) return -1;
            long seq = viewBase + rowIndex;
            // Example: Cap 1000, Total 2500, Count 1000. Valid sequence numbers run from 1500 to
            // 2499, and seq 1700 maps to slot 700. This relies on sample n being stored at slot n
            // mod Cap.
            if (seq < view.Total - view.Count || seq >= view.Total) return -1;
            return (int)(seq % view.Cap);
        }

        private void OnCellValueNeeded(object sender, DataGridViewCellValueEventArgs e) {
            int s = Slot(e.RowIndex); if (s < 0) return;
            // Stored ticks are UTC; they are shown in local time with the weekday.
            if (e.ColumnIndex == 0) e.Value = new DateTime(view.Ticks[s], DateTimeKind.Utc).ToLocalTime().ToString("ddd h:mm:ss tt");
            else if (e.ColumnIndex == 1) e.Value = view.Ms[s] >= 0 ? view.Ms[s].ToString() : "-";
            else e.Value = view.Names[view.St[s]];
        }

        private void OnCellFormatting(object sender, DataGridViewCellFormattingEventArgs e) {
            int s = Slot(e.RowIndex); if (s < 0) return;
            int ms = view.Ms[s];
            // A missed ping gets a pink row with dark red text; a ping slower than SlowPingMs gets
            // yellow. A ping equal to SlowPingMs is not highlighted.
            if (ms < 0) { e.CellStyle.BackColor = Color.FromArgb(255, 200, 200); e.CellStyle.ForeColor = Color.DarkRed; }
            else if (ms > app.SlowPingMs) e.CellStyle.BackColor = Color.FromArgb(255, 240, 150);
        }

        // Last 10 min: line across the window, red tick where a ping got no reply. The scale
        // follows the slowest ping in view (at least 100 ms, at most 2000 ms).
        private void PaintSpark(Graphics g, int w, int h) {
            g.Clear(Color.White);
            // Panels that are too small get a blank background only.
            if (w < 20 || h < 30) return;
            PingRing r = app.Ring;
            long now = DateTime.UtcNow.Ticks;
            long span = 600L * TimeSpan.TicksPerSecond;
            long cut = now - span;
            slots.Clear(); pts.Clear();
            int worst = 100;
            // Walks from the newest sample backward, using Phys to turn a logical index into a
            // slot, and stops at the first sample older than ten minutes. This relies on samples
            // being stored in time order.
            for (int i = r.Count - 1; i >= 0; i--) {
                int s = r.Phys(i);
                if (r.Ticks[s] < cut) break;
                slots.Add(s);
                if (r.Ms[s] > worst) worst = r.Ms[s];
            }
            // worst starts at 100, so top is at least 115. Example: a worst of 400 gives ceil(460)
            // = 460, while a worst of 1900 gives 2185, which is capped to 2000.
            int top = (int)Math.Min(2000, Math.Ceiling(worst * 1.15));
            // The 16-pixel pad leaves room for the caption drawn at the top.
            int pad = 16, usable = h - pad - 2;

            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The slow-ping cut-off is the only fixed reference line; drawn first so pings cover it.
            if (app.SlowPingMs < top) {
                // Maps ms to y, with 0 at the bottom (pad + usable) and top at pad. Example: h 120
                // gives usable 102; with top 200 and SlowPingMs 150, refY = 16 + 102 - 76.5 =
                // 41.5.
                float refY = pad + usable - (float)app.SlowPingMs * usable / top;
                g.DrawLine(penSlow, 0, refY, w, refY);
            }
            for (int k = slots.Count - 1; k >= 0; k--) { // oldest -> newest
                int s = slots[k];
                // A sample's age within the ten-minute span is scaled to the width: a sample at
                // cut lands at x 0 and one taken now lands at x w.
                float x = (float)((double)(r.Ticks[s] - cut) * w / span);
                if (r.Ms[s] >= 0) pts.Add(new PointF(x, pad + usable - (float)r.Ms[s] * usable / top));
                else {
                    // A missed ping ends the current line segment, which is drawn only if it has
                    // at least two points, and is marked with a full-height red line.
                    if (pts.Count >= 2) g.DrawLines(penLine, pts.ToArray());
                    pts.Clear();
                    g.DrawLine(penFail, x, pad, x, pad + usable);
                }
            }
            // Draws the segment still open after the newest sample.
            if (pts.Count >= 2) g.DrawLines(penLine, pts.ToArray());
            g.DrawString("Last 10 min  (top = " + top + " ms, dashed = " + app.SlowPingMs + " ms, red = no reply)", sparkFont, Brushes.DimGray, 2, 1);
        }
    }

    // ---------------------------------------------------------------------
    // Auto-update: decide when to check, parse/verify the version file, and
    // download the new package.
    // ---------------------------------------------------------------------
    internal sealed class UpdateManifest {
        public string Version;
        public string Url;
        public string Sha256;
        public string Notes;
        /// <summary>
        /// Stays 0 when the manifest has no usable size.
        /// </summary>
        public long   Size;
    }

    internal static class UpdateCore {
        /// <summary>
        /// This address meets UrlAllowed's rules: https, default port and a listed host.
        /// </summary>
        public const string ManifestUrl = "https://sellarix.info/downloads/cpu-speed-monitor/v4/version.json";
        // The version file + package live on these hosts, reached over HTTPS only.
        private static readonly string[] AllowedHosts = { "sellarix.info", "www.sellarix.info" };

        // Whether to tell the user about a finished check: always after a manual check,
        // otherwise only when an update was installed or rolled back.
        public static bool ShouldAlert(UpdateEvent e, bool manual) {
            if (manual) return true;
            return e == UpdateEvent.Installed || e == UpdateEvent.RolledBack;
        }

        // Up to 4 numeric parts, optional leading 'v'; missing parts count as 0.
        public static Version ParseVersion(string t) {
            if (string.IsNullOrWhiteSpace(t)) return null;
            t = t.Trim().TrimStart('v', 'V');
            // From one to four parts of at most 9 digits each, so int.Parse cannot overflow.
            // Example: "v1.2" becomes "1.2", which gives 1.2.0.0. TrimStart removes every leading
            // v or V.
            if (!Regex.IsMatch(t, @"^\d{1,9}(\.\d{1,9}){0,3}$")) return null;
            string[] parts = t.Split('.');
            int[] n = new int[4];
            for (int i = 0; i < parts.Length; i++) n[i] = int.Parse(parts[i]);
            return new Version(n[0], n[1], n[2], n[3]);
        }

        public static bool IsNewer(string current, string remote) {
            Version c = ParseVersion(current), r = ParseVersion(remote);
            // If either side cannot be parsed the result is false, so a bad version string never
            // counts as newer.
            return c != null && r != null && r > c;
        }

        public static bool UrlAllowed(string url) {
            Uri u;
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out u)) return false;
            // A URL carrying user info or a non-default port (anything but 443 for https) is
            // refused even when its host is listed.
            if (u.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(u.UserInfo) || !u.IsDefaultPort) return false;
            return Array.IndexOf(AllowedHosts, u.Host.ToLowerInvariant()) >= 0;
        }

        public static bool IsSha256Hex(string t) {
            return t != null && Regex.IsMatch(t.Trim(), @"^[0-9a-fA-F]{64}$");
        }

        // Tiny purpose-built reader: the manifest is 5 string/int fields, so we pick them out with a
        // regex instead of pulling in a JSON library.
        private static string JsonValue(string json, string key) {
            // Takes the first "key": occurrence anywhere in the text, whose value is either a
            // quoted string with backslash escapes or an optional-minus integer. The key goes into
            // the pattern unescaped.
            Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*(\"((?:[^\"\\\\]|\\\\.)*)\"|(-?\\d+))");
            if (!m.Success) return null;
            if (m.Groups[3].Success) return m.Groups[3].Value;          // bare number: size
            return Regex.Unescape(m.Groups[2].Value);                   // quoted string (handles \/ and \uXXXX)
        }

        public static UpdateManifest ParseManifest(string json) {
            if (string.IsNullOrWhiteSpace(json)) throw new InvalidDataException("The version file is empty.");
            UpdateManifest m = new UpdateManifest {
                Version = JsonValue(json, "version"),
                Url     = JsonValue(json, "url"),
                Sha256  = JsonValue(json, "sha256"),
                Notes   = JsonValue(json, "notes") ?? ""
            };
            // A size given as a quoted number also parses, because JsonValue returns the text
            // inside the quotes.
            long size; if (long.TryParse(JsonValue(json, "size") ?? "", out size)) m.Size = size;
            Version v = ParseVersion(m.Version);
            if (v != null && v.Revision != 0)
                throw new InvalidDataException("The version file version must be x.y.z (no 4th part): '" + m.Version + "'.");
            if (v == null) throw new InvalidDataException("The version file has a bad version: '" + m.Version + "'.");
            if (!UrlAllowed(m.Url)) throw new InvalidDataException("The version file points to a download that is not https://sellarix.info: '" + m.Url + "'.");
            if (!IsSha256Hex(m.Sha256)) throw new InvalidDataException("The version file has no valid sha256.");
            // Normalized only after validation. The hash is lower-cased so it can be compared with
            // Sha256Hex output.
            m.Version = m.Version.Trim().TrimStart('v', 'V');
            m.Url     = m.Url.Trim();
            m.Sha256  = m.Sha256.Trim().ToLowerInvariant();
            return m;
        }

        // Capped + https-only on every hop (redirects are followed by hand so each one is re-checked).
        // Hard cap on wall-clock time too, so a server dribbling a byte inside ReadWriteTimeout
        // cannot wedge the check.
        public static byte[] HttpsGet(string url, int timeoutMs, long maxBytes, string userAgent) {
            // Adds TLS 1.2 to the protocols enabled for the whole process, keeping any that are
            // already on.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            string cur = url;
            // One deadline of twice timeoutMs covers every hop and the whole body read.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs * 2);

            // The original request plus up to three redirects; a fourth redirect ends the loop and
            // leads to the throw below.
            for (int hop = 0; hop <= 3; hop++) {
                if (!UrlAllowed(cur)) throw new InvalidOperationException("Blocked URL (only https://sellarix.info is allowed): " + cur);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(cur);
                req.Method = "GET";
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.UserAgent = userAgent;
                // With automatic redirects off, every Location goes back through UrlAllowed at the
                // top of the loop.
                req.AllowAutoRedirect = false;
                req.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);

                HttpWebResponse resp;
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException ex) when (ex.Response is HttpWebResponse) { resp = (HttpWebResponse)ex.Response; }

                using (resp) {
                    int code = (int)resp.StatusCode;
                    string loc = resp.Headers["Location"];
                    if ((code == 301 || code == 302 || code == 303 || code == 307 || code == 308) && !string.IsNullOrEmpty(loc)) {
                        // A relative Location is resolved against the current URL.
                        cur = new Uri(new Uri(cur), loc).AbsoluteUri;   // back to the top: re-check the scheme/host
                        continue;
                    }
                    if (code != 200) throw new InvalidOperationException("Server answered HTTP " + code + " for " + cur);
                    // An unknown length (-1) passes this check; the cap is then enforced while
                    // reading.
                    if (resp.ContentLength > maxBytes) throw new InvalidOperationException("Download is larger than " + maxBytes + " bytes: " + cur);
                    using (Stream s = resp.GetResponseStream()) {
                        using (MemoryStream mem = new MemoryStream()) {
                            byte[] buf = new byte[65536]; int r;
                            while ((r = s.Read(buf, 0, buf.Length)) > 0) {
                                mem.Write(buf, 0, r);
                                // Both the deadline and the size cap are checked after each chunk
                                // of up to 64 KB.
                                if (DateTime.UtcNow > deadline) throw new TimeoutException("Download took too long: " + cur);
                                if (mem.Length > maxBytes) throw new InvalidOperationException("Download is larger than " + maxBytes + " bytes: " + cur);
                            }
                            return mem.ToArray();
                        }
                    }
                }
            }
            throw new InvalidOperationException("Too many redirects for " + url);
        }

        public static string Sha256Hex(byte[] data) {
            using (SHA256 sha = SHA256.Create()) {
                byte[] h = sha.ComputeHash(data);
                StringBuilder sb = new StringBuilder(64);
                // Gives 64 lower-case hex characters, the same form ParseManifest stores.
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // Gate on the automatic check: due once `hours` have passed since the last one, or when the
        // last check time is missing, unreadable or more than an hour in the future.
        public static bool Due(string lastCheckIso, DateTime nowUtc, double hours = 24) {
            DateTimeOffset last;
            // Parsed with Core.Inv; a string without an offset is taken as local time.
            if (string.IsNullOrWhiteSpace(lastCheckIso) || !DateTimeOffset.TryParse(lastCheckIso, Core.Inv, System.Globalization.DateTimeStyles.AssumeLocal, out last)) return true;
            // Example: a last check 30 min ahead is not past the one-hour margin, so the negative
            // age below makes it not due; a last check 2 h ahead makes it due.
            if (last.UtcDateTime > nowUtc.AddHours(1)) return true;     // clock moved back: check again
            // Example with hours 24: a check 23.5 h ago is not due, while one exactly 24 h ago is
            // due.
            return (nowUtc - last.UtcDateTime).TotalHours >= hours;
        }
    }
}
