using System.Runtime.InteropServices;
using TorveLia.Client.Core.Audio;

namespace TorveLia.Client.Core.Tests;

/// <summary>PCM the tests generate themselves: 48 kHz 16-bit, interleaved when stereo.</summary>
internal static class TestAudio
{
    public const int Frame = OpusVoiceEncoder.FrameSamples;

    public static short[] Sine(int frames, double amplitude, double hertz = 440, int channels = 1)
    {
        var pcm = new short[frames * Frame * channels];
        for (var i = 0; i < pcm.Length; i++)
            pcm[i] = (short)Math.Round(amplitude * Math.Sin(2 * Math.PI * hertz * (i / channels) / OpusVoiceEncoder.SampleRate));
        return pcm;
    }

    // A fixed seed keeps every run identical.
    public static short[] Noise(int frames, double amplitude, int seed = 1)
    {
        var random = new Random(seed);
        var pcm = new short[frames * Frame];
        for (var i = 0; i < pcm.Length; i++) pcm[i] = (short)Math.Round(amplitude * (random.NextDouble() * 2 - 1));
        return pcm;
    }

    public static byte[] Bytes(short[] pcm) => MemoryMarshal.AsBytes(pcm.AsSpan()).ToArray();

    public static double Rms(ReadOnlySpan<short> pcm)
    {
        var sum = 0d;
        foreach (var sample in pcm) sum += (double)sample * sample;
        return Math.Sqrt(sum / Math.Max(1, pcm.Length));
    }

    /// <summary>Encodes mono PCM the way capture does, one Opus packet per 20 ms.</summary>
    public static byte[][] Encode(short[] pcm) => [.. new PcmVoiceFrameEncoder().AddPcm16(Bytes(pcm))];
}

/// <summary>A temporary folder removed with everything in it.</summary>
internal sealed class TempFolder : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("torvelia-tests-").FullName;

    public string File(params string[] parts) => Path.Combine([Root, .. parts]);

    public void Dispose() => Directory.Delete(Root, true);
}
