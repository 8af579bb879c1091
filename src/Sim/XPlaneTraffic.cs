/*
 * Runs a background loop that, while an X-Plane session is connected and live traffic, parked
 * traffic or X-Plane push-to-talk is wanted, sends a text snapshot of aircraft over loopback UDP
 * about twenty times a second and reads the plugin's replies. Replies either carry push-to-talk
 * button states, passed to PttInput, or drawing counts, which become the Status text. A second
 * part finds X-Plane from its running process or the saved setting and copies the bundled plugin
 * into its Resources/plugins folder, renaming files that are in use. Start creates the instance,
 * the supervised loop and a one-off update check, and Stop cancels the loop. _installedFor and
 * _installNote are shared by the loop, the startup check and the Settings-panel methods.
 */
using WelneRix.Core;
using WelneRix.Live;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WelneRix.Sim
{
    /// <summary>
    /// Live traffic for X-Plane. The snapshot of live and parked aircraft is
    /// sent to the companion plugin, which draws them with CSL models and
    /// reports back its status and the push-to-talk state.
    /// </summary>
    public class XPlaneTraffic
    {
        /// <summary>
        /// Datagrams go to this port on loopback, and replies are read on the same socket, so they
        /// must come back to the ephemeral port the sender bound.
        /// </summary>
        public const int PluginPort = 49601;
        /// <summary>
        /// Used both under the app's own xplane folder, as the copy source, and under X-Plane's
        /// Resources/plugins, as the destination.
        /// </summary>
        private const string PluginFolder = "SelvoDorTraffic";

        public static XPlaneTraffic Current { get; private set; }
        public string Status { get; private set; } = "";

        private CancellationTokenSource _cts;
        private UdpClient _udp;
        /// <summary>
        /// Together with _sendingSince, this gates the "isn't answering" message: both must be more
        /// than 5 seconds old.
        /// </summary>
        private DateTime _lastReply = DateTime.MinValue;
        /// <summary>
        /// Reset to MinValue whenever traffic isn't wanted, so the 5-second grace period restarts
        /// each time sending resumes.
        /// </summary>
        private DateTime _sendingSince = DateTime.MinValue;
        /// <summary>
        /// Null means no install check has run yet; UpdateIfInstalled stores "" when no X-Plane is
        /// found, so the process scan in Loop happens only once per instance.
        /// </summary>
        private string _installedFor;
        private string _installNote = "";

        public static XPlaneTraffic Start()
        {
            // Current is replaced on every call, so it refers to the most recently started
            // instance.
            var t = new XPlaneTraffic { _cts = new CancellationTokenSource() };
            Current = t;
            var me = t;
            // The final delegate disposes and clears the socket, so the loop's next pass builds a
            // fresh one.
            Supervisor.Run("Live traffic (X-Plane)",
                          ct => me.Loop(ct),
                          me._cts.Token,
                          _ => { try { me._udp?.Dispose(); } catch { } me._udp = null; });
            // Runs the startup plugin update off the calling thread; its errors are logged inside
            // InstallIfKnown.
            _ = Task.Run(() => me.InstallIfKnown());
            return Current;
        }

        /// <summary>
        /// Cancellation is only observed at the top of Loop, so the loop finishes its current pass
        /// of at most about a second before it exits.
        /// </summary>
        public void Stop() { try { _cts?.Cancel(); } catch { } }

        // ---------------------------------------------------------------- loop

        private static bool Wanted =>
            (SimManager.Current?.Connected ?? false)
            && SimManager.Current.SimKey == "xplane"
            && ((LiveClient.EffectiveMode != "off" && LiveClient.Current != null)
                || ParkedTraffic.Wanted
                || PttWanted);

        /// <summary>PTT alone is enough to run the bridge: the pilot doesn't
        /// have to switch traffic on as well.</summary>
        private static bool PttWanted
        {
            get
            {
                // With no settings loaded this returns false.
                var s = Settings.Current;
                return s != null
                    && PttInput.UsesXPlane(s.PttBinding1, s.PttBinding2, s.AtcPtt1, s.AtcPtt2);
            }
        }

        /// <summary>
        /// Each pass either idles for a second when nothing is wanted, or builds one snapshot,
        /// sends it, drains the replies and refreshes Status, then sleeps 50 ms.
        /// </summary>
        private void Loop(CancellationToken ct)
        {
            var dest = new IPEndPoint(IPAddress.Loopback, PluginPort);
            while (!ct.IsCancellationRequested)
            {
                if (!Wanted)
                {
                    // Releasing the socket when nothing is wanted means no port stays bound while
                    // X-Plane isn't in use.
                    if (_udp != null) { try { _udp.Dispose(); } catch { } _udp = null; }
                    _sendingSince = DateTime.MinValue;
                    Status = "";
                    Thread.Sleep(1000);
                    continue;
                }
                try
                {
                    // Runs once: it records the running X-Plane's folder in the settings and
                    // refreshes the plugin there if it is already installed.
                    if (_installedFor == null) UpdateIfInstalled(FindRunningXPlane());
                    // Port 0 lets the OS pick a free local port; binding to loopback keeps the
                    // socket off external interfaces.
                    _udp ??= new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                    if (_sendingSince == DateTime.MinValue) _sendingSince = DateTime.UtcNow;

                    var now = DateTime.UtcNow;
                    // Live flights first, then parked aircraft.
                    var states = (LiveClient.EffectiveMode != "off"
                                     ? LiveClient.Current?.Store.Snapshot(now) : null)
                                 ?? new List<(TrafficSample, TrafficPose)>();
                    // The parked snapshot is given the live list too, and its aircraft are
                    // appended after the live ones.
                    states.AddRange(ParkedTraffic.Current?.Snapshot(now, states)
                                     ?? new List<(TrafficSample, TrafficPose)>());
                    var bytes = Encoding.UTF8.GetBytes(
                        BuildSnapshot(states, Settings.Current.XpLabelsPilots,
                                      Settings.Current.XpLabelsAi));
                    // Each snapshot is a single datagram. A SocketException here or in Receive is
                    // ignored and the loop simply tries again after its 50 ms sleep.
                    _udp.Send(bytes, bytes.Length, dest);

                    // Available is checked before each Receive, so the loop drains every queued
                    // reply without ever blocking.
                    while (_udp.Available > 0)
                    {
                        IPEndPoint from = null;
                        var reply = Encoding.UTF8.GetString(_udp.Receive(ref from));
                        if (from != null && IPAddress.IsLoopback(from.Address)) ReadStatus(reply);
                    }

                    // Example: the plugin has never replied, so _lastReply is MinValue and the
                    // first test is always true; the message therefore appears 5 seconds after
                    // sending begins. An install note takes priority over both generic messages.
                    if ((DateTime.UtcNow - _lastReply).TotalSeconds > 5
                        && (DateTime.UtcNow - _sendingSince).TotalSeconds > 5)
                    {
                        Status = string.IsNullOrEmpty(_installNote)
                            ? (PluginInstalledIn(Settings.Current.XPlanePath)
                                ? "The SelvoDor Traffic plugin isn't answering - restart X-Plane to load it"
                                : "To see traffic in X-Plane, install the X-Plane plugin below")
                            : _installNote;
                    }
                }
                catch (SocketException) { }
                catch (Exception ex) { Log.Warn("Live traffic (X-Plane) error", ex); Thread.Sleep(1000); }
                // About 20 snapshots a second, less the time taken to build and send each one.
                Thread.Sleep(50);   // 20 Hz
            }
            // Covers exit by cancellation, since the idle branch only disposes the socket when
            // traffic is unwanted.
            try { _udp?.Dispose(); } catch { }
        }

        /// <summary>
        /// Produces a "SUT1" header line, then one line per aircraft holding "A" and 19 more
        /// pipe-separated fields. An empty list yields only the header. The invariant culture keeps
        /// '.' as the decimal separator on any locale, so a latitude of 51.4706 becomes
        /// "51.4706000".
        /// </summary>
        public static string BuildSnapshot(IEnumerable<(TrafficSample s, TrafficPose p)> list,
                                           bool labelsPilots = true, bool labelsAi = true)
        {
            var ci = CultureInfo.InvariantCulture;
            var sb = new StringBuilder("SUT1\n");
            foreach (var (s, p) in list)
            {
                sb.Append("A|").Append(s.Id.ToString(ci)).Append('|')
                  .Append(Clean(s.Callsign)).Append('|').Append(Clean(s.Type)).Append('|')
                  .Append(Clean(s.Airline)).Append('|').Append(Clean(s.Reg)).Append('|')
                  .Append(p.Lat.ToString("0.0000000", ci)).Append('|')
                  .Append(p.Lon.ToString("0.0000000", ci)).Append('|')
                  .Append(p.AltFt.ToString("0.0", ci)).Append('|')
                  .Append(p.Hdg.ToString("0.0", ci)).Append('|')
                  .Append(p.Pitch.ToString("0.0", ci)).Append('|')
                  .Append(p.Bank.ToString("0.0", ci)).Append('|')
                  .Append(s.GsKt.ToString("0.0", ci)).Append('|')
                  .Append(s.VsFpm.ToString("0", ci)).Append('|')
                  .Append(s.OnGround ? '1' : '0').Append('|')
                  .Append(s.Lights.ToString(ci)).Append('|')
                  .Append(s.Gear.ToString("0.00", ci)).Append('|')
                  .Append(s.Flaps.ToString("0.00", ci)).Append('|')
                  .Append(s.AglFt.ToString("0", ci)).Append('|')
                  // Parked aircraft never get a label; live flights follow
                  // the client preferences.
                  .Append(s.Parked || !(s.Ai ? labelsAi : labelsPilots) ? '0' : '1')
                  .Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Strips the separator and line-break characters so a text field can't split a record,
        /// then keeps at most 12 characters; null gives "". Example: "BAW|123\n" becomes "BAW123".
        /// </summary>
        private static string Clean(string s)
            => new string((s ?? "").Where(ch => ch != '|' && ch != '\n' && ch != '\r').Take(12).ToArray());

        private void ReadStatus(string reply)
        {
            // Trim removes the trailing newline so the last field compares cleanly.
            var parts = reply.Trim().Split('|');
            // "SUPT|call|atc" reports the two X-Plane push-to-talk buttons, with "1" meaning held.
            // These messages don't touch _lastReply, so they alone don't clear the "not answering"
            // status.
            if (parts.Length >= 3 && parts[0] == "SUPT")
            {
                PttInput.SetXPlaneHeld("call", parts[1] == "1");
                PttInput.SetXPlaneHeld("atc", parts[2] == "1");
                return;
            }
            // "SUTS" needs at least five fields: field 1 is not read, fields 2 and 3 are model and
            // placed counts, field 4 is the TCAS flag and the optional field 5 lists libraries.
            if (parts.Length < 5 || parts[0] != "SUTS") return;
            _lastReply = DateTime.UtcNow;
            // A count that fails to parse stays 0, so an unreadable model count shows the no-CSL
            // message.
            int.TryParse(parts[2], out int models);
            int.TryParse(parts[3], out int placed);
            var libs = parts.Length > 5 ? parts[5] : "";
            Status = models == 0
                ? "X-Plane: no CSL aircraft models found - install a CSL package (e.g. Bluebell) for the traffic to show"
                : $"X-Plane: drawing {placed} aircraft ({models} CSL models)"
                  + (parts[4] == "1" ? ", on TCAS" : "")
                  + (string.IsNullOrEmpty(libs) ? "" : " - " + libs)
                  + (string.IsNullOrEmpty(_installNote) ? "" : " · " + _installNote);
        }

        // ------------------------------------------------------------- install

        /// <summary>The running X-Plane's folder, from its own process.</summary>
        public static string FindRunningXPlane()
        {
            // Returns the folder of the first process named X-Plane* whose main module path can be
            // read; processes that deny access are skipped, and null means none was found.
            try
            {
                foreach (var p in Process.GetProcesses())
                {
                    if (!p.ProcessName.StartsWith("X-Plane", StringComparison.OrdinalIgnoreCase)) continue;
                    try
                    {
                        var exe = p.MainModule?.FileName;
                        if (!string.IsNullOrEmpty(exe)) return FolderOfExe(exe);
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        private void InstallIfKnown()
        {
            try
            {
                var dir = Settings.Current.XPlanePath;
                // Only updates while X-Plane isn't running, when its plugin files aren't locked; a
                // running copy is handled by the loop's first pass instead.
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir) && FindRunningXPlane() == null)
                    UpdateIfInstalled(dir);
            }
            catch (Exception ex) { Log.Warn("X-Plane plugin update check failed", ex); }
        }

        private static string FolderOfExe(string exe)
        {
            var dir = Path.GetDirectoryName(exe);
            if (OperatingSystem.IsMacOS())
            {
                // A macOS executable sits inside the app bundle, so the path is cut just after
                // ".app" and its parent is taken. Example:
                // "/Games/X12/X-Plane.app/Contents/MacOS/X-Plane" gives "/Games/X12/X-Plane.app",
                // then "/Games/X12".
                var i = exe.IndexOf(".app/Contents/MacOS/", StringComparison.OrdinalIgnoreCase);
                if (i > 0) dir = Path.GetDirectoryName(exe[..(i + 4)]);
            }
            return dir;
        }

        /// <summary>
        /// Any platform other than macOS is treated as Windows.
        /// </summary>
        private static string PlatformFolder
            => OperatingSystem.IsMacOS() ? "mac_x64" : "win_x64";

        private static string PluginSource
            => Path.Combine(AppContext.BaseDirectory, "xplane", PluginFolder);

        private static string PluginDest(string xplaneDir)
            => Path.Combine(xplaneDir, "Resources", "plugins", PluginFolder);

        public static bool PluginInstalledIn(string xplaneDir)
            => !string.IsNullOrEmpty(xplaneDir)
               && File.Exists(Path.Combine(PluginDest(xplaneDir), PlatformFolder, "SelvoDorTraffic.xpl"));

        /// <summary>Where the plugin belongs - or where the pilot put it.</summary>
        public static string KnownXPlaneFolder()
        {
            // A running X-Plane wins over the saved path, and a saved path whose folder no longer
            // exists gives null.
            var running = FindRunningXPlane();
            if (!string.IsNullOrEmpty(running)) return running;
            var saved = Settings.Current.XPlanePath;
            return !string.IsNullOrEmpty(saved) && Directory.Exists(saved) ? saved : null;
        }

        /// <summary>
        /// Requires Resources/plugins plus an X-Plane*.exe file on Windows or an X-Plane*.app
        /// folder on macOS at the top level.
        /// </summary>
        public static bool LooksLikeXPlane(string dir)
            => !string.IsNullOrEmpty(dir) && Directory.Exists(Path.Combine(dir, "Resources", "plugins"))
               && (OperatingSystem.IsMacOS()
                   ? Directory.GetDirectories(dir, "X-Plane*.app").Length > 0
                   : Directory.GetFiles(dir, "X-Plane*.exe").Length > 0);

        private void UpdateIfInstalled(string xplaneDir)
        {
            // Set before anything can fail, so a failed update isn't retried on later loop passes.
            _installedFor = xplaneDir ?? "";
            if (string.IsNullOrEmpty(xplaneDir)) return;
            if (Settings.Current.XPlanePath != xplaneDir)
            {
                Settings.Current.XPlanePath = xplaneDir;   // remember it for the Settings panel
                Settings.Current.Save();
            }
            // Refreshes an existing install only; it never installs the plugin for the first time.
            // If CopyPlugin throws, the previous note is kept.
            if (!PluginInstalledIn(xplaneDir)) { _installNote = ""; return; }
            try { _installNote = CopyPlugin(xplaneDir); }
            catch (Exception ex) { Log.Warn("X-Plane plugin update failed", ex); }
        }

        /// <summary>The Settings panel's Install button.</summary>
        public string InstallTo(string xplaneDir)
        {
            // Validates first, so nothing is saved or copied for a wrong folder. Exceptions from
            // CopyPlugin are not caught here and reach the caller.
            if (!LooksLikeXPlane(xplaneDir))
                return "That doesn't look like an X-Plane folder (it should have "
                       + (OperatingSystem.IsMacOS() ? "X-Plane.app and Resources/plugins" : "X-Plane.exe and Resources\\plugins")
                       + " in it).";
            if (!Directory.Exists(PluginSource))
                return "This build of SelvoDor ACARS doesn't include the X-Plane plugin.";
            Settings.Current.XPlanePath = xplaneDir;
            Settings.Current.Save();
            var how = CopyPlugin(xplaneDir);
            _installedFor = xplaneDir;
            _installNote = how;
            Log.Info("X-Plane traffic plugin installed by the pilot in " + PluginDest(xplaneDir));
            return FindRunningXPlane() == null
                ? "Installed. It loads next time you start X-Plane."
                : "Installed. Restart X-Plane to load it.";
        }

        public string Uninstall(string xplaneDir)
        {
            // Refuses while X-Plane runs, because the loaded plugin's files would be locked.
            if (!PluginInstalledIn(xplaneDir)) return "The SelvoDor Traffic plugin isn't installed.";
            if (FindRunningXPlane() != null) return "Close X-Plane first - it has the plugin loaded.";
            try
            {
                Directory.Delete(PluginDest(xplaneDir), recursive: true);
                _installNote = "";
                Log.Info("X-Plane traffic plugin removed from " + PluginDest(xplaneDir));
                return "Removed. X-Plane won't load it any more.";
            }
            catch (Exception ex) { Log.Warn("X-Plane plugin uninstall failed", ex); return "Couldn't remove it: " + ex.Message; }
        }

        /// <summary>
        /// Copies any file that differs. Windows won't let us overwrite a DLL
        /// X-Plane has loaded, but it will let us rename it out of the way -
        /// the running process keeps its copy until X-Plane is restarted, and
        /// the next copy replaces the leftover.
        /// </summary>
        private static string CopyPlugin(string xplaneDir)
        {
            // Mirrors every file under the source tree into the destination, skipping identical
            // files. Example: two files differ and one is locked, so copied is 2 and the restart
            // note is returned; with no differences the result is "".
            var src = PluginSource;
            if (!Directory.Exists(src)) return "";
            var dest = PluginDest(xplaneDir);
            int copied = 0; bool replacedInUse = false;
            foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(src, f);
                var to = Path.Combine(dest, rel);
                if (File.Exists(to) && SameFile(f, to)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                try { File.Copy(f, to, overwrite: true); }
                catch (IOException)
                {
                    // A locked file can't be overwritten but can be renamed, so any older leftover
                    // is deleted, the locked file moved aside and the new one copied into place.
                    var old = to + ".old";
                    try { if (File.Exists(old)) File.Delete(old); } catch { }
                    File.Move(to, old);
                    File.Copy(f, to, overwrite: true);
                    replacedInUse = true;
                }
                copied++;
            }
            // The previous run's leftovers are gone now.
            if (Directory.Exists(dest))
                foreach (var old in Directory.GetFiles(dest, "*.old", SearchOption.AllDirectories))
                    try { File.Delete(old); } catch { }
            if (copied == 0) return "";
            Log.Info($"X-Plane traffic plugin {(replacedInUse ? "updated" : "copied")} in {dest} ({copied} files)");
            return replacedInUse ? "Traffic plugin updated - restart X-Plane to use the new version" : "";
        }

        /// <summary>
        /// Lengths are compared before hashing so a size change costs no reads. b is opened with
        /// write and delete sharing because X-Plane may hold it open, and any error returns false,
        /// which makes the caller copy.
        /// </summary>
        private static bool SameFile(string a, string b)
        {
            try
            {
                var fa = new FileInfo(a); var fb = new FileInfo(b);
                if (fa.Length != fb.Length) return false;
                using var ha = System.Security.Cryptography.SHA256.Create();
                using var hb = System.Security.Cryptography.SHA256.Create();
                using var sa = File.OpenRead(a);
                using var sb = new FileStream(b, FileMode.Open, FileAccess.Read,
                                              FileShare.Read | FileShare.Write | FileShare.Delete);
                return ha.ComputeHash(sa).AsSpan().SequenceEqual(hb.ComputeHash(sb));
            }
            catch { return false; }
        }
    }
}
