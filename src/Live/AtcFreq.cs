namespace WelneRix.Live;

/// <summary>One ATC frequency.</summary>
public record AtcFreq(string Name, string Freq, string Role, bool Real, string Why, bool Active, string Hf = "")
{
    // HF companion if the facility has one; empty by default.
}
