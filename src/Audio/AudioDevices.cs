/*
 * Builds NAudio event-driven players and recorders for a device number and lists device product
 * names. A name's position in each list is the device number to pass to Output or Input.
 */
using System.Collections.Generic;
using NAudio.Wave;

namespace WelneRix.Audio;

// Device selection: -1 means the Windows default input/output;
// any other index is that exact device in NAudio's enumeration order.
public static class AudioDevices
{
    public static IWavePlayer Output(int device = -1, int latencyMs = 300, int buffers = 2)
        => new WaveOutEvent { DeviceNumber = device, DesiredLatency = latencyMs, NumberOfBuffers = buffers };
    /// <summary>
    /// Unlike Output, there is no default device here, so callers pass -1 explicitly to get the
    /// system default.
    /// </summary>
    public static IWaveIn Input(int device, WaveFormat format, int bufferMs, int buffers)
        => new WaveInEvent { DeviceNumber = device, WaveFormat = format, BufferMilliseconds = bufferMs, NumberOfBuffers = buffers };

    public static List<string> InputNames()
    {
        var l = new List<string>();
        for (int i = 0; i < WaveIn.DeviceCount; i++) l.Add(WaveIn.GetCapabilities(i).ProductName);
        return l;
    }

    public static List<string> OutputNames()
    {
        var l = new List<string>();
        for (int i = 0; i < WaveOut.DeviceCount; i++) l.Add(WaveOut.GetCapabilities(i).ProductName);
        return l;
    }

    /// <summary>
    /// The caller owns the returned stream and must dispose it.
    /// </summary>
    public static WaveStream OpenFile(string path) => new AudioFileReader(path);
}
