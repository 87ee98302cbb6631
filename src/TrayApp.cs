/*
 * Keeps a tray program running off one Forms timer. The constructor prepares the data folders,
 * lets the updater's crash guard hand over to another process, then builds one menu shared by both
 * icons and starts the timer. Each tick bumps sec and, by its remainder, runs the ping, clock,
 * temperature, log, memory and update jobs. Ping and temperature work runs on pool threads and
 * returns through await or ui.Post, so the fields they set are written on the UI thread. A reading
 * flows from AddReading into the ring, the outage tracker, the pending CSV queue and the ping
 * icon. ExitApp flushes that queue before the icons go.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

// The tray program: two tray icons (the program's and the ping's) with one menu, and a one-second
// timer that pings, reads the CPU clock and temperatures, writes the daily ping log, watches the
// memory and drives the updater.
namespace CpuSpeedMonitor {
    internal sealed class TrayApp : ApplicationContext {
        /// <summary>
        /// The first three parts of the assembly version, such as 4.0.0; it appears in the tooltip,
        /// the alerts and the text written to confirm an update.
        /// </summary>
        public static readonly string AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        /// <summary>
        /// Main builds the app with its data folder under the user's local application data, and
        /// enters the message loop only if the constructor did not already exit.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // "--confirm <file>": started by an update, confirm once the tray is up
            var app = new TrayApp(Application.ExecutablePath,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CpuSpeedMonitor"),
                args.Length == 2 && args[0] == "--confirm" ? args[1] : null);
            // The constructor sets Exiting when the crash guard has already started another
            // process, so the loop is skipped and this process ends.
            if (!app.Exiting) Application.Run(app);
        }

        /// <summary>
        /// ExePath is what Restart starts and what the update swap replaces; LogDir holds the daily
        /// ping CSVs under AppDir.
        /// </summary>
        public readonly string ExePath, AppDir, LogDir;
        /// <summary>
        /// Settings are read once per instance from the app config; a missing key gives the default
        /// shown.
        /// </summary>
        public readonly string PingTarget = Setting("PingTarget", "8.8.8.8");
        /// <summary>
        /// Per the tests, a 5 s median under GoodPingMs tints Good and a median equal to it is
        /// already Medium; any lost ping tints Poor.
        /// </summary>
        public readonly int GoodPingMs = Setting("GoodPingMs", 50), SlowPingMs = Setting("SlowPingMs", 150);
        /// <summary>
        /// Per the tests, a memory limit of 0 never triggers a restart.
        /// </summary>
        readonly int retentionDays = Setting("LogRetentionDays", 30), memoryLimitMB = Setting("MemoryLimitMB", 500);
        public readonly int Pid = Process.GetCurrentProcess().Id;
        /// <summary>
        /// Per the tests, adding past capacity drops the oldest entry, and AddReading also trims by
        /// age on every reading.
        /// </summary>
        public readonly PingRing Ring = new PingRing(24 * 3600);   // 24 h of one ping a second
        public readonly OutageTracker Tracker = new OutageTracker();
        public readonly Updater Updater;
        internal readonly ToolStripMenuItem StartItem;
        public readonly Icon MainIcon = DrawIcon("CPU", Color.White);
        /// <summary>
        /// ExitApp sets this first, so a ping reply that lands after exit is dropped; Main and the
        /// tests read it as well.
        /// </summary>
        public bool Exiting;
        public string PingLine = "no data yet", CpuLine = "CPU n/a";
        /// <summary>
        /// Created on the constructor's thread, so delegates posted from a pool thread run on the
        /// thread that owns the tray icons.
        /// </summary>
        readonly System.Threading.SynchronizationContext ui = new WindowsFormsSynchronizationContext();
        /// <summary>
        /// A Forms timer, so every tick runs on the UI thread through the message loop.
        /// </summary>
        readonly Timer timer = new Timer { Interval = 1000 };
        /// <summary>
        /// Lines wait here until FlushLog, keyed by their day's file name, so a batch that crosses
        /// local midnight goes to two files.
        /// </summary>
        readonly List<KeyValuePair<string, string>> pending = new List<KeyValuePair<string, string>>();   // (file name, CSV line)
        /// <summary>
        /// Scratch list that Ring.Window fills with the successful round trips of the last five
        /// seconds.
        /// </summary>
        readonly List<int> window = new List<int>();
        /// <summary>
        /// Both are null until the menu step of the constructor. Notify, UpdateTooltip and
        /// UpdatePingIcon check for this because the crash guard path returns before they exist.
        /// </summary>
        NotifyIcon mainIcon, pingIcon;
        HistoryForm history;
        /// <summary>
        /// Seconds since the timer started; the first tick sees 1, and the whole schedule in OnTick
        /// keys off its remainders.
        /// </summary>
        int sec;
        /// <summary>
        /// In-flight guards: a ping or temperature pass that is still running makes the next one
        /// return at once instead of overlapping.
        /// </summary>
        bool pinging, readingTemps;
        int? cpuTemp, gpuTemp;
        /// <summary>
        /// pingShown holds the text and tint of the icon now drawn, so the icon is redrawn only
        /// when either changes.
        /// </summary>
        string gpuName = "", pingShown = "", pingPart = "", tempPart = "";

        public TrayApp(string exePath, string appDir, string confirmPath) {
            ExePath = exePath; AppDir = appDir; LogDir = Path.Combine(appDir, "logs");
            // Creating LogDir also creates AppDir, which Log writes into, before anything can log.
            Directory.CreateDirectory(LogDir);
            Updater = new Updater(this, ui);
            // A build that keeps failing after an update hands over to the previous one.
            if (Updater.CrashGuard()) { Restart(); return; }
            // The same cleanup runs again after each day of uptime from OnTick.
            Updater.CleanUp(); DeleteExpiredLogs();

            var menu = new ContextMenuStrip();
            menu.Items.Add("Ping history", null, delegate { ShowHistory(); });
            menu.Items.Add("Open log folder", null, delegate { OpenLogFolder(); });
            menu.Items.Add("Check for updates now", null, delegate { Updater.Start(true); });
            // The check mark starts from whether schtasks finds this user's task: exit code 0
            // means found, and -1 means schtasks could not run.
            StartItem = new ToolStripMenuItem("Start with Windows", null, delegate { ToggleStartup(); }) { Checked = Schtasks("/Query") == 0 };
            menu.Items.Add(StartItem);
            menu.Items.Add("Exit", null, delegate { ExitApp(); });
            // Both icons share this menu, and after the first reading they also share the tooltip
            // that UpdateTooltip sets.
            mainIcon = new NotifyIcon { Icon = MainIcon, ContextMenuStrip = menu, Text = "CPU Speed Monitor v" + AppVersion, Visible = true };
            pingIcon = new NotifyIcon { Icon = DrawIcon("--", Color.Gray), ContextMenuStrip = menu, Text = "Ping " + PingTarget, Visible = true };
            mainIcon.DoubleClick += delegate { ShowHistory(); };
            pingIcon.DoubleClick += delegate { ShowHistory(); };
            // SystemEvents is static, so ExitApp removes this handler; a leftover handler would
            // keep this instance reachable.
            SystemEvents.PowerModeChanged += OnPowerModeChanged;

            // Writing the version into confirmPath is the signal the old process polls for in
            // BeginSwap. If the write fails, the old process rolls back after its minute.
            if (confirmPath != null) {
                try { File.WriteAllText(confirmPath, AppVersion); } catch { }
                if (UpdateCore.ShouldAlert(UpdateEvent.Installed, false)) Notify("CPU Speed Monitor v" + AppVersion + " is installed.", false);
            }
            // The crash guard leaves the failed version in this file. It is read and deleted, so
            // the alert is shown once.
            if (File.Exists(Updater.RolledBackPath)) {
                string bad = "";
                try { bad = File.ReadAllText(Updater.RolledBackPath).Trim(); File.Delete(Updater.RolledBackPath); } catch { }
                if (UpdateCore.ShouldAlert(UpdateEvent.RolledBack, false)) Notify("The update to v" + bad + " did not stay up and was rolled back to v" + AppVersion + ".", true);
            }
            // An exception in one tick is logged and the timer keeps running; the next tick still
            // moves sec on.
            timer.Tick += delegate { try { OnTick(); } catch (Exception e) { Log("tick: " + e.Message); } };
            timer.Start();
        }

        static string Setting(string key, string def) { return ConfigurationManager.AppSettings[key] ?? def; }
        /// <summary>
        /// A missing or non-numeric value falls back to the default instead of stopping startup.
        /// </summary>
        static int Setting(string key, int def) { int v; return int.TryParse(ConfigurationManager.AppSettings[key], out v) ? v : def; }

        /// <summary>
        /// Since sec starts at 1: the clock is read at 1, 3, 5 s, temperatures at 1, 6, 11 s, the
        /// log is flushed at 5, 10 s, and memory is checked at 60, 120 s. A temperature read and a
        /// flush never share a tick.
        /// </summary>
        void OnTick() {
            sec++;
            SendPing();
            if (sec % 2 == 1) ReadCpuClock();
            if (sec % 5 == 1) ReadTemps();
            if (sec % 5 == 0) FlushLog();
            if (sec % 60 == 0) CheckMemory();
            if (sec == 300) Updater.UptimeOk();              // five minutes up: this build stays
            if (sec % 86400 == 0) { Updater.CleanUp(); DeleteExpiredLogs(); }
            Updater.Tick();
        }

        // ------------------------------------------------------------------
        // ping: one at a time, off the UI thread, the result back on it
        async void SendPing() {
            // While a ping is in flight, this second is skipped rather than queued, so pings never
            // overlap and a skipped second simply has no reading.
            if (pinging) return;
            pinging = true;
            // The time is taken before the send, so each reading carries the moment it left, not
            // when the reply came.
            DateTime utc = DateTime.UtcNow; int ms = -1; string status;
            try {
                string target = PingTarget;
                // Send blocks for up to 900 ms, so it runs on a pool thread; the await resumes on
                // the UI thread's context.
                PingReply r = await Task.Run(() => { using (var p = new Ping()) return p.Send(target, 900); });
                status = r.Status.ToString();
                // Only a Success reply carries a round trip. Any other status keeps ms at -1,
                // which every later step counts as lost.
                if (r.Status == IPStatus.Success) ms = (int)r.RoundtripTime;
            } catch { status = "Error"; }
            pinging = false;
            if (!Exiting) AddReading(utc, ms, status);
        }

        // One reading (ms < 0: no reply) into the ring, the outage tracker, the log queue and the icon.
        public void AddReading(DateTime utc, int ms, string status) {
            // Both the ring and the tracker are trimmed to the last 24 hours of the reading's own
            // time on every add.
            long t = utc.Ticks;
            Ring.Add(t, ms, status); Ring.RemoveOlderThan(t - TimeSpan.TicksPerDay);
            // Per the tests, the fifth failure in a row reports dropped. The next reply reports
            // recovered, with the time measured from the first failure: failures at 1 to 5 s and a
            // reply at 6 s give 5 s. Shorter runs report nothing.
            string note = Tracker.Add(t, ms >= 0); Tracker.RemoveOld(t - TimeSpan.TicksPerDay);
            if (note == "dropped") Notify("Ping to " + PingTarget + " dropped.", true);
            else if (note == "recovered") Notify("Ping to " + PingTarget + " recovered after " + Core.Duration(Tracker.LastDownSec) + ".", false);
            // The file name follows local time, so logs split at local midnight, while the line
            // itself keeps the UTC stamp.
            pending.Add(new KeyValuePair<string, string>(Core.LogFileName(utc.ToLocalTime()), Core.CsvLine(utc, PingTarget, ms, status)));
            UpdatePingIcon(t);
        }

        // after sleep: a run cut off by it ends at its last failure and tells no "recovered"
        void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e) { if (e.Mode == PowerModes.Resume) Tracker.Reset(); }

        // the last 5 s as the ping icon, PingLine and the tooltip's ping part
        void UpdatePingIcon(long nowTicks) {
            int lost, median; string text, tint;
            // n counts every reading from the last 5 s, lost counts those with no reply, and
            // window receives the replies' round trips.
            int n = Ring.Window(nowTicks - 5 * TimeSpan.TicksPerSecond, window, out lost);
            // Per the tests: replies of 20 and 25 ms have a median of 22.5, shown as 23; 1500 ms
            // is shown as 999; no replies give "--" and a median of -1.
            Core.PingDisplay(window, lost, GoodPingMs, SlowPingMs, out text, out tint, out median);
            PingLine = (median >= 0 ? median + " ms median" : "no reply") + ", " + lost + " of " + n + " lost in the last 5 s";
            pingPart = "Ping " + (median >= 0 ? text + " ms" : "--");
            // The new icon is set before the old one is disposed, and only when its text or tint
            // changed, so each second does not create a new icon handle.
            if (pingIcon != null && text + tint != pingShown) {
                pingShown = text + tint;
                Icon old = pingIcon.Icon;
                // The Offline tint and any unknown tint draw gray.
                pingIcon.Icon = DrawIcon(text, tint == "Good" ? Color.White : tint == "Medium" ? Color.Orange : tint == "Poor" ? Color.Red : Color.Gray);
                if (old != null) old.Dispose();
            }
            UpdateTooltip();
        }

        // text centred on a dark box: a 32-bit BGRA bitmap made an icon by Core.IcoBytes
        static Icon DrawIcon(string text, Color color) {
            const int size = 32;
            using (var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb)) {
                using (Graphics g = Graphics.FromImage(bmp))
                using (var font = new Font(FontFamily.GenericSansSerif, text.Length > 2 ? 13f : 18f, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var brush = new SolidBrush(color))
                using (var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
                    g.Clear(Color.FromArgb(40, 40, 40));
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    g.DrawString(text, font, brush, new RectangleF(0, 0, size, size), fmt);
                }
                // One contiguous copy works because a 32-pixel row at 4 bytes each is 128 bytes, a
                // multiple of 4, so there is no row padding. IcoBytes takes the rows top first, as
                // LockBits gives them here.
                BitmapData d = bmp.LockBits(new Rectangle(0, 0, size, size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                var bgra = new byte[size * size * 4];
                Marshal.Copy(d.Scan0, bgra, 0, bgra.Length);
                bmp.UnlockBits(d);
                using (var ms = new MemoryStream(Core.IcoBytes(bgra, size))) return new Icon(ms);
            }
        }

        /// <summary>
        /// NotifyIcon.Text does not accept more than 63 characters, hence the limit passed to
        /// Core.Tooltip. Per the tests, it drops the temperature part first and then cuts the text.
        /// </summary>
        void UpdateTooltip() {
            if (mainIcon == null) return;
            // Only a result that starts with "failed" adds a line; other update results leave the
            // tooltip alone.
            string upd = Updater.LastResult.StartsWith("failed") ? "Last update check failed" : "";
            mainIcon.Text = pingIcon.Text = Core.Tooltip(CpuLine, pingPart, tempPart, upd, 63);
        }

        // ------------------------------------------------------------------
        // ping log: queued lines appended to their day's file, a new file starts with the header
        public void FlushLog() {
            // pending is cleared only after every day group is written; after an error the queue
            // stays for the next flush.
            try {
                foreach (var day in pending.GroupBy(p => p.Key)) {
                    string path = Path.Combine(LogDir, day.Key);
                    // A file that does not exist yet starts with the header, so each daily file
                    // begins with exactly one header line.
                    if (!File.Exists(path)) File.WriteAllText(path, Core.PingCsvHeader + Environment.NewLine);
                    File.AppendAllLines(path, day.Select(p => p.Value));
                }
                pending.Clear();
            } catch (Exception e) { Log("log: " + e.Message); }
        }

        void DeleteExpiredLogs() {
            try {
                // Per the tests, with 7 days kept, a file eight days old expires, one seven days
                // old stays, and names without a valid date are ignored.
                foreach (string n in Core.ExpiredLogs(Directory.GetFiles(LogDir, "ping-*.csv").Select(Path.GetFileName), DateTime.Now, retentionDays))
                    File.Delete(Path.Combine(LogDir, n));
            } catch (Exception e) { Log("log: " + e.Message); }
        }

        public void OpenLogFolder() {
            // The folder is quoted so a path with spaces reaches explorer as one argument.
            try { Process.Start("explorer.exe", "\"" + LogDir + "\""); }
            catch (Exception e) { Notify("Could not open " + LogDir + ": " + e.Message, true); }
        }

        // ------------------------------------------------------------------
        // CPU clock from powrprof.dll: one PROCESSOR_POWER_INFORMATION per logical processor
        [StructLayout(LayoutKind.Sequential)]
        struct ProcessorPowerInformation { public uint Number, MaxMhz, CurrentMhz, MhzLimit, MaxIdleState, CurrentIdleState; }

        /// <summary>
        /// Returns 0 on success; the output buffer has one entry per logical processor, and its
        /// byte length is the count times the struct size.
        /// </summary>
        [DllImport("powrprof.dll")]
        static extern uint CallNtPowerInformation(int level, IntPtr input, int inputLength, [Out] ProcessorPowerInformation[] output, int outputLength);

        void ReadCpuClock() {
            var p = new ProcessorPowerInformation[Environment.ProcessorCount];
            // status starts non-zero, so a call that throws leaves the line at "CPU n/a".
            uint status = 1;
            try { status = CallNtPowerInformation(11, IntPtr.Zero, 0, p, p.Length * Marshal.SizeOf(typeof(ProcessorPowerInformation))); } catch { }
            // The fastest current clock among all processors is shown; for example, 2100 MHz
            // becomes 2.10 GHz, formatted through Core.Inv.
            CpuLine = status != 0 ? "CPU n/a" : string.Format(Core.Inv, "CPU {0:0.00} GHz (max {1:0.00} GHz)", p.Max(x => x.CurrentMhz) / 1000.0, p.Max(x => x.MaxMhz) / 1000.0);
            UpdateTooltip();
        }

        // CPU (WMI thermal zones, tenths of a kelvin) and GPU (nvidia-smi) off the UI thread;
        // a reading that fails is left out
        void ReadTemps() {
            if (readingTemps) return;
            readingTemps = true;
            Task.Run(delegate {
                int? cpu = null, gpu = null; string name = "";
                try {
                    var kelvin = new List<double>();
                    using (var s = new ManagementObjectSearcher(@"root\WMI", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature"))
                        foreach (ManagementBaseObject o in s.Get()) kelvin.Add(Convert.ToDouble(o["CurrentTemperature"]) / 10.0);
                    cpu = Core.FromKelvin(kelvin);
                } catch { }
                try {
                    var psi = new ProcessStartInfo("nvidia-smi", "--query-gpu=temperature.gpu,name --format=csv,noheader") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
                    using (Process p = Process.Start(psi)) {
                        // All output is read before WaitForExit, so a child that fills its pipe
                        // cannot stall the wait.
                        string text = p.StandardOutput.ReadToEnd();
                        int t; string n;
                        // Per the tests, the hottest line whose temperature parses wins, its name
                        // keeps its own commas, and an unparsable line is skipped.
                        if (p.WaitForExit(5000) && p.ExitCode == 0 && Core.ParseNvidiaSmi(text, out t, out n)) { gpu = t; name = n; }
                    }
                } catch { }
                // Every field is replaced on each pass, so a reading that failed this time shows
                // as n/a instead of the last value.
                ui.Post(delegate {
                    cpuTemp = cpu; gpuTemp = gpu; gpuName = name; readingTemps = false;
                    tempPart = "CPU " + Core.TempShort(cpu) + (gpu != null ? " GPU " + Core.TempShort(gpu) : "");
                    UpdateTooltip();
                }, null);
            });
        }

        /// <summary>
        /// For example: "CPU temp n/a    GPU GPU B 71 C / 160 F".
        /// </summary>
        public string TempHeaderText() {
            return "CPU temp " + Core.TempCF(cpuTemp) + (gpuTemp != null ? "    GPU " + gpuName + " " + Core.TempCF(gpuTemp) : "");
        }

        // ------------------------------------------------------------------
        // start with Windows: this user's logon task; schtasks' exit code, -1 when it can't run
        string schtasksError = "";
        /// <summary>
        /// The task name comes from Core.TaskName of the user name, which per the tests turns
        /// characters such as backslash, colon and question mark into underscores. Standard error
        /// is kept in schtasksError for the failure balloon.
        /// </summary>
        int Schtasks(string op, string more = "") {
            try {
                var psi = new ProcessStartInfo("schtasks", op + " /TN \"" + Core.TaskName(Environment.UserName) + "\"" + more) {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (Process p = Process.Start(psi)) {
                    p.StandardOutput.ReadToEnd(); schtasksError = p.StandardError.ReadToEnd().Trim();
                    p.WaitForExit();
                    return p.ExitCode;
                }
            } catch (Exception e) { schtasksError = e.Message; return -1; }
        }

        void ToggleStartup() {
            bool on = StartItem.Checked;
            // /TR wraps the exe path in escaped quotes so a path with spaces stays one command,
            // and /F skips the prompt when creating or deleting.
            int code = on ? Schtasks("/Delete", " /F") : Schtasks("/Create", " /TR \"\\\"" + ExePath + "\\\"\" /SC ONLOGON /F");
            if (code != 0) Notify("Could not " + (on ? "remove" : "create") + " the startup task: " + schtasksError, true);
            // The check mark is read back from schtasks instead of flipped, so it shows the real
            // state even after a failed call.
            StartItem.Checked = Schtasks("/Query") == 0;
        }

        // memory watchdog: over the limit, start anew
        internal void CheckMemory() {
            long bytes;
            // Private bytes of this process; per the tests, exactly the limit is not too high, one
            // byte more is.
            using (Process p = Process.GetCurrentProcess()) bytes = p.PrivateMemorySize64;
            if (!Core.MemoryTooHigh(bytes, memoryLimitMB)) return;
            // Shifting by 20 turns bytes into whole MB; for example, 600 MB plus change logs as
            // 600.
            Log("memory: " + (bytes >> 20) + " MB private bytes is over the " + memoryLimitMB + " MB limit; restarting");
            Restart();
        }

        // ------------------------------------------------------------------
        // Called by Updater once a download is verified: swap, start the new exe and wait for its
        // confirmation; none within a minute rolls the swap back.
        public void BeginSwap(string version, bool manual) {
            // If the swap fails, nothing was replaced, so the old build keeps running and only
            // reports it.
            string err;
            if (!Updater.SwapFiles(out err)) {
                Log("update: swap failed: " + err);
                if (UpdateCore.ShouldAlert(UpdateEvent.NotInstalled, manual)) Notify("Update to v" + version + " not installed: " + err, true);
                return;
            }
            Process child = null;
            // If the start throws, child stays null, and the first wait tick rolls back at once.
            try { child = Process.Start(ExePath, "--confirm \"" + Updater.ConfirmPath + "\""); } catch (Exception e) { Log("update: start failed: " + e.Message); }
            Log("update: started v" + version + ", waiting for it to confirm");
            DateTime until = DateTime.UtcNow.AddSeconds(60);
            // A second Forms timer polls every half second while the main timer keeps pinging;
            // until is fixed at one minute from now.
            var wait = new Timer { Interval = 500 };
            wait.Tick += delegate {
                if (File.Exists(Updater.ConfirmPath)) {
                    // The timer is disposed before anything else, so this handler never runs a
                    // second time.
                    wait.Dispose();
                    try { File.Delete(Updater.ConfirmPath); } catch { }
                    Log("update: v" + version + " confirmed, exiting");
                    ExitApp();
                } else if (child == null || DateTime.UtcNow > until) {
                    wait.Dispose();
                    // The child is stopped first, so its exe is no longer running when the old
                    // files are put back.
                    try { if (child != null && !child.HasExited) child.Kill(); } catch { }
                    string rbErr;
                    if (!Updater.RollBackFiles(out rbErr)) Log("update: roll back failed: " + rbErr);
                    Updater.MarkFailed();
                    Log("update: v" + version + " did not confirm; rolled back");
                    if (UpdateCore.ShouldAlert(UpdateEvent.RolledBack, manual)) Notify("v" + version + " did not start; rolled back to v" + AppVersion + ".", true);
                }
            };
            wait.Start();
        }

        // ------------------------------------------------------------------
        public void Log(string text) {
            // The time uses a fixed format through Core.Inv, and any write error is swallowed, so
            // logging never throws into its caller.
            try { File.AppendAllText(Path.Combine(AppDir, "CpuSpeedMonitor.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ", Core.Inv) + text + Environment.NewLine); } catch { }
        }

        public void Notify(string text, bool isError) {
            Log((isError ? "error: " : "") + text);
            // Every notice is logged. The balloon is shown only once the main icon exists and
            // stays for up to 10 s.
            if (mainIcon != null) mainIcon.ShowBalloonTip(10000, "CPU Speed Monitor", text, isError ? ToolTipIcon.Error : ToolTipIcon.Info);
        }

        void ShowHistory() {
            // One history window is reused and brought back from minimised; a closed one is
            // replaced by a new instance.
            if (history == null || history.IsDisposed) { history = new HistoryForm(this); history.Show(); }
            if (history.WindowState == FormWindowState.Minimized) history.WindowState = FormWindowState.Normal;
            history.Activate();
        }

        void Restart() {
            // The new process is started before this one exits. If it cannot start, this one keeps
            // running and logs why.
            try { Process.Start(ExePath); } catch (Exception e) { Log("restart failed: " + e.Message); return; }
            ExitApp();
        }

        public void ExitApp() {
            // Exiting comes first so late ping replies are dropped. Pending lines are flushed
            // while the log folder is still used, and ExitThread ends Application.Run.
            Exiting = true;
            timer.Stop();
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            FlushLog();
            if (history != null && !history.IsDisposed) history.Close();
            foreach (NotifyIcon i in new[] { mainIcon, pingIcon }) if (i != null) { i.Visible = false; i.Dispose(); }
            ExitThread();
        }
    }
}
