namespace WelneRix.Audio;

/// <summary>Output device for the announcer's voice / boarding PA / background ambiance mixing.</summary>
public interface IAudioOut
{
    void PlayPa(string file);                    // a short PA clip, played once
    bool PaPlaying { get; }
    void StartAmbiance(string file);             // a background loop, separate from the announcer
    void StopAmbiance();
    bool AmbiancePlaying { get; }
    /// <summary>
    /// The files are played in list order as one announcement.
    /// </summary>
    void PlayGate(IReadOnlyList<string> files);  // a gate announcement made of phrase clips played in sequence
    bool GatePlaying { get; }
    void StopGate();                 // stop the gate announcement playback
    void StopAll();
    void SetPaused(bool paused);
}
