/*
 * Plays a named UI sound from Ui/Sounds under the app folder, on a background task, and runs the
 * optional callback when playback ends. The callback also runs if the file is missing or playback
 * fails, so callers can always chain on it.
 */
using System.IO;
using NAudio.Wave;
using WelneRix.Core;

namespace WelneRix.Audio;

public static class Sounds
{
    public static void Play(string name, Action? done = null)
    {
        _ = Task.Run(() =>
        {
            try
            {
                var dir = Path.Combine(AppContext.BaseDirectory, "Ui", "Sounds");
                var file = Path.Combine(dir, name + ".ogg");
                if (!File.Exists(file)) file = Path.Combine(dir, name + ".mp3");   // .ogg when there is one, .mp3 otherwise
                if (!File.Exists(file)) { Log.Warn("Sound " + name + " is missing", null); done?.Invoke(); return; }
                // .ogg files go through the Vorbis reader, and anything else through
                // AudioDevices.OpenFile.
                var reader = file.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) ? (WaveStream)new NAudio.Vorbis.VorbisWaveReader(file) : AudioDevices.OpenFile(file);
                var output = AudioDevices.Output(-1, 300, 2); output.Init(reader);
                // Clean up the devices once playback stops
                output.PlaybackStopped += (_, _) => { try { output.Dispose(); reader.Dispose(); } catch { } try { done?.Invoke(); } catch (Exception e) { Log.Warn("After the " + name + " sound", e); } };
                output.Play();
            }
            catch (Exception e) { Log.Warn("Couldn't play the " + name + " sound", e); try { done?.Invoke(); } catch { } }
        });
    }
}
