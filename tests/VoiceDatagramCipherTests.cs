/*
 * Checks the voice datagram cipher. A packet sealed by one instance opens in another built with
 * the same session ID and key. The session ID can be read from a sealed packet without any key.
 * Seals are counted from 1 per instance. Packets with a wrong key, another session, a flipped bit
 * or an already-opened counter are refused.
 */
using System.Security.Cryptography;
using TorveLia.Client.Core.Connection;

namespace TorveLia.Client.Core.Tests;

public sealed class VoiceDatagramCipherTests
{
    /// <summary>
    /// A fresh random key for each run, shared by both tests.
    /// </summary>
    private static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);

    private static byte[] Seal(VoiceDatagramCipher cipher, params byte[] plaintext)
    {
        var packet = new byte[VoiceDatagramCipher.MaxPacketBytes];
        // Seal writes into a maximum-size buffer and returns the byte count, so the slice is the
        // exact packet.
        return packet[..cipher.Seal(plaintext, packet)];
    }

    [Fact]
    public void SealedMediaOpensWithTheSameKeyAndSessionInCounterOrder()
    {
        var session = Guid.NewGuid();
        using var sender = new VoiceDatagramCipher(session, Key);
        using var receiver = new VoiceDatagramCipher(session, Key);
        var media = new byte[VoiceDatagramCipher.MaxPlaintextBytes];
        var length = VoiceDatagramCipher.WriteMedia(media, 7, 65_535, 960, [1, 2, 3]);
        var plaintext = new byte[VoiceDatagramCipher.MaxPlaintextBytes];

        // The probe takes counter 1, so the media packet sealed next carries counter 2.
        Assert.True(VoiceDatagramCipher.TryReadSession(Seal(sender, VoiceDatagramCipher.Probe), out var id));
        Assert.Equal(session, id);
        var second = Seal(sender, media[..length]);
        Assert.True(receiver.TryOpen(second, plaintext, out var opened, out var counter));
        Assert.Equal(2UL, counter);
        Assert.Equal(media[..length], plaintext[..opened]);
        // The conditional yields 0 when opening fails, so a failure also fails the assertion.
        Assert.Equal(3UL, receiver.TryOpen(Seal(sender, VoiceDatagramCipher.Probe), plaintext, out _, out var third) ? third : 0);
    }

    [Fact]
    public void ReplayedTamperedForeignAndWrongKeyPacketsAreRefused()
    {
        var session = Guid.NewGuid();
        using var sender = new VoiceDatagramCipher(session, Key);
        using var receiver = new VoiceDatagramCipher(session, Key);
        using var wrongKey = new VoiceDatagramCipher(session, RandomNumberGenerator.GetBytes(32));
        using var otherSession = new VoiceDatagramCipher(Guid.NewGuid(), Key);
        var plaintext = new byte[VoiceDatagramCipher.MaxPlaintextBytes];
        var packet = Seal(sender, VoiceDatagramCipher.Pong, 9);

        Assert.False(wrongKey.TryOpen(packet, plaintext, out _, out _));
        Assert.False(otherSession.TryOpen(packet, plaintext, out _, out _));
        var tampered = (byte[])packet.Clone();
        // Flipping a single bit of the sealed bytes must be enough to make opening fail.
        tampered[^17] ^= 1;
        Assert.False(receiver.TryOpen(tampered, plaintext, out _, out _));
        // The untouched packet still opens after the tampered copy was refused. Opening the same
        // packet again is refused as a replay.
        Assert.True(receiver.TryOpen(packet, plaintext, out _, out _));
        Assert.False(receiver.TryOpen(packet, plaintext, out _, out _));
    }
}
