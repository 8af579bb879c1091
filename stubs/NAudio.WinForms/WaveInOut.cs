// Stand-in for NAudio.WinForms' WaveIn and WaveOut, which no registry here serves (the NAudio package's
// own NAudio.dll holds AudioFileReader, not these): only the device counts and names the program reads,
// asked of winmm through the served NAudio.WinMM. Off Windows winmm is missing and these throw.
using System.Runtime.InteropServices;

namespace NAudio.Wave;

public static class WaveIn
{
    public static int DeviceCount => WaveInEvent.DeviceCount;
    public static WaveInCapabilities GetCapabilities(int device) => WaveInEvent.GetCapabilities(device);
}

public static class WaveOut
{
    public static int DeviceCount => WaveInterop.waveOutGetNumDevs();

    public static WaveOutCapabilities GetCapabilities(int device)
    {
        MmException.Try(WaveInterop.waveOutGetDevCaps((IntPtr)device, out var caps, Marshal.SizeOf<WaveOutCapabilities>()), "waveOutGetDevCaps");
        return caps;
    }
}
