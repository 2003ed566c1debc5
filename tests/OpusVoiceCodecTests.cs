using TorveLia.Client.Core.Audio;

namespace TorveLia.Client.Core.Tests;

public sealed class OpusVoiceCodecTests
{
    // A pitch sweep like a voice; it changes every frame, so neither a guess from the past nor
    // the next frame's own audio resembles a lost frame.
    private static readonly short[] Voice = [.. Enumerable.Range(0, 12 * TestAudio.Frame).Select(i =>
        (short)(8000 * Math.Sin(2 * Math.PI * (150 + 300d * i / (12 * TestAudio.Frame)) * i / OpusVoiceEncoder.SampleRate)))];
    private static readonly byte[][] Packets = [.. Voice.Chunk(TestAudio.Frame).Select(new OpusVoiceEncoder().Encode)];

    private static double Distance(short[] a, short[] b) =>
        TestAudio.Rms([.. a.Zip(b, (x, y) => (short)Math.Clamp(x - y, short.MinValue, short.MaxValue))]);

    // Decoders fed the same packets hold the same state, so their next outputs can be compared.
    private static OpusVoiceDecoder DecoderAfter(int packets)
    {
        var decoder = new OpusVoiceDecoder();
        foreach (var packet in Packets[..packets]) decoder.Decode(packet);
        return decoder;
    }

    [Fact]
    public void EncodedVoiceDecodesBackToTheSameLevel()
    {
        var decoder = new OpusVoiceDecoder();
        var decoded = Packets.Select(decoder.Decode).ToArray();

        Assert.All(decoded, frame => Assert.Equal(TestAudio.Frame, frame.Length));
        var level = TestAudio.Rms(decoded[4..].SelectMany(frame => frame).ToArray()) / TestAudio.Rms(Voice);
        Assert.InRange(level, 0.8, 1.2);
        Assert.Equal(2 * TestAudio.Frame, new OpusVoiceDecoder(2).Decode(Packets[0]).Length);
    }

    [Fact]
    public void OnlyOne20MillisecondFrameIsAccepted()
    {
        Assert.Throws<ArgumentException>(() => new OpusVoiceEncoder().Encode(new short[TestAudio.Frame - 1]));
        Assert.Throws<ArgumentException>(() => new OpusVoiceEncoder(2).Encode(new short[TestAudio.Frame]));
        // TOC byte: config 1 is a 20 ms frame, config 0 a 10 ms one; code 1 packs two frames and
        // code 3 needs a frame-count byte.
        Assert.True(OpusVoiceDecoder.IsValidFrame([0x08]));
        Assert.True(OpusVoiceDecoder.IsValidFrame([0x08, .. new byte[999]]));
        Assert.False(OpusVoiceDecoder.IsValidFrame([]));
        Assert.False(OpusVoiceDecoder.IsValidFrame([0x08, .. new byte[1000]]));
        Assert.False(OpusVoiceDecoder.IsValidFrame([0x00]));
        Assert.False(OpusVoiceDecoder.IsValidFrame([0x09, 0, 0]));
        Assert.False(OpusVoiceDecoder.IsValidFrame([0x0B]));
        Assert.Throws<ArgumentException>(() => new OpusVoiceDecoder().Decode([0x00, 1, 2]));
    }

    [Fact]
    public void AMissingFrameIsConcealedOrRebuiltFromTheNextPacket()
    {
        var concealed = DecoderAfter(6).ConcealFrame();
        Assert.Equal(TestAudio.Frame, concealed.Length);
        // Concealment continues the voice instead of dropping to silence.
        Assert.True(TestAudio.Rms(concealed) > 500);
        // Without a usable next packet recovery is plain concealment.
        Assert.Equal(concealed, DecoderAfter(6).RecoverFrame(null));
        Assert.Equal(concealed, DecoderAfter(6).RecoverFrame([0x00]));

        // The FEC copy inside packet 7 is much closer to the lost frame 6 than a guess is.
        var actual = DecoderAfter(6).Decode(Packets[6]);
        var recovered = DecoderAfter(6).RecoverFrame(Packets[7]);
        Assert.True(Distance(recovered, actual) < Distance(concealed, actual) / 4,
            $"recovered {Distance(recovered, actual)}, concealed {Distance(concealed, actual)}");
    }
}
