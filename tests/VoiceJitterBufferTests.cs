using TorveLia.Client.Core.Audio;

namespace TorveLia.Client.Core.Tests;

public sealed class VoiceJitterBufferTests
{
    // Each packet carries its own sequence so the order played can be read back.
    private static byte[] Packet(long sequence) => [(byte)sequence];

    private static List<(int? Packet, int? Recovery)> Drain(VoiceJitterBuffer buffer)
    {
        List<(int?, int?)> played = [];
        // Capped, so a buffer that never ends its stream fails instead of hanging.
        while (played.Count < 20 && buffer.TryDequeue(out var packet, out var recovery)) played.Add((packet?[0], recovery?[0]));
        return played;
    }

    [Fact]
    public void PlaysInSequenceOrderAfterThePrerollAndStopsAtTheEnd()
    {
        var buffer = new VoiceJitterBuffer(3, 50);
        Assert.True(buffer.Enqueue(12, Packet(12)));
        Assert.True(buffer.Enqueue(10, Packet(10)));
        Assert.False(buffer.TryDequeue(out _));
        Assert.True(buffer.Enqueue(11, Packet(11)));

        Assert.Equal([(10, null), (11, null), (12, null)], Drain(buffer));
        // After the last packet the stream waits for a fresh preroll rather than concealing forever.
        Assert.True(buffer.Enqueue(13, Packet(13)));
        Assert.False(buffer.TryDequeue(out _));
    }

    [Fact]
    public void LateDuplicateInvalidAndOverflowingPacketsAreRefused()
    {
        var buffer = new VoiceJitterBuffer(2, 3);
        var reused = Packet(5);
        Assert.True(buffer.Enqueue(5, reused));
        reused[0] = 99; // the buffer kept its own copy
        Assert.False(buffer.Enqueue(5, Packet(5)));
        Assert.False(buffer.Enqueue(-1, Packet(1)));
        Assert.False(buffer.Enqueue(9, []));
        Assert.False(buffer.Enqueue(9, new byte[1001]));
        Assert.True(buffer.Enqueue(6, Packet(6)));
        Assert.True(buffer.Enqueue(7, Packet(7)));
        Assert.False(buffer.Enqueue(8, Packet(8)));

        Assert.True(buffer.TryDequeue(out var first));
        Assert.Equal(5, first![0]);
        Assert.False(buffer.Enqueue(4, Packet(4)));
        Assert.False(buffer.Enqueue(5, Packet(5)));
        Assert.True(buffer.Enqueue(8, Packet(8)));
    }

    [Fact]
    public void AGapPlaysAsAMissingFrameWithTheNextPacketForRecovery()
    {
        var buffer = new VoiceJitterBuffer(3, 50);
        foreach (var sequence in new[] { 1, 2, 4, 7 }) buffer.Enqueue(sequence, Packet(sequence));

        // Only the packet right after a gap can carry its FEC copy; further gaps are concealed.
        Assert.Equal([(1, null), (2, null), (null, 4), (4, null), (null, null), (null, 7), (7, null)], Drain(buffer));
    }
}
