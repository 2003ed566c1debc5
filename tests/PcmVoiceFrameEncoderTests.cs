/*
 * Checks that the capture-side encoder turns raw 16-bit PCM bytes into Opus packets, one per 20 ms
 * frame, however the bytes are split across calls. Most tests compare two packet lists: one from a
 * reference way of feeding or preparing the audio, one from the path under test. Since the same
 * samples always encode to the same packets, equal lists show that buffering, processing order,
 * gain rounding and Reset behave as expected.
 */
using TorveLia.Client.Core.Audio;

namespace TorveLia.Client.Core.Tests;

public sealed class PcmVoiceFrameEncoderTests
{
    // Capture delivers buffers of whatever size the device likes.
    private static List<byte[]> AddInChunks(PcmVoiceFrameEncoder encoder, byte[] input, params int[] sizes)
    {
        List<byte[]> packets = [];
        // Cycles through the given sizes with next % sizes.Length until the input runs out, so a
        // short pattern can cover any input length.
        for (int offset = 0, next = 0; offset < input.Length; next++)
        {
            // Math.Min trims the final chunk to what remains. A size of 1 splits a 16-bit sample
            // across two calls, so the encoder must carry a lone byte over to the next call.
            var size = Math.Min(sizes[next % sizes.Length], input.Length - offset);
            packets.AddRange(encoder.AddPcm16(input.AsSpan(offset, size)));
            offset += size;
        }
        return packets;
    }

    [Fact]
    public void AnyChunkSizeYieldsOneOpusFramePer20Milliseconds()
    {
        var mono = TestAudio.Bytes(TestAudio.Sine(5, 8000));
        var whole = new PcmVoiceFrameEncoder().AddPcm16(mono);
        var chunked = AddInChunks(new PcmVoiceFrameEncoder(), mono, 7, 1001, 333, 1);

        Assert.Equal(5, whole.Count);
        Assert.All(whole, packet => Assert.True(OpusVoiceDecoder.IsValidFrame(packet)));
        // Opus is deterministic, so identical packets mean the chunks were joined without loss.
        Assert.Equal(whole, chunked);
        var stereo = TestAudio.Bytes(TestAudio.Sine(2, 8000, channels: 2));
        // Two frames of interleaved stereo give two packets, so a frame is counted in samples per
        // channel, not in total samples.
        Assert.Equal(2, AddInChunks(new PcmVoiceFrameEncoder(2), stereo, 1000, 2000).Count);
    }

    [Fact]
    public void GainOutsideZeroToTwoIsRefusedBeforeAnyByteIsBuffered()
    {
        var encoder = new PcmVoiceFrameEncoder();
        // Exactly half a frame of bytes, so two of these calls together complete one frame.
        var half = TestAudio.Bytes(TestAudio.Sine(1, 8000))[..(PcmVoiceFrameEncoder.BytesPerFrame / 2)];

        // Each refused call must buffer nothing; otherwise the gain-2 half below would already
        // complete a frame and return a packet.
        foreach (var gain in new[] { -0.01, 2.01, double.NaN, double.PositiveInfinity })
            Assert.Throws<ArgumentOutOfRangeException>(() => encoder.AddPcm16(half, gain));
        Assert.Empty(encoder.AddPcm16(half, 2));
        // The second half completes the frame, and gain 0 at the lower bound is accepted.
        Assert.Single(encoder.AddPcm16(half, 0));
    }

    [Fact]
    public void NoiseReductionRunsBeforeGainAndGainSaturates()
    {
        // Amplitude 20000 doubled goes past short.MaxValue, so the clamp in the expected chain is
        // exercised.
        var pcm = TestAudio.Sine(3, 20_000);
        // The expected input to Opus: the reducer's output, then doubled and clamped.
        var expected = (short[])pcm.Clone();
        // A separate reducer with the same setting as the encoder's NoiseReduction = 1, fed the
        // same frames in the same order, so its state evolves in step.
        var reducer = new BackgroundNoiseReducer(1);
        for (var frame = 0; frame < 3; frame++)
        {
            var slice = expected.AsSpan(frame * TestAudio.Frame, TestAudio.Frame);
            var samples = slice.ToArray();
            reducer.Process(samples, 1);
            for (var i = 0; i < samples.Length; i++)
                samples[i] = (short)Math.Clamp(Math.Round(samples[i] * 2d), short.MinValue, short.MaxValue);
            samples.CopyTo(slice);
        }

        var encoder = new PcmVoiceFrameEncoder { NoiseReduction = 1 };
        // Equal packets show the encoder applies noise reduction first, then gain with the same
        // rounding and clamping.
        Assert.Equal(TestAudio.Encode(expected), encoder.AddPcm16(TestAudio.Bytes(pcm), 2));
    }

    [Fact]
    public void ResetDropsAPartialFrame()
    {
        var frame = TestAudio.Bytes(TestAudio.Sine(1, 8000));
        var encoder = new PcmVoiceFrameEncoder();
        // 1000 bytes of noise, less than a frame, stay buffered.
        encoder.AddPcm16(TestAudio.Bytes(TestAudio.Noise(1, 8000))[..1000]);

        encoder.Reset();

        // If Reset kept the noise bytes, the sine would be shifted behind them and the packets
        // would differ from a fresh encoder's.
        Assert.Equal(new PcmVoiceFrameEncoder().AddPcm16(frame), encoder.AddPcm16(frame));
    }
}
