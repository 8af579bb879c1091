namespace WelneRix.Audio;

/// <summary>
/// Snapshot of a single crew prompt. Carries the speaker, transcript, buttons and auto-close time.
/// </summary>
public sealed record CrewPrompt(
	string Voice,
	int    Line,
	string Title,
	string Words,
	string[] Buttons,
	bool   GsxNote,
	double AutoCloseSec);
