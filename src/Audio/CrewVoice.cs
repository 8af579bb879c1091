using System.Collections.Generic;
using NAudio.Wave;
using NAudio.Vorbis;
using NAudio.Wave.SampleProviders;
using WelneRix.Core;

namespace WelneRix.Audio;

/// <summary>A crew voice: its name and its sound files, keyed by number.</summary>
public sealed record CrewVoice(string Name, IReadOnlyDictionary<int, string> Files);
