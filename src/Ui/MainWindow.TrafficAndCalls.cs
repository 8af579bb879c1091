/*
 * Builds the cargo and text cards for the main window, keeps the status bar current, and wires the
 * settings pane for simulator mode, live traffic, parked company aircraft, callsign labels and
 * call audio. StartLiveTraffic and StartCalls start the shared clients and hand them delegates
 * that read the active flight session each time they are called. They also add handlers to the
 * shared _timer that refresh the status lines only while SettingsView is visible. Most settings
 * handlers write to Core.Settings.Current and save at once, but skip the change events raised
 * while controls are filled from saved values. They do this either by comparing with the stored
 * value or through _loadingCalls and _xpLabelsReady. Push-to-talk capture and the microphone test
 * each run their own dispatcher timer, which stops once the field it was started for is cleared or
 * replaced.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Res = WelneRix.Ui.Theme;

namespace WelneRix.Ui
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Picks one of three bodies: the session's cargo manifest when there is one, the plan's
        /// cargo weight when ofp.CargoKg is above zero, or a no-cargo line. Without a manifest ofp
        /// is read directly, so it must be non-null then; a null s means the flight hasn't started
        /// yet, which picks the first hint text.
        /// </summary>
        private Border CargoSection(Core.Ofp ofp, Flight.FlightSession s)
        {
            var body = new StackPanel();
            var cg = s?.Cargo;
            if (cg != null)
            {
                body.Children.Add(new TextBlock { Text = cg.Type, FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = Res.Brush("Gold") });
                body.Children.Add(new TextBlock { Text = cg.Description, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 6) });
                if (!string.IsNullOrEmpty(cg.Code)) body.Children.Add(new TextBlock { Text = cg.Code, FontFamily = new FontFamily("Consolas"), Style = (Style)FindResource("Dim") });
                // The manifest weight wins and the plan's CargoKg only fills in when WeightKg is
                // null; "#,0" groups thousands, so 12500 prints as 12,500 with a comma separator.
                body.Children.Add(new TextBlock { Text = $"Cargo weight: {cg.WeightKg ?? ofp.CargoKg:#,0} kg", Style = (Style)FindResource("Dim"), Margin = new Thickness(0, 4, 0, 0) });
            }
            else if (ofp.CargoKg is > 0)
            {
                body.Children.Add(new TextBlock { Text = $"{ofp.CargoKg:#,0} kg of cargo", FontSize = 16, FontWeight = FontWeights.SemiBold });
                body.Children.Add(new TextBlock { Text = s == null ? "What's in the hold is assigned when you start the flight." : "No manifest for this flight.", Style = (Style)FindResource("Dim"), Margin = new Thickness(0, 4, 0, 0) });
            }
            else body.Children.Add(new TextBlock { Text = "No cargo on this flight.", Style = (Style)FindResource("Dim") });
            return Card("Cargo Manifest", null, body);
        }

        // ---------------- Text pages ----------------

        private Border TextSection(string title, string text, bool mono, bool wrap)
        {
            // A read-only TextBox rather than a TextBlock, so the pilot can select and copy the
            // text; mono switches to Consolas, otherwise it keeps the window's own font.
            var box = new TextBox
            {
                Text = text,
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = Res.Brush("Body"),
                FontFamily = mono ? new FontFamily("Consolas") : FontFamily,
                FontSize = 12.5,
                Padding = new Thickness(10),
                TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
                HorizontalScrollBarVisibility = wrap ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            };
            return Card(title, null, box);
        }

        // ---------------- Status bar / settings ----------------

        private void UpdateStatusBar()
        {
            // The dot and text follow the simulator connection. When connected they show the sim
            // name and the last aircraft title, which is empty until data has arrived. When not
            // connected they show the hint for the chosen mode.
            var sim = Sim.SimManager.Current;
            var connected = sim?.Connected == true;
            SimDot.Fill = Res.Brush(connected ? "Good" : "Bad");
            SimText.Text = connected ? $"{sim.DisplayName}  ·  {sim.Last?.AircraftTitle}" : SimHint();
            var s = Flight.FlightSession.Active;
            // Empty without an active session; the waiting count is appended only when the tracker
            // has something pending, e.g. 3 gives " (3 waiting)".
            UploadText.Text = s == null ? "" : $"Flight #{s.FlightId}: {s.UploadStatus}" + (s.Tracker.PendingCount > 0 ? $" ({s.Tracker.PendingCount} waiting)" : "");
        }

        /// <summary>
        /// Every mode other than "fsuipc" or "xplane", "auto" included, gets the generic hint.
        /// </summary>
        private static string SimHint() => Core.Settings.Current.SimMode switch
        {
            "fsuipc" => "Waiting for MSFS / P3D (is FSUIPC running?)",
            "xplane" => "Waiting for X-Plane",
            _ => "Waiting for a simulator (MSFS/P3D with FSUIPC, or X-Plane)",
        };

        private void SaveSimBrief_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed so stray spaces from a paste aren't stored; an empty box saves an empty ID.
            Core.Settings.Current.SimBriefId = SimBriefBox.Text.Trim();
            Core.Settings.Current.Save();
            Core.Log.Info("SimBrief ID saved locally");
            MessageBox.Show(this, "Saved.", "SelvoDor ACARS");
        }

        private void FindSimBriefId_Click(object sender, RoutedEventArgs e)
        {
            // Opening the browser is best effort: any failure is swallowed so the instructions
            // below still appear.
            try { Core.SimBrief.OpenInBrowser("https://dispatch.simbrief.com/account"); } catch { }
            MessageBox.Show(this, "On SimBrief, open Account Settings - your Pilot ID is the number shown there. Your SimBrief username works too.", "SimBrief Pilot ID");
        }

        // ---------------- Live traffic (pilot mode) ----------------

        private void StartLiveTraffic()
        {
            // The radio buttons are set from the saved value first, and any unknown value selects
            // "all". Each check raises TrafficMode_Checked, which returns early because the mode
            // already matches the setting.
            switch (Core.Settings.Current.LiveTraffic)
            {
                case "off": TrafficOff.IsChecked = true; break;
                case "human": TrafficHuman.IsChecked = true; break;
                default: TrafficAll.IsChecked = true; break;
            }
            // The clients below are started one after another; each simulator link sits in its own
            // try, so one that fails is logged and the rest still start.
            var live = Live.LiveClient.Start();
            // Given the method itself, so the identity is worked out again from whatever session
            // is open each time the client asks.
            live.Identity = LiveIdentity;
            live.FlightInfo = () =>
            {
                var a = Flight.FlightSession.Active;
                // (0, true) without a session; otherwise the flight ID and a flag that is true
                // unless this is a crew flight.
                return a == null ? (0, true) : (a.FlightId, !a.IsCrew);
            };
            // MSFS: nearby aircraft.
            try { Sim.MsfsTraffic.Start(); }
            catch (Exception ex) { Core.Log.Warn("Live traffic for MSFS unavailable", ex); }
            // MSFS: link for GSX, radios and pushback.
            try { Sim.MsfsLink.Start(); }
            catch (Exception ex) { Core.Log.Warn("MSFS link (GSX, radios, pushback) unavailable", ex); }
            // X-Plane: traffic through the companion plugin.
            try { Sim.XPlaneTraffic.Start(); }
            catch (Exception ex) { Core.Log.Warn("Live traffic for X-Plane unavailable", ex); }
            // Show/hide parked company traffic.
            ShowParkedBox.IsChecked = Core.Settings.Current.ShowParked;
            // X-Plane callsign labels.
            XpLabelsPilotsBox.IsChecked = Core.Settings.Current.XpLabelsPilots;
            XpLabelsAiBox.IsChecked = Core.Settings.Current.XpLabelsAi;
            // Talk with ground agents - re-read whenever the window is activated.
            GroundAgentsBox.IsChecked = Core.Settings.Current.GroundAgents;
            Activated += (_, _) => GroundAgentsBox.IsChecked = Core.Settings.Current.GroundAgents;
            // Set only after both label boxes hold their saved values, so XpLabels_Changed ignores
            // the events that loading raised.
            _xpLabelsReady = true;
            // Parked company aircraft.
            var parked = Live.ParkedTraffic.Start();
            // Falls back from the session's aircraft registration to the aircraft picked in the
            // window, then to an empty string; MyStand below is null without a session.
            parked.OwnReg = () => Flight.FlightSession.Active?.Aircraft?.Registration ?? _pickedAircraftReg ?? "";
            parked.OwnType = () => Flight.FlightSession.Active?.Aircraft?.TypeCode ?? "";
            parked.MyStand = () => Flight.FlightSession.Active?.Stand;
            // The settings pane refreshes its status lines while it's open.
            _timer.Tick += (_, _) =>
            {
                // Added to the shared _timer, so it runs on every tick, but does work only while
                // the settings pane is shown.
                if (SettingsView.Visibility == Visibility.Visible) { UpdateTrafficStatus(); UpdateXpPluginText(); }
            };
        }

        /// <summary>How this pilot shows up to others: callsign, type, airline and registration
        /// of the open flight, or the username (and on X-Plane a short aircraft title) without one.</summary>
        private (string, string, string, string) LiveIdentity()
        {
            var a = Flight.FlightSession.Active;
            // With a route, the callsign falls back to the flight number and then to empty,
            // upper-cased, plus type, airline and registration.
            if (a?.Route != null)
                return ((a.Route.Callsign ?? a.Route.FlightNumber ?? "").ToUpperInvariant(), a.Aircraft?.TypeCode ?? "", a.Route.Airline ?? "", a.Aircraft?.Registration ?? "");
            var user = (Core.Settings.Current.Username ?? "").ToUpperInvariant();
            var type = Sim.SimManager.Current?.SimKey == "xplane" ? Sim.SimManager.Current.Last?.AircraftTitle ?? "" : "";
            // Without a route, the username is cut to 10 characters, e.g. "longusername12" becomes
            // "LONGUSERNA". The type is sent only on the "xplane" sim and only when the aircraft
            // title is four characters or fewer; otherwise it is left empty.
            return (user.Length > 10 ? user.Substring(0, 10) : user, type.Length <= 4 ? type : "", "", "");
        }

        /// <summary>
        /// Does nothing when the traffic link isn't running. The known folder is used when it looks
        /// right; otherwise the pilot is asked, and cancelling stops here. InstallTo's returned
        /// text is shown, or on failure the exception message is shown and logged.
        /// </summary>
        private void XpPluginInstall_Click(object sender, RoutedEventArgs e)
        {
            var xp = Sim.XPlaneTraffic.Current;
            if (xp == null) return;
            var folder = Sim.XPlaneTraffic.KnownXPlaneFolder();
            if (!Sim.XPlaneTraffic.LooksLikeXPlane(folder)) folder = AskXPlaneFolder();
            if (folder == null) return;
            try { XpPluginText.Text = xp.InstallTo(folder); }
            catch (Exception ex)
            {
                Core.Log.Warn("X-Plane plugin install failed", ex);
                XpPluginText.Text = "Couldn't install it: " + ex.Message;
            }
        }

        private void XpPluginUninstall_Click(object sender, RoutedEventArgs e)
        {
            var xp = Sim.XPlaneTraffic.Current;
            if (xp == null) return;
            var folder = Sim.XPlaneTraffic.KnownXPlaneFolder();
            // The pilot is asked for a folder when the plugin isn't found in the known one.
            // Confirmation is asked only when the chosen folder has the plugin; otherwise
            // Uninstall runs straight away and its text is shown.
            if (!Sim.XPlaneTraffic.PluginInstalledIn(folder)) folder = AskXPlaneFolder();
            if (folder == null) return;
            if (Sim.XPlaneTraffic.PluginInstalledIn(folder)
                && MessageBox.Show(this, "Remove the SelvoDor Traffic plugin from X-Plane?\n\nAny CSL models you put in its own folder are removed too.", "SelvoDor ACARS", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            XpPluginText.Text = xp.Uninstall(folder);
        }

        /// <summary>Let the pilot pick the X-Plane folder; null when cancelled or not an X-Plane folder.</summary>
        private string AskXPlaneFolder()
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose your X-Plane folder (the one with X-Plane.exe in it)" };
            // ShowDialog returns a nullable bool, so "!= true" treats both cancel and no result as
            // cancelled.
            if (dialog.ShowDialog(this) != true) return null;
            var folder = dialog.FolderName;
            if (!Sim.XPlaneTraffic.LooksLikeXPlane(folder))
            {
                // Writing here also stops UpdateXpPluginText from replacing the message, since
                // that method fills only an empty line.
                XpPluginText.Text = "That doesn't look like an X-Plane folder (it should have X-Plane.exe and Resources\\plugins in it).";
                return null;
            }
            return folder;
        }

        private void UpdateXpPluginText()
        {
            // Fills the line only while it is empty, so text from install, uninstall or the folder
            // check stays in place; it also returns when the control isn't available.
            if (XpPluginText == null || !string.IsNullOrEmpty(XpPluginText.Text)) return;
            var folder = Sim.XPlaneTraffic.KnownXPlaneFolder();
            // With no known folder the line stays empty, so the next tick checks again.
            XpPluginText.Text = folder == null ? ""
                : Sim.XPlaneTraffic.PluginInstalledIn(folder) ? "Installed in " + folder : "Not installed in " + folder;
        }

        private void TrafficMode_Checked(object sender, RoutedEventArgs e)
        {
            // Whichever radio is checked decides the mode; with neither off nor human checked it
            // is "all".
            string mode = TrafficOff.IsChecked == true ? "off"
                : TrafficHuman.IsChecked == true ? "human"
                : "all";
            if (mode == Core.Settings.Current.LiveTraffic) return;   // ignore events while loading
            Core.Settings.Current.LiveTraffic = mode;
            Core.Settings.Current.Save();
            Core.Log.Info("Live traffic setting: " + mode);
            UpdateTrafficStatus();
        }

        private void GroundAgents_Changed(object sender, RoutedEventArgs e)
        {
            // Saved on every change, with no comparison against the stored value.
            Core.Settings.Current.GroundAgents = GroundAgentsBox.IsChecked == true;
            Core.Settings.Current.Save();
            Core.Log.Info("Talk with ground agents: " + (Core.Settings.Current.GroundAgents ? "on" : "off"));
        }

        /// <summary>X-Plane callsign labels for pilots and AI flights; saved only when the
        /// choice actually changed.</summary>
        private void XpLabels_Changed(object sender, RoutedEventArgs e)
        {
            if (!_xpLabelsReady) return;
            bool pilots = XpLabelsPilotsBox.IsChecked == true;
            bool ai = XpLabelsAiBox.IsChecked == true;
            // Saves only when at least one of the two boxes differs from what is stored.
            if (pilots == Core.Settings.Current.XpLabelsPilots && ai == Core.Settings.Current.XpLabelsAi) return;
            Core.Settings.Current.XpLabelsPilots = pilots;
            Core.Settings.Current.XpLabelsAi = ai;
            Core.Settings.Current.Save();
            Core.Log.Info("X-Plane callsign labels: pilots " + (pilots ? "on" : "off") + ", AI flights " + (ai ? "on" : "off"));
        }

        /// <summary>Show/hide the parked company aircraft.</summary>
        private void ShowParked_Changed(object sender, RoutedEventArgs e)
        {
            bool on = ShowParkedBox.IsChecked == true;
            if (on == Core.Settings.Current.ShowParked) return;   // ignore events while loading
            Core.Settings.Current.ShowParked = on;
            Core.Settings.Current.Save();
            Core.Log.Info("Parked company aircraft: " + (on ? "shown" : "hidden"));
        }

        // What the live-traffic connections are doing, while the settings pane is open.
        private void UpdateTrafficStatus()
        {
            // The parked status line is blank while parked aircraft are hidden or the parked
            // client isn't running; the traffic line returns early when its control isn't
            // available.
            if (ParkedStatusText is { } p) p.Text = Core.Settings.Current.ShowParked ? Live.ParkedTraffic.Current?.Status ?? "" : "";
            if (TrafficStatusText is not { } t) return;

            var live = Live.LiveClient.Current;
            var sim = Sim.MsfsTraffic.Current;
            // Pieces are joined with " · ", e.g. a live status of "Connected" and a sim status of
            // "3 aircraft" give "Connected · 3 aircraft"; only the link matching the current
            // SimKey is added.
            string status = live == null ? "" : live.Status;
            // On MSFS and X-Plane, also say what the simulator's own traffic link reports.
            if (sim is not null && !string.IsNullOrEmpty(sim.Status) && Sim.SimManager.Current?.SimKey == "msfs")
                status += " · " + sim.Status;
            var xp = Sim.XPlaneTraffic.Current;
            if (xp is not null && !string.IsNullOrEmpty(xp.Status) && Sim.SimManager.Current?.SimKey == "xplane")
                status += " · " + xp.Status;
            TrafficStatusText.Text = status;
        }

        private void SimMode_Checked(object sender, RoutedEventArgs e)
        {
            // With neither specific radio checked the mode is "auto", the case SimHint shows
            // generically.
            string mode = SimFsuipc.IsChecked == true ? "fsuipc"
                : SimXplane.IsChecked == true ? "xplane"
                : "auto";
            if (mode == Core.Settings.Current.SimMode) return;       // ignore events while loading
            Core.Settings.Current.SimMode = mode;
            Core.Settings.Current.Save();
            Sim.SimManager.Current?.Reset();                         // the next tick connects afresh
            Core.Log.Info("Simulator setting: " + mode);
        }

        // ---- Calls: call audio, its own PTT keys, status line -------------

        private void StartCalls()
        {
            // Callsign is read from the active route at each call, and is empty without one. The
            // events below may not arrive on the UI thread, so BeginInvoke queues the window work
            // on the dispatcher without blocking the raiser.
            var client = Live.CallClient.Start();
            client.Callsign = () => Flight.FlightSession.Active?.Route?.Callsign ?? "";
            // Incoming calls ring on the UI thread.
            client.Incoming += () => Dispatcher.BeginInvoke(new Action(CallWindow.Ringing));
            // The ATC client is started on top of the call client just created.
            var atc = Live.AtcClient.Start(client);
            atc.LineHeard += line => Dispatcher.BeginInvoke(() => AtcSubtitleBar.Display(line));
            atc.SelcalCall += from => Dispatcher.BeginInvoke(() => SelcalPopup.Ring(from));

            LoadCallSettings();
            // The call status line follows the client's own state while the settings are open.
            _timer.Tick += (_, _) =>
            {
                if (SettingsView.Visibility == Visibility.Visible) UpdateCallStatus();
            };
        }

        /// <summary>Rebuild the call-controls page from saved settings.</summary>
        private void LoadCallSettings()
        {
            // While this flag is set, CallSetting_Changed, CallDevice_Changed and
            // CallVolume_Changed ignore the events that filling the controls raises; it is cleared
            // only at the end.
            _loadingCalls = true;
            var s = Core.Settings.Current;
            Ptt1Text.Text = Core.PttInput.Describe(s.PttBinding1);
            Ptt2Text.Text = Core.PttInput.Describe(s.PttBinding2);
            PttAnswersBox.IsChecked = s.PttAnswers;
            CallMicBox.Items.Clear();
            CallMicBox.Items.Add("Windows default");
            foreach (var d in Audio.CallAudio.Microphones()) CallMicBox.Items.Add(d);
            // A saved device that isn't listed now, or an empty name, selects "Windows default" at
            // index 0, which CallDevice_Changed stores as empty.
            CallMicBox.SelectedItem = CallMicBox.Items.Contains(s.CallMic) ? s.CallMic : "Windows default";
            CallSpeakerBox.Items.Clear();
            CallSpeakerBox.Items.Add("Windows default");
            foreach (var d in Audio.CallAudio.Speakers()) CallSpeakerBox.Items.Add(d);
            CallSpeakerBox.SelectedItem = CallSpeakerBox.Items.Contains(s.CallSpeaker) ? s.CallSpeaker : "Windows default";
            CallVolumeSlider.Value = s.CallVolume;
            CallVolumeText.Text = $"{s.CallVolume}%";
            _loadingCalls = false;
        }

        private void UpdateCallStatus()
        {
            var client = Live.CallClient.Current;
            // Left alone while a mic test runs, because the test writes its own instructions into
            // this line.
            if (CallStatusText == null || client == null || _micTest != null) return;
            CallStatusText.Text = client.Connected ? "Ready for calls - others reach you as " + client.Me + "." : client.Status;
        }

        /// <summary>"Set" on a push-to-talk row: press a key or button (or two together),
        /// let go to save. Esc cancels.</summary>
        private void PttSet_Click(object sender, RoutedEventArgs e)
        {
            // A Tag of "2" picks slot 2 and anything else picks slot 1. Capture starts from the
            // inputs already held at the click and gives up after 15 seconds.
            _pttCaptureSlot = (sender as FrameworkElement)?.Tag as string == "2" ? 2 : 1;
            _pttCapture = new Core.PttCapture(Core.PttInput.AllDown());
            _pttCaptureUntil = DateTime.UtcNow.AddSeconds(15);
            PttCaptureText.Text = "Press and hold the key or button (or two together), then let go. Esc cancels.";
            // Both Set buttons are disabled so a second capture can't start over this one.
            Ptt1Set.IsEnabled = Ptt2Set.IsEnabled = false;
            // The timer is created once and reused; removing the handler before adding it keeps
            // exactly one attached across repeated clicks.
            _pttCaptureTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(25) };
            _pttCaptureTimer.Tick -= PttCapture_Tick;
            _pttCaptureTimer.Tick += PttCapture_Tick;
            _pttCaptureTimer.Start();
        }

        private void PttCapture_Tick(object sender, EventArgs e)
        {
            // The timer stops itself once capture has been cleared. Escape is checked before the
            // deadline, so pressing it late still reads "Cancelled."
            if (_pttCapture is null) { _pttCaptureTimer!.Stop(); return; }
            bool escape = Keyboard.IsKeyDown(Key.Escape);
            if (escape || DateTime.UtcNow > _pttCaptureUntil)
            { EndPttCapture(escape ? "Cancelled." : "Nothing pressed - try again."); return; }
            var held = Core.PttInput.AllDown();
            // Feed returns null until the combination is finished; meanwhile the preview of what
            // is held is shown.
            var saved = _pttCapture.Feed(held);
            if (saved is null)
            {
                if (_pttCapture.Preview.Length > 0) PttCaptureText.Text = _pttCapture.Preview + " … let go to save";
                return;
            }
            if (_pttCaptureSlot == 2) Core.Settings.Current.PttBinding2 = saved;
            else Core.Settings.Current.PttBinding1 = saved;
            Core.Settings.Current.Save();
            Core.Log.Info($"Push-to-talk {_pttCaptureSlot} set to {Core.PttInput.Describe(saved)}");
            // Reloading redraws both binding rows with the new value before capture ends.
            LoadCallSettings();
            EndPttCapture("Saved: " + Core.PttInput.Describe(saved) + ".");
        }

        private void EndPttCapture(string msg)
        {
            // Every way out of a capture comes through here: the state is cleared, the timer
            // stopped and both Set buttons enabled again.
            _pttCapture = null;
            _pttCaptureTimer?.Stop();
            PttCaptureText.Text = msg;
            Ptt1Set.IsEnabled = Ptt2Set.IsEnabled = true;
        }

        private void PttClear_Click(object sender, RoutedEventArgs e)
        {
            // Clearing stores an empty binding, which the mic test treats as no key set.
            if ((sender as FrameworkElement)?.Tag as string == "2") Core.Settings.Current.PttBinding2 = "";
            else Core.Settings.Current.PttBinding1 = "";
            Core.Settings.Current.Save();
            LoadCallSettings();
        }

        private void CallSetting_Changed(object sender, RoutedEventArgs e)
        {
            if (_loadingCalls) return;
            Core.Settings.Current.PttAnswers = PttAnswersBox.IsChecked == true;
            Core.Settings.Current.Save();
        }

        /// <summary>Device choice: takes effect from the next call. The first entry
        /// (Windows default) is stored as an empty name.</summary>
        private void CallDevice_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingCalls) return;
            var s = Core.Settings.Current;
            // Index 0 is "Windows default" and no selection is -1, and both become an empty name.
            // Both boxes are saved whichever one changed.
            string Pick(ComboBox b) => b.SelectedIndex > 0 && b.SelectedItem is string t ? t : "";
            s.CallMic = Pick(CallMicBox);
            s.CallSpeaker = Pick(CallSpeakerBox);
            s.Save();
            Core.Log.Info($"Call devices: mic '{s.CallMic}', speakers '{s.CallSpeaker}' (from the next call)");
        }

        /// <summary>Call volume slider.</summary>
        private void CallVolume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_loadingCalls || CallVolumeText == null) return;
            // Rounded to a whole percent, e.g. 62.6 becomes 63.
            Core.Settings.Current.CallVolume = (int)Math.Round(CallVolumeSlider.Value);
            CallVolumeText.Text = $"{Core.Settings.Current.CallVolume}%";
            // Saved after a short pause rather than per drag tick.
            var at = _volumeSaveAt = DateTime.UtcNow;
            // Each change stamps _volumeSaveAt, and a save happens only if no later change has
            // replaced the stamp after 800 ms. With drag ticks at 0, 300 and 600 ms, only the last
            // one saves, at 1400 ms.
            Task.Delay(800).ContinueWith(_ => { if (_volumeSaveAt == at) Core.Settings.Current.Save(); });
        }

        /// <summary>Test microphone: loops the mic back out the playback channel (no call
        /// needed) so the pilot hears how they'll sound. Stops on a second click or after
        /// two minutes.</summary>
        private void CallTest_Click(object sender, RoutedEventArgs e)
        {
            if (_micTest != null) { StopMicTest(); return; }
            // Refused while the call client exists and isn't idle. A second click on the button
            // stops a running test instead.
            if (Live.CallClient.Current?.State is Live.CallState st && st != Live.CallState.Idle)
            { CallStatusText.Text = "Not during a call."; return; }
            var test = new Audio.CallAudio();
            // Captured audio is fed straight to playback, so the pilot hears the mic without any
            // call.
            test.Captured += test.Received;     // hear yourself through the playback device
            try { test.Start(false); }
            catch (Exception ex) { test.Dispose(); CallStatusText.Text = ex.Message; return; }
            _micTest = test;
            CallTestButton.Content = "Stop test";
            // Concatenation treats a null as empty, so this is empty only when neither binding is
            // set.
            CallStatusText.Text = string.IsNullOrEmpty(Core.Settings.Current.PttBinding1 + Core.Settings.Current.PttBinding2)
                ? "Set a push-to-talk key first, then hold it and talk."
                : "Hold push-to-talk and talk: you'll hear yourself as others will (just after you speak).";

            // Polls push-to-talk every 20 ms and reacts only on a change, keeping transmit and
            // playback talking in step.
            bool was = false;
            var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
            t.Tick += (_, _) =>
            {
                // Stops itself once this test is no longer the current one, whether stopped or
                // replaced.
                if (!ReferenceEquals(_micTest, test)) { t.Stop(); return; }
                bool held = Core.PttInput.AnyHeld(Core.Settings.Current.PttBinding1, Core.Settings.Current.PttBinding2);
                if (held != was) { test.Transmitting = held; test.RemoteTalking(held); was = held; }
            };
            t.Start();
            // The two-minute limit compares by reference, so an older test's timeout can't stop a
            // newer test.
            _ = Task.Delay(TimeSpan.FromMinutes(2)).ContinueWith(_ => Dispatcher.BeginInvoke(() =>
            { if (ReferenceEquals(_micTest, test)) StopMicTest(); }));
        }

        private void StopMicTest()
        {
            // Dispose errors are swallowed; the label and status reset so UpdateCallStatus can use
            // the line again.
            try { _micTest?.Dispose(); } catch { }
            _micTest = null;
            CallTestButton.Content = "Test microphone";
            CallStatusText.Text = "";
        }
    }
}
