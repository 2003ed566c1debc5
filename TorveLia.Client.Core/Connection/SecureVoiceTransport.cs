using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using TorveLia.Client.Core.Audio;
using TorveLia.Protocol.V1;

namespace TorveLia.Client.Core.Connection;

/// <summary>Receives authenticated Opus media over one channel's short-lived UDP relay.</summary>
public sealed class SecureVoiceTransport : IDisposable
{
    private readonly string _channelId;
    private readonly ConcurrentDictionary<uint, VoiceSource> _sources = new();
    private readonly TaskCompletionSource _connected = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();
    private UdpClient? _udp;
    private VoiceDatagramCipher? _outbound;
    private VoiceDatagramCipher? _inbound;
    private long _lastPong;
    private long _receivedDatagrams, _rejectedDatagrams, _receivedMedia, _unknownSources;
    private long? _firstSequence;
    private volatile bool _disposed;
    private volatile bool _ready;

    /// <summary>Initializes a secure receiver for one already-authorized voice channel.</summary>
    public SecureVoiceTransport(string channelId) => _channelId = channelId;

    /// <summary>Returns aggregate receive outcomes without exposing addresses, peer identity, media payloads, or key material.</summary>
    public (long Received, long Rejected, long Media, long UnknownSources) ReceiveCounters =>
        (Interlocked.Read(ref _receivedDatagrams), Interlocked.Read(ref _rejectedDatagrams), Interlocked.Read(ref _receivedMedia), Interlocked.Read(ref _unknownSources));

    /// <summary>Occurs when authenticated media arrives for this channel.</summary>
    public event Action<VoiceFrame>? FrameReceived;
    /// <summary>Occurs when liveness or delivery fails without disclosing transport details.</summary>
    public event Action<string>? Failed;

    /// <summary>Indicates whether an authenticated probe reply has been received.</summary>
    public bool IsReady => _ready && !_disposed;

    /// <summary>Replaces the channel's active sources after its authenticated roster changes.</summary>
    public void SetSources(IEnumerable<VoiceSource> sources)
    {
        // Sources for other channels are ignored, and existing entries are upserted, not removed,
        // so a dropped source stays known.
        foreach (var source in sources)
            if (source.ChannelId == _channelId) _sources[source.SourceId] = source;
    }

    /// <summary>Contacts the resolved relay and waits until a per-session probe reaches the matching server key.</summary>
    /// <exception cref="InvalidOperationException">Thrown when the authenticated UDP relay cannot be confirmed.</exception>
    public async Task AcceptAsync(string host, DatagramVoiceAnswer answer, CancellationToken ct)
    {
        // Both directions need 32-byte AES-256 keys; a bad port or key fails before any socket is
        // opened.
        if (answer.Port is < 1 or > 65_535 || answer.ToServer.Length != 32 || answer.ToClient.Length != 32)
            throw new InvalidOperationException("Invalid voice session.");
        var addresses = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
        // IPv4 is preferred, falling back to the first resolved address of any family.
        var address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
            ?? addresses.FirstOrDefault() ?? throw new SocketException((int)SocketError.HostNotFound);
        SetSources(answer.Sources);
        // Socket, ciphers and loops are set up under the gate so a concurrent Dispose cannot leave
        // them half-built or leaked.
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _udp = new UdpClient(address.AddressFamily);
            _udp.Connect(address, answer.Port);
            _outbound = new VoiceDatagramCipher(answer.SessionId, answer.ToServer);
            _inbound = new VoiceDatagramCipher(answer.SessionId, answer.ToClient);
            var token = _stop.Token;
            _ = Task.Run(() => ReceiveAsync(token));
            _ = Task.Run(() => ProbeAsync(token));
        }
        // Waits for the first authenticated pong; after 10 seconds a TimeoutException propagates.
        await _connected.Task.WaitAsync(TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
    }

