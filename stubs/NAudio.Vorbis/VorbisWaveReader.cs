// Stand-in for the NAudio.Vorbis package, which no registry here serves: VorbisWaveReader, an Ogg Vorbis
// file as a WaveStream and ISampleProvider of IEEE float samples. The decoding is NVorbis' own.
using NAudio.Wave;
using NVorbis;

namespace NAudio.Vorbis;

public sealed class VorbisWaveReader : WaveStream, ISampleProvider
{
    private readonly VorbisReader _r;
    private float[] _buf = Array.Empty<float>();

    public VorbisWaveReader(string file)
    {
        _r = new VorbisReader(file);
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_r.SampleRate, _r.Channels);
    }

    public override WaveFormat WaveFormat { get; }

    /// <summary>Length and Position count bytes: four per sample, one sample per channel per frame.</summary>
    public override long Length => _r.TotalSamples * WaveFormat.BlockAlign;

    public override long Position
    {
        get => _r.SamplePosition * WaveFormat.BlockAlign;
        set => _r.SamplePosition = Math.Clamp(value / WaveFormat.BlockAlign, 0, _r.TotalSamples);
    }

    /// <summary>Whole frames only, so the channels never slip.</summary>
    public int Read(float[] buffer, int offset, int count) => _r.ReadSamples(buffer, offset, count - count % WaveFormat.Channels);

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (_buf.Length < count / 4) _buf = new float[count / 4];
        int n = Read(_buf, 0, count / 4);
        Buffer.BlockCopy(_buf, 0, buffer, offset, n * 4);
        return n * 4;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _r.Dispose();
        base.Dispose(disposing);
    }
}
