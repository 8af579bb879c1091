/*
 * Fills the settings page from Settings.Current and writes each control change back to it, saving
 * to disk. While controls are being filled, _loadingAudio stays true so their change handlers
 * return early instead of re-saving the values being loaded. Switches and picks save at once,
 * while the volume sliders save only after 800 ms with no further movement, tracked by a timestamp
 * per slider group. The crew voice box can be refilled later, when the voice list arrives, and
 * keeps the saved pick. The same page also handles the X-Plane port, the log folder, sending logs
 * and update checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WelneRix.Core;
using WelneRix.Flight;
using WelneRix.Sim;

namespace WelneRix.Ui
{
    public partial class MainWindow
    {
        void LoadAudioSettings()
        {
            // Set before any control is touched, because assigning IsChecked or Value raises the
            // change handlers, and those must not save or log while loading.
            _loadingAudio = true;
            var s = Settings.Current;
            (s.BoardingMode == "fast" ? BoardFast : s.BoardingMode == "instant" ? BoardInstant : BoardRealistic).IsChecked = true;
            PaOn.IsChecked = s.AnnouncementsOn;
            AmbOn.IsChecked = s.AmbianceOn;
            PaVolume.Value = s.AnnouncementVolume;
            AmbVolume.Value = s.AmbianceVolume;
            PaVolumeText.Text = $"{s.AnnouncementVolume}%";
            AmbVolumeText.Text = $"{s.AmbianceVolume}%";
            GateOn.IsChecked = s.GateOn;
            GateVolume.Value = s.GateVolume;
            GateDistance.Value = s.GateDistance;
            GateVolumeText.Text = $"{s.GateVolume}%";
            GateDistanceText.Text = DistanceLabel(s.GateDistance);
            GsxSyncBox.IsChecked = s.GsxSync;
            CrewOnBox.IsChecked = s.CrewOn;
            CrewVolumeSlider.Value = s.CrewVolume;
            CrewVolumeText.Text = $"{s.CrewVolume}%";
            // Fills the box with the names already known; LoadCrewVoicesAsync may refill it once
            // the full list comes in.
            FillCrewVoices();
            _loadingAudio = false;
            // Started after the flag is cleared and not awaited, so the page shows without waiting
            // for the voice list.
            _ = LoadCrewVoicesAsync();
        }

        void ChristmasIntro_Changed(object sender, RoutedEventArgs e)
        {
            // Comparing to true makes an unset (null) tick count as off.
            Settings.Current.ChristmasIntro = ChristmasIntroBox.IsChecked == true;
            Settings.Current.Save();
            Log.Info("Christmas intro: " + (Settings.Current.ChristmasIntro ? "on" : "off"));
            UpdateSnow();
        }

        // The cabin crew voice list: if it arrives after the box is already
        // filled, refill it, keeping what the pilot had picked.
        async Task LoadCrewVoicesAsync()
        {
            // The flag stops a second settings load from adding another handler, which would
            // refill the box twice per change.
            if (!_crewHooked)
            {
                _crewHooked = true;
                // The refill is queued through the Dispatcher so the box is only touched on the UI
                // thread.
                Audio.CrewVoices.NamesChanged += () => Dispatcher.InvokeAsync(FillCrewVoices);
            }
            // A failure is only logged; the box keeps whatever list it already holds.
            try { await Audio.CrewVoices.ListAsync(); }
            catch (Exception ex) { Log.Info("Cabin crew voices not loaded: " + ex.Message); }
        }

        void FillCrewVoices()
        {
            // Restores the caller's value rather than clearing it, since LoadAudioSettings calls
            // this with the flag already true and clearing it would end the load early.
            bool was = _loadingAudio;
            _loadingAudio = true;
            // A null saved voice shows as "Random".
            string want = Settings.Current.CrewVoice ?? "Random";
            var items = new List<string> { "Random" };
            items.AddRange(Audio.CrewVoices.Names);
            // A pick that's no longer in the list stays in the box,
            // so the pilot's choice doesn't change.
            if (!items.Contains(want, StringComparer.OrdinalIgnoreCase)) items.Add(want);
            // Replacing ItemsSource and SelectedItem raises SelectionChanged; the flag makes
            // CrewVoice_Changed ignore it.
            CrewVoiceBox.ItemsSource = items;
            // First can't fail because the lines above guarantee want is in the list; matching
            // ignores case, so a saved "random" selects "Random".
            CrewVoiceBox.SelectedItem = items.First(i => string.Equals(i, want, StringComparison.OrdinalIgnoreCase));
            _loadingAudio = was;
        }

        void CrewSetting_Changed(object sender, RoutedEventArgs e)
        {
            if (_loadingAudio) return;
            Settings.Current.CrewOn = CrewOnBox.IsChecked == true;
            Settings.Current.Save();
            Log.Info("Cabin crew calls: " + (Settings.Current.CrewOn ? "on" : "off") + " (from the next flight)");
        }

        void CrewVoice_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Also ignores a null selection while the list is being replaced.
            if (_loadingAudio || CrewVoiceBox.SelectedItem is not string v) return;
            Settings.Current.CrewVoice = v;
            Settings.Current.Save();
            Log.Info("Cabin crew voice: " + v + " (from the next flight)");
        }

        void CrewVolume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Returns while CrewVolumeText is still null, so the label is never set before it
            // exists.
            if (_loadingAudio || CrewVolumeText == null) return;
            Settings.Current.CrewVolume = (int)Math.Round(CrewVolumeSlider.Value);
            CrewVolumeText.Text = $"{Settings.Current.CrewVolume}%";
            // Each move stamps the time, and the delayed save runs only if no later move replaced
            // the stamp. Moves at 0, 300 and 600 ms leave one save, at about 1400 ms.
            var at = _crewSaveAt = DateTime.UtcNow;
            Task.Delay(800).ContinueWith(_ => { if (_crewSaveAt == at) Settings.Current.Save(); });
        }

        async void CrewSample_Click(object sender, RoutedEventArgs e)
        {
            // Disabled while the voice is picked, so repeated clicks don't start overlapping
            // samples.
            CrewSampleButton.IsEnabled = false;
            try
            {
                var voice = await Audio.CrewVoices.PickAsync(Settings.Current.CrewVoice);
                if (voice == null) { CrewSampleButton.Content = "No voices yet"; return; }
                // Keys 0 and 9 are taken in that order and any missing one is skipped, so the list
                // can be empty.
                var lines = new[] { 0, 9 }.Where(voice.Files.ContainsKey).Select(n => voice.Files[n]).ToList();
                Audio.CrewVoices.Play(lines, 0.3, Settings.Current.CrewVolume, null);
                // The label names the voice that played, which shows what "Random" picked.
                CrewSampleButton.Content = "Play a sample (" + voice.Name + ")";
            }
            catch (Exception ex) { Log.Warn("Cabin crew sample", ex); }
            finally { CrewSampleButton.IsEnabled = true; }
        }

        void GsxSync_Changed(object sender, RoutedEventArgs e)
        {
            if (_loadingAudio) return;
            Settings.Current.GsxSync = GsxSyncBox.IsChecked == true;
            Settings.Current.Save();
            Log.Info("Sync boarding with GSX: " + (Settings.Current.GsxSync ? "on" : "off"));
        }

        void BoardMode_Checked(object sender, RoutedEventArgs e)
        {
            if (_loadingAudio) return;
            // If neither fast nor instant is ticked, the mode is realistic.
            string mode = BoardFast.IsChecked == true ? "fast" : BoardInstant.IsChecked == true ? "instant" : "realistic";
            // A RadioButton fires Checked when another goes unchecked too - act once.
            if (mode == Settings.Current.BoardingMode) return;
            Settings.Current.BoardingMode = mode;
            Settings.Current.Save();
            Log.Info("Boarding setting: " + mode + " (from the next flight)");
        }

        // A switch is saved the instant it's ticked. The sliders are the only
        // thing that waits, so dragging across them doesn't write on every step.
        void AudioSetting_Changed(object sender, RoutedEventArgs e)
        {
            // All three switches are read and saved together, whichever one changed.
            if (_loadingAudio) return;
            Settings.Current.AnnouncementsOn = PaOn.IsChecked == true;
            Settings.Current.AmbianceOn = AmbOn.IsChecked == true;
            Settings.Current.GateOn = GateOn.IsChecked == true;
            Settings.Current.Save();
        }

        /// <summary>
        /// 20 gives "Near", 50 gives "Mid", and 80 or more gives "Far".
        /// </summary>
        static string DistanceLabel(int d) => d <= 20 ? "Near" : d < 80 ? "Mid" : "Far";

        void GateSample_Click(object sender, RoutedEventArgs e)
        {
            // The text depends on whether PlayGateSample reports that it played.
            GateSampleText.Text = Audio.CabinAudio.PlayGateSample()
                ? "This flight's gate announcement, as you'd hear it from the flight deck."
                : "Available on a flight, while you're still at the gate.";
        }

        void AudioVolume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Skips the event until all four labels exist, since any of the four sliders can fire
            // first.
            if (_loadingAudio || PaVolumeText == null || AmbVolumeText == null || GateVolumeText == null || GateDistanceText == null) return;
            Settings.Current.AnnouncementVolume = (int)Math.Round(PaVolume.Value);
            Settings.Current.AmbianceVolume = (int)Math.Round(AmbVolume.Value);
            Settings.Current.GateVolume = (int)Math.Round(GateVolume.Value);
            Settings.Current.GateDistance = (int)Math.Round(GateDistance.Value);
            PaVolumeText.Text = $"{Settings.Current.AnnouncementVolume}%";
            AmbVolumeText.Text = $"{Settings.Current.AmbianceVolume}%";
            GateVolumeText.Text = $"{Settings.Current.GateVolume}%";
            GateDistanceText.Text = DistanceLabel(Settings.Current.GateDistance);
            // A stamp separate from the crew slider's, so moving one group doesn't cancel the
            // other's pending save.
            var at = _volumeSaveAt = DateTime.UtcNow;
            Task.Delay(800).ContinueWith(_ => { if (_volumeSaveAt == at) Settings.Current.Save(); });
        }

        void SaveXpPort_Click(object sender, RoutedEventArgs e)
        {
            // Accepts 1025 to 65535; anything else, including blank text, puts the saved port back
            // in the box.
            if (int.TryParse(XpPortBox.Text.Trim(), out int port) && port > 1024 && port < 65536)
            {
                Settings.Current.XPlanePort = port;
                Settings.Current.Save();
                SimManager.Current?.Reset();   // reconnect on the new port right away
            }
            else XpPortBox.Text = Settings.Current.XPlanePort.ToString();
        }

        void OpenLogs_Click(object sender, RoutedEventArgs e)
        {
            // The folder is created first so Explorer has a folder to open even before anything is
            // logged; the path is quoted for spaces.
            try { Directory.CreateDirectory(Log.LogDir); Process.Start(new ProcessStartInfo("explorer.exe", "\"" + Log.LogDir + "\"") { UseShellExecute = true }); }
            catch (Exception ex) { Log.Warn("Open logs folder failed", ex); }
        }

        async void SendLogs_Click(object sender, RoutedEventArgs e)
        {
            SendLogsButton.IsEnabled = false;
            try
            {
                // Flushed first so the newest file holds what has been logged so far.
                Log.Flush();   // What's happened this session
                // The two newest log files, oldest first - not the whole folder.
                var days = Directory.GetFiles(Log.LogDir, "acars-*.log").OrderByDescending(f => f).Take(2).Reverse().ToList();
                var parts = new List<string>();
                // First line of the report: app version, Windows version and the sim description,
                // blank when there is no SimManager.
                parts.Add($"SelvoDor ACARS {Program.Version}, Windows {Environment.OSVersion.Version}, " + $"sim: {SimManager.Current?.Describe()}");
                foreach (var f in days)
                {
                    // Shared: the app is writing to this file right now.
                    await using var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var sr = new StreamReader(fs);
                    parts.Add("===== " + Path.GetFileName(f) + " =====");
                    parts.Add(await sr.ReadToEndAsync());
                }
                // Sections are joined with newlines; a false result shows the retry text, while
                // read errors go to the catch below.
                bool ok = await Api.SendReportAsync("logs", string.Join(Environment.NewLine, parts));
                LogsText.Text = ok ? $"Logs sent at {DateTime.Now:HH:mm}. Thanks - let the SelvoDor team know what happened." : "Couldn't send the logs right now - try again in a bit.";
            }
            catch (Exception ex) { LogsText.Text = "Couldn't read the logs."; Log.Warn("Send logs failed", ex); }
            finally { SendLogsButton.IsEnabled = true; }
        }

        async void CheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            UpdateText.Text = "Checking...";
            // The first call's status is shown; a yes answer leads to a second call with true,
            // whose status replaces it.
            var (available, status) = await Updater.CheckAsync(false);
            UpdateText.Text = status;
            // Installing restarts ACARS - never mid-flight.
            if (available && FlightSession.Active == null && MessageBox.Show(this, status + " Install it now? ACARS will restart.", "SelvoDor ACARS",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                UpdateText.Text = (await Updater.CheckAsync(true)).Item2;
        }
    }
}
