using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

// Self-update: the tray checks a version manifest once a day, downloads a newer exe, verifies
// its SHA-256, size and assembly identity before touching anything, and swaps it in with plain
// File.Move calls (exe -> .old, .new -> exe). A build that does not stay up after the switch
// (3 short runs while exe.old is present) rolls itself back, and its hash is remembered so a
// background check does not install it again.
namespace CpuSpeedMonitor {
    enum UpdateEvent { CheckBusy, CheckFailed, UpToDate, NotInstalled, Installed, RolledBack }

    sealed class Updater {
        readonly TrayApp app;
        readonly SynchronizationContext ui;
        public readonly string ExePath, NewPath, OldPath, BadPath, StatePath, ConfirmPath;
        public bool Busy;
        bool manualRequested;
        public string LastCheck = "", LastResult = "", LatestVersion = "", FailedSha = "";
        DateTime nextCheckUtc = DateTime.UtcNow.AddMinutes(2); // first check shortly after startup
        public string PendingSha = "";           // hash of the exe we are about to switch to

        public Updater(TrayApp app, SynchronizationContext ui) {
            this.app = app;
            this.ui = ui;
            this.ExePath = app.ExePath;
            this.NewPath = ExePath + ".new";
            this.OldPath = ExePath + ".old";
            this.BadPath = ExePath + ".bad";
            this.StatePath = Path.Combine(app.AppDir, "update-state-v4.txt");
            this.ConfirmPath = Path.Combine(app.AppDir, "update-confirm-" + app.Pid + ".txt");
            LoadState();
        }

        void LoadState() {
            try {
                if (!File.Exists(StatePath)) return;
                foreach (string line in File.ReadAllLines(StatePath)) {
                    // A line with no '=' or an empty key is skipped. A value may itself contain
                    // '='.
                    int eq = line.IndexOf('='); if (eq <= 0) continue;
                    string key = line.Substring(0, eq), value = line.Substring(eq + 1);
                    if (key == "lastCheck") LastCheck = value;
                    else if (key == "lastResult") LastResult = value;
                    else if (key == "latestVersion") LatestVersion = value;
                    else if (key == "failedSha") FailedSha = value;
                }
            } catch { }
        }

        void SaveState() {
            try {
                // LastResult is flattened to one line and capped at 300 characters, so each key
                // stays on its own line. With ASCII encoding, non-ASCII characters are written as
                // '?'.
                File.WriteAllText(StatePath,
                    "lastCheck=" + LastCheck + "\r\nlastResult=" + Core.Limit((LastResult ?? "").Replace("\r", " ").Replace("\n", " "), 300) +
                    "\r\nlatestVersion=" + LatestVersion + "\r\nfailedSha=" + FailedSha + "\r\n", System.Text.Encoding.ASCII);
            } catch { }
        }

        // Timer tick: check once a day (state file carries the last-check time across restarts).
        public void Tick() {
            if (Busy || DateTime.UtcNow < nextCheckUtc) return;
            if (UpdateCore.Due(LastCheck, DateTime.UtcNow, 24)) {
                // Complete always sets nextCheckUtc again. The 10-minute value only stops Tick
                // from firing again while the worker runs.
                nextCheckUtc = DateTime.UtcNow.AddMinutes(10);      // wait for the check to finish
                Start(false);
            } else nextCheckUtc = DateTime.UtcNow.AddHours(1);
        }

        const string ManifestUrl = UpdateCore.ManifestUrl;
        /// <summary>
        /// 10 &lt;&lt; 20 = 10,485,760 bytes.
        /// </summary>
        const int MaxExeBytes = 10 << 20;

