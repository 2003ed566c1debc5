/*
 * Tests the playback mixer. Opus packets from each sender are queued with that member's
 * preference, then decoded and combined into interleaved 16-bit stereo frames. Drain pulls frames
 * until MixNextFrame returns null and splits them into left and right. Play mixes one member's
 * packets in a fresh mixer, giving a reference output. The assertions compare mixes against each
 * other: sums, per-side scaling, gain clamps, muting and argument checks.
 */
using System.Runtime.InteropServices;
using TorveLia.Client.Core.Audio;
using TorveLia.Protocol.V1;

namespace TorveLia.Client.Core.Tests;

public sealed class VoiceFrameMixerTests
{
    /// <summary>
    /// Different pitches keep the two speakers' signals from being identical.
    /// </summary>
    private static readonly byte[][] Alice = TestAudio.Encode(TestAudio.Sine(4, 8000, 300));
    private static readonly byte[][] Bob = TestAudio.Encode(TestAudio.Sine(4, 8000, 500));

    private static MemberAudioPreference Prefs(string member) => new() { MemberId = member };

    /// <summary>
    /// Sequence numbers run from 0 in packet order, and every packet must be accepted.
    /// </summary>
    private static void QueueAll(VoiceFrameMixer mixer, byte[][] packets, MemberAudioPreference preference, string? stream = null)
    {
        for (var i = 0; i < packets.Length; i++)
            Assert.True(mixer.Queue(new("room", preference.MemberId, i, packets[i], stream), preference));
    }

    // Mixes until the streams run dry; returns the left and right samples.
    private static (short[] Left, short[] Right) Drain(VoiceFrameMixer mixer)
    {
        List<short> left = [], right = [];
        // A null frame means every stream has run dry.
        while (mixer.MixNextFrame() is { } frame)
        {
            Assert.Equal(VoiceFrameMixer.OutputBytesPerFrame, frame.Length);
            var pcm = MemoryMarshal.Cast<byte, short>(frame);
            // Samples are interleaved: even indices are left, odd indices are right.
            for (var i = 0; i < pcm.Length; i += 2) { left.Add(pcm[i]); right.Add(pcm[i + 1]); }
        }
        return ([.. left], [.. right]);
    }

    private static (short[] Left, short[] Right) Play(byte[][] packets, MemberAudioPreference preference, double master = 1)
    {
        var mixer = new VoiceFrameMixer { MasterVolume = master };
        QueueAll(mixer, packets, preference);
        return Drain(mixer);
    }

    private static double Ratio(short[] a, short[] b) => TestAudio.Rms(a) / TestAudio.Rms(b);

    [Fact]
    public void SpeakersAreSummedIntoOneStereoFrameAfterThePreroll()
    {
        var mixer = new VoiceFrameMixer();
        for (var i = 0; i < Alice.Length; i++)
        {
            // With only packets 0 and 1 queued, the mixer still returns no frame.
            if (i == 2) Assert.Null(mixer.MixNextFrame());
            // The preference's ID is trimmed before it is matched with the sender.
            mixer.Queue(new("room", "alice", i, Alice[i]), Prefs(" alice "));
        }
        QueueAll(mixer, Bob, Prefs("bob"));

        var (left, right) = Drain(mixer);
        var alice = Play(Alice, Prefs("alice"));
        var bob = Play(Bob, Prefs("bob"));
        // With default balance, both channels are identical.
        Assert.Equal(left, right);
        // The joint mix equals the sample-by-sample sum of each speaker mixed alone. Two
        // amplitude-8000 sines sum to at most 16000, which stays inside short range.
        Assert.Equal(alice.Left.Zip(bob.Left, (a, b) => (short)(a + b)), left);
        // Guards against silent output passing the comparisons trivially.
        Assert.True(TestAudio.Rms(alice.Left) > 3000);
    }

