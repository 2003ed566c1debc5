/*
 * Wraps a Concentus Opus encoder and decoder fixed at 48 kHz with 20 ms frames, in a mono or
 * stereo layout. The encoder takes exactly one frame of interleaved 16-bit samples and returns the
 * packet bytes. The decoder accepts only packets holding exactly 960 samples per channel. It fills
 * a lost frame either from the following packet's in-band FEC or by concealment, and both depend
 * on decoder history, so one decoder should see one stream's frames in order.
 */
using Concentus;
using Concentus.Enums;

namespace TorveLia.Client.Core.Audio;

public sealed class OpusVoiceEncoder
{
    public const int SampleRate = 48_000;
    public const int FrameSamples = 960; // 20 ms
    public const int Channels = 1;
    private readonly IOpusEncoder _encoder;
    private readonly int _channels;

    public OpusVoiceEncoder(int channels = Channels)
    {
        if (channels is < Channels or > 2)
        {
            throw new ArgumentOutOfRangeException(nameof(channels));
        }

        _channels = channels;
        // Mono speech uses the resilient VoIP path with in-band FEC.
        // A stereo source uses the general audio path at a higher bitrate.
        _encoder = OpusCodecFactory.CreateEncoder(
            SampleRate,
            channels,
            channels == Channels ? OpusApplication.OPUS_APPLICATION_VOIP : OpusApplication.OPUS_APPLICATION_AUDIO);
        _encoder.Bitrate = channels == 2 ? 128_000 : 32_000;
        if (channels == Channels)
        {
            _encoder.UseInbandFEC = true;
            // Tells the encoder to expect about 5% loss, which makes it spend bits on the FEC copy
            // that RecoverFrame reads.
            _encoder.PacketLossPercent = 5;
        }
    }

    public byte[] Encode(short[] pcm)
    {
        // Length counts interleaved samples: 960 for mono, 1920 for stereo; the frame size passed
        // to Encode stays 960 per channel.
        if (pcm.Length != FrameSamples * _channels)
        {
            throw new ArgumentException(
                "A voice frame must contain exactly 20 ms of 48 kHz PCM in the configured channel layout.",
                nameof(pcm));
        }

        // 1000 bytes matches the packet ceiling in IsValidFrame; the returned array is a copy of
        // only the bytes written.
        byte[] output = new byte[1000];
        int count = _encoder.Encode(pcm.AsSpan(), FrameSamples, output.AsSpan(), output.Length);
        return output[..count];
    }
}

public sealed class OpusVoiceDecoder
{
    private readonly IOpusDecoder _decoder;
    private readonly int _channels;

    public OpusVoiceDecoder(int channels = OpusVoiceEncoder.Channels)
    {
        if (channels is < OpusVoiceEncoder.Channels or > 2)
        {
            throw new ArgumentOutOfRangeException(nameof(channels));
        }

        _channels = channels;
        _decoder = OpusCodecFactory.CreateDecoder(OpusVoiceEncoder.SampleRate, channels);
    }

    public static bool IsValidFrame(ReadOnlySpan<byte> packet)
    {
        if (packet.Length is < 1 or > 1000)
        {
            return false;
        }

        try
        {
            // GetNumSamples counts per-channel samples across all frames in the packet, so a 10 ms
            // packet (480) or two 20 ms frames (1920) are rejected.
            return Concentus.Structs.OpusPacketInfo.GetNumSamples(
                packet,
                OpusVoiceEncoder.SampleRate)
                == OpusVoiceEncoder.FrameSamples;
        }
        catch (Exception error) when (error is ArgumentException or OpusException)
        {
            return false;
        }
    }

    public short[] ConcealFrame()
    {
        short[] output = new short[OpusVoiceEncoder.FrameSamples * _channels];
        // An empty packet asks the decoder for loss concealment extrapolated from earlier audio.
        _decoder.Decode([], output.AsSpan(), OpusVoiceEncoder.FrameSamples);
        return output;
    }

    public short[] RecoverFrame(byte[]? nextPacket)
    {
        if (nextPacket is null || !IsValidFrame(nextPacket))
        {
            return ConcealFrame();
        }

        short[] output = new short[OpusVoiceEncoder.FrameSamples * _channels];
        try
        {
            // The true flag decodes the FEC copy of the previous frame carried inside nextPacket;
            // nextPacket itself is not consumed here and still needs its own normal decode.
            _decoder.Decode(nextPacket, output, OpusVoiceEncoder.FrameSamples, true);
            return output;
        }
        catch (OpusException)
        {
            // Decoder-state FEC is allowed to fail; fall back to PLC.
            return ConcealFrame();
        }
    }

    public short[] Decode(byte[] packet)
    {
        if (!IsValidFrame(packet))
        {
            throw new ArgumentException(
                "The Opus packet must contain one 20 ms audio frame.",
                nameof(packet));
        }

        short[] output = new short[OpusVoiceEncoder.FrameSamples * _channels];
        int samples;
        try
        {
            samples = _decoder.Decode(
                packet.AsSpan(),
                output.AsSpan(),
                OpusVoiceEncoder.FrameSamples);
        }
        catch (OpusException error)
        {
            // Rethrown as ArgumentException so callers handle bad packets through a single
            // exception type.
            throw new ArgumentException("Invalid Opus audio.", nameof(packet), error);
        }

        return samples * _channels == output.Length
            ? output
            : output[..(samples * _channels)];
    }
}
