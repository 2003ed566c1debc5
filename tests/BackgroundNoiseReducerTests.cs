using TorveLia.Client.Core.Audio;

namespace TorveLia.Client.Core.Tests;

public sealed class BackgroundNoiseReducerTests
{
    // Processes 20 ms frames in place (400 ms lets the gate settle) and returns the level of the
    // last frame relative to its input.
    private static double Settle(BackgroundNoiseReducer reducer, short[] pcm, int strength, int channels = 1)
    {
        var ratio = 0d;
        for (var offset = 0; offset < pcm.Length; offset += TestAudio.Frame * channels)
        {
            var frame = pcm[offset..(offset + TestAudio.Frame * channels)];
            var input = TestAudio.Rms(frame);
            reducer.Process(frame, strength);
            ratio = TestAudio.Rms(frame) / input;
            frame.CopyTo(pcm, offset);
        }
        return ratio;
    }

    [Fact]
    public void OffLeavesSamplesUntouchedAndStartsTheGateAfresh()
    {
        var reducer = new BackgroundNoiseReducer(1);
        var hiss = TestAudio.Noise(20, 170);
        Settle(reducer, [.. hiss], 2);
        var untouched = (short[])hiss.Clone();

        reducer.Process(untouched, 0);

        Assert.Equal(hiss, untouched);
        // Switching on again starts at full gain instead of the old gate's 2 %.
        Assert.True(Settle(reducer, hiss[..TestAudio.Frame], 2) > 0.3);
    }

    [Fact]
    public void LightAndStrongGatesLowerQuietGapsButKeepSpeech()
    {
        var murmur = TestAudio.Noise(20, 350); // RMS about 200: above the light floor, under the strong one

        Assert.Equal(0.1, Settle(new(1), TestAudio.Noise(20, 100), 1), 1);
        Assert.True(Settle(new(1), [.. murmur], 1) > 0.9);
        Assert.Equal(0.02, Settle(new(1), murmur, 2), 2);
        Assert.True(Settle(new(1), TestAudio.Sine(20, 5000, 300), 2) > 0.9);
        // Stereo keeps one filter per channel: a silent right channel stays silent.
        var stereo = TestAudio.Sine(20, 5000, 300, 2);
        for (var i = 1; i < stereo.Length; i += 2) stereo[i] = 0;
        Assert.True(Settle(new(2), stereo, 2, 2) > 0.9);
        Assert.All(stereo.Where((_, i) => i % 2 == 1), sample => Assert.Equal(0, sample));
    }
}