    private async Task ReceiveAsync(CancellationToken ct)
    {
        try
        {
            // Sized for the relayed media header plus the largest Opus payload.
            var plaintext = new byte[VoiceDatagramCipher.MaxPlaintextBytes];
            var udp = _udp!;
            while (!ct.IsCancellationRequested)
            {
                var packet = await udp.ReceiveAsync(ct).ConfigureAwait(false);
                Interlocked.Increment(ref _receivedDatagrams);
                int length; uint source;
                // Opening runs under the gate because the inbound replay window is mutable and
                // Dispose frees the cipher.
                lock (_gate) { if (_disposed) return; if (!_inbound!.TryOpen(packet.Buffer, plaintext, out length, out _)) { Interlocked.Increment(ref _rejectedDatagrams); continue; } }
                // Only a pong from the matching session key marks the relay ready and resets the
                // liveness timer.
                if (length == 1 && plaintext[0] == VoiceDatagramCipher.Pong)
                {
                    Interlocked.Exchange(ref _lastPong, Stopwatch.GetTimestamp());
                    _ready = true;
                    _connected.TrySetResult();
                }
                else if (length > VoiceDatagramCipher.RelayedHeaderBytes && length <= VoiceDatagramCipher.MaxPlaintextBytes && plaintext[0] == VoiceDatagramCipher.Media)
                {
                    // Relayed media layout: type at 0, source at 1..4, sequence at 5..12, Opus
                    // from 13 onward.
                    source = BinaryPrimitives.ReadUInt32BigEndian(plaintext.AsSpan(1));
                    Interlocked.Increment(ref _receivedMedia);
                    // Media from sources outside the current roster is counted and dropped.
                    if (!_sources.TryGetValue(source, out var known)) { Interlocked.Increment(ref _unknownSources); continue; }
                    if (_disposed) return;
                    var sequence = BinaryPrimitives.ReadInt64BigEndian(plaintext.AsSpan(5));
                    // Negative sequences are dropped; the frame payload is a copy, so reusing the
                    // plaintext buffer is fine.
                    if (sequence >= 0) FrameReceived?.Invoke(new VoiceFrame(_channelId, known.MemberId, sequence, plaintext[VoiceDatagramCipher.RelayedHeaderBytes..length], known.StreamId));
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (ObjectDisposedException) when (ct.IsCancellationRequested) { }
        catch (SocketException) { Fail(); }
    }

    private async Task ProbeAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var last = Interlocked.Read(ref _lastPong);
                // The timeout applies only after the first pong; before that AcceptAsync's own
                // 10-second wait governs.
                if (last != 0 && Stopwatch.GetElapsedTime(last) > TimeSpan.FromSeconds(10)) { Fail(); return; }
                lock (_gate) { if (_disposed) return; SendPacket(new byte[] { VoiceDatagramCipher.Probe }); }
                // Probes go every 250 ms until the first pong, then every 2 seconds as a
                // keepalive.
                await Task.Delay(last == 0 ? 250 : 2_000, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (SocketException) { Fail(); }
    }

    private void Fail()
    {
        // Cancelling under the gate makes Fail run once; later calls and calls after Dispose
        // return early.
        lock (_gate) { if (_disposed || _stop.IsCancellationRequested) return; _ready = false; _stop.Cancel(); }
        // Before connecting, the failure goes to the AcceptAsync waiter; afterwards it is raised
        // as the Failed event.
        if (!_connected.TrySetException(new InvalidOperationException("Encrypted UDP voice could not connect.")))
            Failed?.Invoke("Voice connection lost. Rejoin the channel to retry.");
    }

    /// <summary>Sends one Opus frame as sender media; frames before the socket exists or after Dispose are dropped.</summary>
    public void Send(long sequence, byte[] opusData)
    {
        Span<byte> plaintext = stackalloc byte[VoiceDatagramCipher.MaxPlaintextBytes];
        lock (_gate)
        {
            if (_disposed || _outbound is null) return;
            // The timestamp counts 48 kHz samples from this transport's first frame. The source is
            // left 0 because the relay stamps the one it gave this session.
            _firstSequence ??= sequence;
            var timestamp = (uint)((sequence - _firstSequence.Value) * OpusVoiceEncoder.FrameSamples);
            var length = VoiceDatagramCipher.WriteMedia(plaintext, 0, (ushort)sequence, timestamp, opusData);
            SendPacket(plaintext[..length]);
        }
    }

    private void SendPacket(ReadOnlySpan<byte> plaintext)
    {
        // The stack buffer fits the largest sealed datagram, so callers must stay within
        // MaxPlaintextBytes.
        Span<byte> packet = stackalloc byte[VoiceDatagramCipher.MaxPacketBytes];
        var written = _outbound!.Seal(plaintext, packet);
        _udp!.Send(packet[..written]);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            // Cancelling before disposing the socket lets loops treat the resulting exceptions as
            // a normal stop.
            _stop.Cancel();
            _connected.TrySetCanceled();
            _udp?.Dispose();
            _outbound?.Dispose(); _inbound?.Dispose(); _stop.Dispose();
        }
    }
}

/// <summary>Authenticated AES-GCM datagrams with a per-invite session identifier and 64-packet replay window.</summary>
public sealed class VoiceDatagramCipher : IDisposable
{
    private readonly Guid _sessionId;
    /// <summary>One encoded Opus payload maximum.</summary>
    public const int MaxOpusBytes = 1_000;
    /// <summary>Sender's media header after the UDP session tag: type, source, sequence, and timestamp.</summary>
    public const int MediaHeaderBytes = 11;
    /// <summary>Relayed media header: type, source, and 64-bit sequence.</summary>
    public const int RelayedHeaderBytes = 1 + sizeof(uint) + sizeof(long);
    /// <summary>Maximum authenticated datagram payload before UDP header and AES-GCM tag overhead.</summary>
    public const int MaxPlaintextBytes = RelayedHeaderBytes + MaxOpusBytes;
    /// <summary>
    /// Session header: a 16-byte session GUID followed by an 8-byte big-endian counter.
    /// </summary>
    private const int HeaderBytes = 16 + sizeof(ulong);
    private const int TagBytes = 16;
    /// <summary>Maximum sealed datagram size including the session header and authentication tag.</summary>
    public const int MaxPacketBytes = HeaderBytes + TagBytes + MaxPlaintextBytes;
    /// <summary>Liveness probe sent to the relay.</summary>
    public const byte Probe = 1;
    /// <summary>Acknowledges a matching probe from the server side of the same session.</summary>
    public const byte Pong = 2;
    /// <summary>UDP audio packet type that carries a compact TorveLia media header followed by its Opus data in each datagram.</summary>
    public const byte Media = 3;
    private readonly AesGcm _cipher;
    private ulong _sent, _highest, _seen;
    /// <summary>Initializes both endpoints' authenticated cipher for one invite-bound voice session.</summary>
    public VoiceDatagramCipher(Guid sessionId, byte[] key) { _sessionId = sessionId; _cipher = new AesGcm(key, TagBytes); }
    /// <summary>Reads only the routing identifier from a sufficiently sized packet before that session's cipher opens its payload.</summary>
    public static bool TryReadSession(ReadOnlySpan<byte> packet, out Guid id)
    {
        id = default;
        // A packet needs header, tag and at least one payload byte, e.g. more than 40 bytes and at
        // most 1,053.
        if (packet.Length <= HeaderBytes + TagBytes || packet.Length > MaxPacketBytes) return false;
        // The first 16 bytes hold the session GUID.
        id = new Guid(packet[..16]); return true;
    }
    /// <summary>Opens a datagram, rejecting tampering, a different session, or a counter already seen within the replay window.</summary>
    public bool TryOpen(ReadOnlySpan<byte> packet, Span<byte> plaintext, out int length, out ulong counter)
    {
        length = 0; counter = 0; if (!TryReadSession(packet, out var id) || id != _sessionId) return false;
        // A zero counter is never valid.
        var received = BinaryPrimitives.ReadUInt64BigEndian(packet.Slice(16, 8));
        if (received == 0) return false;
        // Age is how far behind the highest accepted counter this one is; newer counters have age
        // 0.
        var age = received > _highest ? 0UL : _highest - received;
        // Counters 64 or more behind, or already marked seen, are replays and rejected before
        // decryption.
        if (received <= _highest && (age >= 64 || (_seen & (1UL << (int)age)) != 0)) return false;
        var payload = packet.Length - HeaderBytes - TagBytes;
        // The 12-byte nonce is four zero bytes then the 8-byte counter, so each counter must be
        // unique per key.
        Span<byte> nonce = stackalloc byte[12]; nonce.Clear(); packet.Slice(16, 8).CopyTo(nonce[4..]);
        // The session header is associated data, so changing the session or counter fails
        // authentication.
        try { _cipher.Decrypt(nonce, packet.Slice(HeaderBytes, payload), packet[^TagBytes..], plaintext[..payload], packet[..HeaderBytes]); }
        catch (AuthenticationTagMismatchException) { return false; }
        // The window moves only after authentication succeeds, so forged packets cannot advance
        // it; e.g. highest 10, received 13 shifts the bitmap by 3 and sets bit 0.
        if (received > _highest) { var step = received - _highest; _seen = ((step >= 64 ? 0UL : _seen << (int)step) | 1UL); _highest = received; }
        else _seen |= 1UL << (int)age;
        length = payload; counter = received; return true;
    }
    /// <summary>Seals a datagram under the next send counter, the exact inverse of TryOpen, and returns its length.</summary>
    public int Seal(ReadOnlySpan<byte> plaintext, Span<byte> packet)
    {
        // Counters start at 1 and rise by one per packet, so a nonce never repeats under this key.
        var counter = ++_sent;
        _sessionId.TryWriteBytes(packet);
        BinaryPrimitives.WriteUInt64BigEndian(packet.Slice(16, 8), counter);
        Span<byte> nonce = stackalloc byte[12]; nonce.Clear(); packet.Slice(16, 8).CopyTo(nonce[4..]);
        _cipher.Encrypt(nonce, plaintext, packet.Slice(HeaderBytes, plaintext.Length), packet.Slice(HeaderBytes + plaintext.Length, TagBytes), packet[..HeaderBytes]);
        return HeaderBytes + plaintext.Length + TagBytes;
    }
    /// <summary>Writes a compact media packet into a caller-owned buffer before sealing it in place.</summary>
    public static int WriteMedia(Span<byte> buffer, uint source, ushort sequence, uint timestamp, ReadOnlySpan<byte> opus)
    {
        // Sender layout is type, 32-bit source, 16-bit sequence, 32-bit timestamp, then Opus;
        // buffer must hold 11 plus the payload length.
        buffer[0] = Media;
        BinaryPrimitives.WriteUInt32BigEndian(buffer.Slice(1), source);
        BinaryPrimitives.WriteUInt16BigEndian(buffer.Slice(5), sequence);
        BinaryPrimitives.WriteUInt32BigEndian(buffer.Slice(7), timestamp);
        opus.CopyTo(buffer[MediaHeaderBytes..]);
        return MediaHeaderBytes + opus.Length;
    }
    /// <summary>Releases the underlying AES-GCM resources.</summary>
    public void Dispose() => _cipher.Dispose();
}
