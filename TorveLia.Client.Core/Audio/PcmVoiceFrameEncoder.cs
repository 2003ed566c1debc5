/*
 * Collects arbitrary-sized chunks of 16-bit PCM bytes into whole 20 ms frames. Each full frame
 * goes through the noise reducer, the optional gain and the Opus encoder, and the call returns one
 * packet per completed frame. Bytes that do not complete a frame stay in _partialFrame until the
 * next call, so an instance serves one continuous capture stream, and Reset discards the
 * remainder.
 */
using System.Runtime.InteropServices;

namespace TorveLia.Client.Core.Audio;

public sealed class PcmVoiceFrameEncoder
{
    public const int BytesPerFrame = OpusVoiceEncoder.FrameSamples * OpusVoiceEncoder.Channels * sizeof(short);

    private readonly OpusVoiceEncoder _encoder;
    private readonly byte[] _partialFrame;
    private int _partialBytes;
    private readonly BackgroundNoiseReducer _noise;
    public int NoiseReduction { get; set; }

    public PcmVoiceFrameEncoder(int channels = OpusVoiceEncoder.Channels)
    {
        _encoder = new OpusVoiceEncoder(channels);
        _noise = new BackgroundNoiseReducer(channels);
        // BytesPerFrame is the mono size, 960 × 1 × 2 = 1920 bytes, so stereo needs 3840.
        _partialFrame = new byte[BytesPerFrame * channels];
    }

    public IReadOnlyList<byte[]> AddPcm16(ReadOnlySpan<byte> input, double gain = 1d)
    {
        if (double.IsNaN(gain) || double.IsInfinity(gain) || gain is < 0d or > 2d)
        {
            throw new ArgumentOutOfRangeException(nameof(gain));
        }

        if (input.IsEmpty)
        {
            return [];
        }

        List<byte[]>? encoded = null;
        while (!input.IsEmpty)
        {
            // For example, with 1000 bytes buffered and 3000 arriving, 920 complete the first
            // frame, 1920 fill a second, and 160 wait for the next call.
            int copyBytes = Math.Min(_partialFrame.Length - _partialBytes, input.Length);
            input[..copyBytes].CopyTo(_partialFrame.AsSpan(_partialBytes));
            input = input[copyBytes..];
            _partialBytes += copyBytes;

            if (_partialBytes == _partialFrame.Length)
            {
                // ToArray copies the samples, so reusing _partialFrame for the next frame cannot
                // alter this one.
                short[] pcm = MemoryMarshal.Cast<byte, short>(_partialFrame.AsSpan()).ToArray();
                _noise.Process(pcm, NoiseReduction);
                if (gain != 1d)
                {
                    for (int index = 0; index < pcm.Length; index++)
                    {
                        // Scaled samples are rounded and clamped, so 20000 at gain 2 becomes 32767
                        // rather than wrapping.
                        pcm[index] = (short)Math.Clamp(
                            Math.Round(pcm[index] * gain),
                            short.MinValue,
                            short.MaxValue);
                    }
                }

                encoded ??= [];
                encoded.Add(_encoder.Encode(pcm));
                _partialBytes = 0;
            }
        }

        return encoded ?? [];
    }

    public void Reset()
    {
        _partialBytes = 0;
        _noise.Reset();
        Array.Clear(_partialFrame);
    }
}