        // Download off-thread; complete on the UI thread.
        public void Start(bool manual) {
            if (Busy) {
                if (manual) {
                    // Do not let an explicit click vanish into a background check in progress: the
                    // check that finishes next picks this up and always shows its result.
                    manualRequested = true;
                    app.Notify("An update check is already running; you will see its result.", false);
                }
                return;
            }
            Busy = true;
            app.Log("update: checking " + ManifestUrl + (manual ? " (manual)" : ""));
            string ua = "CpuSpeedMonitor/" + TrayApp.AppVersion;
            // These values are copied before Task.Run so the worker thread reads only locals, not
            // fields that the UI thread may change.
            string newPath = NewPath, dir = Path.GetDirectoryName(ExePath), failedSha = FailedSha;
            Task.Run(delegate {
                UpdateManifest m = null; string err = null; bool downloaded = false;
                try {
                    // The manifest is limited to 64 KiB and 15 s. GetString keeps a UTF-8 BOM, so
                    // it is trimmed here.
                    string text = System.Text.Encoding.UTF8.GetString(UpdateCore.HttpsGet(ManifestUrl, 15000, 65536, ua)).TrimStart('\uFEFF');
                    m = UpdateCore.ParseManifest(text);
                    // Background checks skip a build whose hash failed here before, so a rollback
                    // cannot turn into a reinstall loop. Manual checks bypass this so the user can
                    // retry that build deliberately.
                    if (UpdateCore.IsNewer(TrayApp.AppVersion, m.Version) && m.Sha256 == failedSha && !manual) {
                        // This exact build failed here before. Do not switch again in the background
                        // (that is a loop); the user can still pick it explicitly from the menu.
                        throw new InvalidOperationException("v" + m.Version + " failed to start here before; skipped until a fixed build is published (or use Check for updates now).");
                    }
                    if (UpdateCore.IsNewer(TrayApp.AppVersion, m.Version)) {
                        // The write probe runs before the download, so a read-only install folder
                        // fails fast without fetching up to 10 MiB first.
                        string probe = Path.Combine(dir, "write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
                        File.WriteAllText(probe, "x"); File.Delete(probe);
                        byte[] bytes = UpdateCore.HttpsGet(m.Url, 60000, MaxExeBytes, ua);
                        string got = UpdateCore.Sha256Hex(bytes);
                        if (got != m.Sha256)
                            throw new InvalidDataException("SHA-256 mismatch: expected " + m.Sha256 + ", got " + got + ". Update not installed.");
                        // A manifest size of 0 or less means no size was given, and the hash check
                        // alone applies.
                        if (m.Size > 0 && bytes.Length != m.Size)
                            throw new InvalidDataException("Size mismatch: expected " + m.Size + ", got " + bytes.Length + ". Update not installed.");
                        // AssemblyName.GetAssemblyName needs a path, so the bytes go to .new
                        // before the identity check. The finally block removes .new unless every
                        // check passed.
                        File.WriteAllBytes(newPath, bytes);
                        try {
                            AssemblyName an = AssemblyName.GetAssemblyName(newPath);
                            System.Version nv = UpdateCore.ParseVersion(m.Version);
                            // The name and version must match the manifest exactly, so a correctly
                            // hashed but mislabeled exe still is not installed.
                            if (an.Name != "CpuSpeedMonitor" || an.Version != nv)
                                throw new InvalidDataException("The downloaded exe is " + an.Name + " " + an.Version + ", not CpuSpeedMonitor " + nv + ". Update not installed.");
                            downloaded = true;
                        } finally { if (!downloaded) try { File.Delete(newPath); } catch { } }
                    }
                } catch (Exception e) { err = e.Message; }
                try { ui.Post(delegate {
                    // Shutdown won the race with the check: drop any downloaded file.
                    if (app.Exiting) { try { File.Delete(newPath); } catch { } return; }
                    Complete(m, err, downloaded, manual);
                }, null); }
                catch { try { File.Delete(newPath); } catch { } } // UI thread gone: clean the downloaded file
            });
        }

        void Complete(UpdateManifest m, string err, bool downloaded, bool manual) {
            Busy = false;
            // A click during a background check sets manualRequested, so this result is reported
            // as if the check were manual.
            manual = manual || manualRequested;
            manualRequested = false;
            if (err != null) {
                // LastCheck is left unchanged on failure, so the daily check is still due when the
                // 2-hour retry comes.
                LastResult = "failed: " + err; SaveState();
                app.Log("update: check failed: " + err);
                nextCheckUtc = DateTime.UtcNow.AddHours(2);   // retry a little later
                if (UpdateCore.ShouldAlert(UpdateEvent.CheckFailed, manual)) app.Notify("Update check failed: " + err, true);
                return;
            }
            LastCheck = DateTimeOffset.Now.ToString("o"); LastResult = "ok"; LatestVersion = m.Version; SaveState();
            nextCheckUtc = DateTime.UtcNow.AddHours(24);
            app.Log("update: check ok, server has v" + m.Version);
            if (!downloaded) {
                if (UpdateCore.ShouldAlert(UpdateEvent.UpToDate, manual)) app.Notify("You have the latest version (v" + TrayApp.AppVersion + ").", false);
                return;
            }
            app.Log("update: v" + m.Version + " downloaded and verified (SHA-256 " + m.Sha256 + ")");
            PendingSha = m.Sha256;
            app.BeginSwap(m.Version, manual);
        }

        string StartsPath { get { return Path.Combine(app.AppDir, "update-starts.txt"); } }

        // At startup, while exe.old exists: count starts. Three starts mean the new build does
        // not stay up -> roll back to exe.old on our own, remember the hash so a background check
        // does not reinstall it, and let the caller relaunch.
        public bool CrashGuard() {
            try {
                if (!File.Exists(OldPath)) {
                    if (File.Exists(StartsPath)) File.Delete(StartsPath);
                    return false;
                }
                // A missing or unreadable count parses as 0, so this start counts as the first.
                int starts = 0; int.TryParse(File.Exists(StartsPath) ? File.ReadAllText(StartsPath).Trim() : "0", out starts);
                starts++;
                File.WriteAllText(StartsPath, starts.ToString());
                // Starts 1 and 2 pass, and the third start with .old present triggers the
                // rollback.
                if (starts < 3) return false;
                // The exe is hashed before the renames, because afterwards ExePath holds the
                // previous build. MarkFailed then records the hash of the build that kept failing.
                PendingSha = Sha256Hex(ExePath);
                string rbErr;
                // If the rollback fails, the count is kept, so every later start tries again.
                if (!RollBackFiles(out rbErr)) { app.Log("update: crash guard roll back failed: " + rbErr); return false; }
                MarkFailed();
                File.Delete(StartsPath);
                // Record which version was rolled back.
                try { File.WriteAllText(RolledBackPath, TrayApp.AppVersion, System.Text.Encoding.ASCII); } catch { }
                app.Log("update: v" + TrayApp.AppVersion + " did not stay up after the update (3 short runs); rolled back to the previous exe");
                return true;
            } catch { return false; }
        }

        public string RolledBackPath { get { return Path.Combine(app.AppDir, "update-rolledback.txt"); } }

        // A process that stayed up long enough is fine, so the post-update start count resets.
        public void UptimeOk() {
            try { if (File.Exists(StartsPath)) File.Delete(StartsPath); } catch { }
        }

        // SHA-256 of a file, lowercase hex.
        static string Sha256Hex(string path) { return UpdateCore.Sha256Hex(File.ReadAllBytes(path)); }

        public void MarkFailed() { FailedSha = PendingSha; SaveState(); }

        // Swap the downloaded file into place (plain renames). exe -> .old, .new -> exe.
        public bool SwapFiles(out string err) {
            err = null;
            try {
                // File.Move throws if the target exists, so the old copy must go first.
                if (File.Exists(OldPath)) File.Delete(OldPath);   // at most one previous copy on disk
                File.Move(ExePath, OldPath);
                try { File.Move(NewPath, ExePath); }
                catch {
                    // The inner error is kept, and the outer catch appends the original failure to
                    // it.
                    try { File.Move(OldPath, ExePath); } catch (Exception e2) { err = "restore after a failed swap also failed: " + e2.Message; }
                    throw;
                }
                return true;
            } catch (Exception e) { err = (err != null ? err + "; " : "") + e.Message; EnsureExe(); return false; }
        }

        // Swap the previous exe back into place (plain renames).
        public bool RollBackFiles(out string err) {
            err = null;
            try {
                if (File.Exists(BadPath)) File.Delete(BadPath);
                // Windows allows a running exe to be renamed but not overwritten, which is why
                // only renames are used here.
                if (File.Exists(ExePath)) File.Move(ExePath, BadPath);   // keep the bad build as .bad (removed after 7 days)
                try { File.Move(OldPath, ExePath); }
                catch {
                    // The bad build is restored only if no exe is in place, so a working exe is
                    // never replaced.
                    if (!File.Exists(ExePath) && File.Exists(BadPath)) { try { File.Move(BadPath, ExePath); } catch { } }
                    throw;
                }
                return true;
            } catch (Exception e) { err = e.Message; EnsureExe(); return false; }
        }

        // Self-heal a missing exe by copying the first sibling that exists back.
        public void EnsureExe() {
            if (File.Exists(ExePath)) return;
            // The previous build is preferred, then the download, then the failed build. Copying
            // instead of moving leaves the sibling available for rollback.
            foreach (string p in new[] { OldPath, NewPath, BadPath }) {
                try {
                    if (File.Exists(p)) {
                        File.Copy(p, ExePath, false);
                        app.Log("update: exe was missing, copied back from " + Path.GetFileName(p));
                        break;
                    }
                } catch { }
            }
        }

        // Keep at most one 24-hour rollback copy; drop a stale .new if no check is running.
        public void CleanUp() {
            // Age comes from the current exe. Its write time was set when .new was written, and a
            // rename keeps it, so .old lasts about 24 hours after the download.
            try { if (File.Exists(OldPath) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(ExePath)).TotalHours > 24) File.Delete(OldPath); } catch { }
            // A running check may be writing .new at this moment.
            try { if (File.Exists(NewPath) && !Busy) File.Delete(NewPath); } catch { }
            try { if (File.Exists(BadPath) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(BadPath)).TotalDays > 7) File.Delete(BadPath); } catch { }
            // Confirm files are named per process id, so files from other processes are cleared
            // after an hour.
            try { foreach (string f in Directory.GetFiles(app.AppDir, "update-confirm-*.txt")) if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(f)).TotalHours > 1) File.Delete(f); } catch { }
        }
    }
}
