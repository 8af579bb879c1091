/*
 * Builds a GatePack fixture for self-tests in which every phrase, digit and nova clip value is
 * simply its own key; nova switches the airline to "NVO" and adds the nova clips, and dest false
 * leaves DestClip null.
 */
using WelneRix.Audio;

namespace WelneRix.Flight;

public static partial class SelfTest
{
    private static GatePack FakeGate(bool nova = false, bool dest = true)
    {
        var p = new GatePack
        {
            Airline = nova ? "NVO" : "AZD",
            FlightDigits = "1104",
            Nova = nova,
            Cargo = false,
            AirlineClip = nova ? "NVO" : "AZD",
            DestClip = dest ? "ZGHA" : null,
        };
        foreach (var s in new[] { "welcome", "flight", "to", "for", "remainseated",
            "invitegroup", "group1priority", "passandpassport", "finalcallattention",
            "finalcallboarding", "fallbackerror" }) p.Phrases[s] = s;
        // Fills all ten digit characters, so each character of FlightDigits "1104" finds an entry.
        for (char d = '0'; d <= '9'; d++) p.Digits[d] = d.ToString();
        if (nova)
        {
            foreach (var s in new[] { "novagateassigned", "novaboardingexplainer",
                "novareadyforboarding", "novainviteothers", "novageneralpassport" })
                p.NovaClips[s] = s;
        }
        return p;
    }
}
