/*
 * Keeps the user's preferences in one shared Settings instance, which Load replaces from a JSON
 * file and Save writes back. Current holds saved values only after Load has run, and Load also
 * migrates the legacy InstantBoarding flag and clamps some volumes. SetToken encrypts the sign-in
 * token with Windows DPAPI for the current user and saves at once, and GetToken reverses it,
 * giving null when that fails.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

namespace WelneRix.Core
{
    /// <summary>App settings, saved as settings.json in the app data folder (written atomically, read safely).</summary>
    public class Settings
    {
        public string Username { get; set; } = "";
        public string TokenProtected { get; set; } = "";          // Bearer token, DPAPI-encrypted (base64)
        public string SimBriefId { get; set; } = "";
        public string SimMode { get; set; } = "auto";
        public int XPlanePort { get; set; } = 49000;
        public int XPlaneListenPort { get; set; } = 49010;
        public string LastAirline { get; set; } = "";
        public string BoardingMode { get; set; } = "";            // "realistic" | "fast" | "instant"
        public bool InstantBoarding { get; set; }                 // legacy - migrated into BoardingMode on load
        public bool AnnouncementsOn { get; set; } = true;
        public bool AmbianceOn { get; set; } = true;
        public int AnnouncementVolume { get; set; } = 80;
        public int AmbianceVolume { get; set; } = 60;
        public bool GateOn { get; set; } = true;
        public int GateVolume { get; set; } = 70;
        public int GateDistance { get; set; } = 50;
        public string CargoUnits { get; set; } = "kg";
        public string XPlanePath { get; set; } = "";
        public string LiveTraffic { get; set; } = "all";            // "off" | "human" | "all"
        public bool ShowParked { get; set; } = true;
        public bool XpLabelsPilots { get; set; } = true;
        public bool XpLabelsAi { get; set; }
        public bool GroundAgents { get; set; } = true;
        public string PttBinding1 { get; set; } = "";
        public string PttBinding2 { get; set; } = "";
        public bool PttAnswers { get; set; } = true;
        public string CallMic { get; set; } = "Windows default";
        public string CallSpeaker { get; set; } = "Windows default";
        public int CallVolume { get; set; } = 80;
        public string AtcHf { get; set; } = "";
        public bool AtcHfStatic { get; set; } = true;
        public bool AtcCom2 { get; set; }
        public bool AtcAutoRespond { get; set; }
        public bool AtcHearAi { get; set; } = true;
        public string AtcPtt1 { get; set; } = "";
        public string AtcPtt2 { get; set; } = "";
        public bool AtcSubtitles { get; set; } = true;
        public int AtcVolume { get; set; } = 80;
        public bool AtcCompact { get; set; }
        public bool CrewOn { get; set; } = true;
        public string CrewVoice { get; set; } = "Random";
        public int CrewVolume { get; set; } = 80;
        public bool GsxSync { get; set; } = true;
        public bool ChristmasIntro { get; set; } = true;
        public double IntroVolume { get; set; } = 0.8;
        public string MapLayer { get; set; } = "dark";
        public double MapTopRatio { get; set; } = 1;

        private static readonly string FilePath = Path.Combine(Log.AppDataDir, "settings.json");
        /// <summary>
        /// Passed as extra entropy to both Protect and Unprotect; changing these bytes makes every
        /// token saved earlier unreadable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SelvoDor ACARS token v1");

        /// <summary>
        /// Load replaces this instance rather than updating it, so a reference taken before Load
        /// keeps the old values.
        /// </summary>
        public static Settings Current { get; private set; } = new();

        public static void Load()
        {
            // Any failure, such as unreadable JSON, is logged and replaced by fresh defaults with
            // realistic boarding, so Load doesn't pass the error on; a missing file just keeps the
            // instance already there.
            try
            {
                if (File.Exists(FilePath))
                    Current = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
                // An unknown or empty BoardingMode, including the default "", is taken from the
                // legacy flag: true gives instant, false gives realistic; valid values stay as
                // they are.
                if (Current.BoardingMode is not ("realistic" or "fast" or "instant"))
                    Current.BoardingMode = Current.InstantBoarding ? "instant" : "realistic";
                // Only these four values are pulled into 0-100, e.g. 150 becomes 100 and -5
                // becomes 0.
                Current.AnnouncementVolume = Math.Clamp(Current.AnnouncementVolume, 0, 100);
                Current.AmbianceVolume = Math.Clamp(Current.AmbianceVolume, 0, 100);
                Current.GateVolume = Math.Clamp(Current.GateVolume, 0, 100);
                Current.GateDistance = Math.Clamp(Current.GateDistance, 0, 100);
            }
            catch (Exception ex) { Log.Warn("Settings file unreadable - starting fresh", ex); Current = new Settings { BoardingMode = "realistic" }; }
        }

        /// <summary>
        /// Writes this instance, not necessarily Current, to the single settings file.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Log.AppDataDir);
                // Writing a temp file and then moving it over the old one means a failed write
                // leaves the previous settings.json in place; any error is logged and swallowed.
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(tmp, FilePath, overwrite: true);
            }
            catch (Exception ex) { Log.Warn("Couldn't save settings", ex); }
        }

        // ---- token helpers (DPAPI, per-user) ----

        public string? GetToken()
        {
            // An empty field means no sign-in is saved.
            if (string.IsNullOrEmpty(TokenProtected)) return null;
            try
            {
                // Decodes the base64 and decrypts with the same entropy and per-user scope; bad
                // base64 or a blob made under another Windows account lands in the catch and
                // returns null.
                var plain = ProtectedData.Unprotect(Convert.FromBase64String(TokenProtected), Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception ex)
            {
                Log.Warn("Saved sign-in couldn't be read (Windows user changed?) - please sign in again", ex);
                return null;
            }
        }

        public void SetToken(string? token)
        {
            // Null or empty clears the stored token; otherwise the UTF-8 bytes are encrypted and
            // kept as base64.
            TokenProtected = string.IsNullOrEmpty(token) ? "" :
                Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser));
            // Saving right away writes the whole object, so any other unsaved changes on this
            // instance are written too.
            Save();
        }
    }
}