    [Fact]
    public void VolumeBalanceAndMasterVolumeScaleEachSide()
    {
        var plain = Play(Alice, Prefs("alice"));
        // Balance 100 silences the left side and leaves the right as it was.
        var rightOnly = Play(Alice, Prefs("alice") with { BalancePercent = 100 });
        // Balance -50 keeps the near (left) side whole and halves the far side, as the asserts
        // below check.
        var leftLeaning = Play(Alice, Prefs("alice") with { BalancePercent = -50 });
        var half = Play(Alice, Prefs("alice") with { VolumePercent = 50 });

        Assert.All(rightOnly.Left, sample => Assert.Equal(0, sample));
        Assert.Equal(plain.Right, rightOnly.Right);
        Assert.Equal(plain.Left, leftLeaning.Left);
        Assert.Equal(0.5, Ratio(leftLeaning.Right, plain.Right), 2);
        Assert.Equal(0.5, Ratio(half.Left, plain.Left), 2);
        // The whole-call volume is clamped to 2, the same as a member at 200 %.
        Assert.Equal(Play(Alice, Prefs("alice") with { VolumePercent = 200 }).Left, Play(Alice, Prefs("alice"), master: 3).Left);
    }

    [Fact]
    public void NormalizationGainIsClampedBetweenHalfAndDouble()
    {
        // Amplitudes of 1000 and 30000 are far enough from typical levels that normalization stops
        // at its limits, giving exactly double and half.
        var quiet = TestAudio.Encode(TestAudio.Sine(4, 1000, 300));
        var loud = TestAudio.Encode(TestAudio.Sine(4, 30_000, 300));
        var normalize = Prefs("alice") with { NormalizeVolume = true };

        Assert.Equal(2, Ratio(Play(quiet, normalize).Left, Play(quiet, Prefs("alice")).Left), 2);
        Assert.Equal(0.5, Ratio(Play(loud, normalize).Left, Play(loud, Prefs("alice")).Left), 2);
    }

    [Fact]
    public void EachStreamHasItsOwnBufferAndMutingStillConsumesThem()
    {
        var mixer = new VoiceFrameMixer();
        // Both streams of a multistream sender use the same sequence numbers.
        QueueAll(mixer, Alice, Prefs("alice"), "microphone");
        // The same sequence numbers are accepted again under a second stream name, showing the
        // buffers are kept per stream.
        QueueAll(mixer, Alice, Prefs("alice"), "music");

        // The mute is applied after the packets are already queued.
        mixer.UpdatePreference(Prefs("alice") with { IsPersonallyMuted = true });

        // Muted frames are still taken from the buffers, so the output stays continuous and
        // no backlog builds up.
        var (left, right) = Drain(mixer);
        // Four packets in each of two streams yield only four frames, so the streams play side by
        // side, not one after the other.
        Assert.Equal(Alice.Length * TestAudio.Frame, left.Length);
        Assert.All(left.Concat(right), sample => Assert.Equal(0, sample));
    }

    [Fact]
    public void APreferenceMustBelongToTheSender()
    {
        var mixer = new VoiceFrameMixer();
        Assert.Throws<ArgumentException>(() => mixer.Queue(new("room", "alice", 0, Alice[0]), Prefs("bob")));
        // The ID is trimmed but matched case-sensitively, so "Alice" does not match "alice".
        Assert.Throws<ArgumentException>(() => mixer.Queue(new("room", "alice", 0, Alice[0]), Prefs("Alice")));
        // VolumePercent 201 is out of range. The later acceptance of sequence 0 shows that none of
        // the refused calls stored anything.
        Assert.Throws<ArgumentOutOfRangeException>(() => mixer.Queue(new("room", "alice", 0, Alice[0]), Prefs("alice") with { VolumePercent = 201 }));
        // Nothing was stored by the refused calls.
        Assert.True(mixer.Queue(new("room", "alice", 0, Alice[0]), Prefs("alice")));
    }
}
