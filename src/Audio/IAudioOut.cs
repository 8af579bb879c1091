/*
 * Declares playback controls for PA clips, ambiance and gate sequences, with status queries, stop
 * and pause.
 */
namespace WelneRix.Audio;

public interface IAudioOut
{
    void PlayPa(string file);
    bool PaPlaying { get; }
    void StartAmbiance(string file);
    void StopAmbiance();
    bool AmbiancePlaying { get; }
    void PlayGate(IReadOnlyList<string> files);
    bool GatePlaying { get; }
    void StopGate();
    void StopAll();
    void SetPaused(bool paused);
}
