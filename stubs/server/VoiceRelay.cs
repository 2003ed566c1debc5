// Stand-in for the TorveLia chat server: the encrypted UDP voice relay on 127.0.0.1. Each hub
// connection that opens voice gets one datagram session; the relay learns its address from its
// probes and seals a copy of each media frame for the channel's other sessions; a podcast studio
// that is recording keeps it too.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using TorveLia.Client.Core.Connection;
using TorveLia.Protocol.V1;

namespace TorveLia.Stubs.Server;

public sealed class VoiceSession {
    public VoiceSession(string connectionId, VoiceSource source) {
        ConnectionId = connectionId;
        Source = source;
        Inbound = new(Id, ToServer);
        Outbound = new(Id, ToClient);
    }

    public Guid Id { get; } = Guid.NewGuid();
    public string ConnectionId { get; }
    public VoiceSource Source { get; }
    public byte[] ToServer { get; } = RandomNumberGenerator.GetBytes(32);
    public byte[] ToClient { get; } = RandomNumberGenerator.GetBytes(32);
    /// <summary>Opens what the client sealed with ToServer.</summary>
    public VoiceDatagramCipher Inbound { get; }
    /// <summary>Seals what the client opens with ToClient.</summary>
    public VoiceDatagramCipher Outbound { get; }
    public IPEndPoint? Address { get; set; }
    /// <summary>The highest widened sequence seen, from which the next 16-bit one is widened.</summary>
    public long? Sequence { get; set; }
}

public sealed class VoiceRelay(ChatState state, IConfiguration configuration) : BackgroundService {
    readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, configuration.GetValue("Voice:RelayPort", 0)));
    readonly Dictionary<Guid, VoiceSession> _sessions = [];
    uint _lastSource;

    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    /// <summary>
    /// Opens a session for a connection that has joined the channel, replacing its earlier one,
    /// and answers the other live sources of that channel. Callers hold the state lock.
    /// </summary>
    public (DatagramVoiceAnswer Answer, VoiceSource Source) Open(string connectionId, string channelId) {
        foreach (var ended in _sessions.Values.Where(s => s.ConnectionId == connectionId || !IsLive(s)).ToList()) {
            _sessions.Remove(ended.Id);
        }
        var account = state.AccountOfConnection(connectionId)!;
        // Each session is its own stream, so two devices of one member mix as two voices.
        var source = new VoiceSource(channelId, account.Id, ++_lastSource, ChatState.NewId());
        var session = new VoiceSession(connectionId, source);
        var others = _sessions.Values.Where(s => s.Source.ChannelId == channelId).Select(s => s.Source).ToList();
        _sessions[session.Id] = session;
        return (new DatagramVoiceAnswer(session.Id, Port, session.ToServer, session.ToClient, others), source);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
        var plaintext = new byte[VoiceDatagramCipher.MaxPlaintextBytes];
        var relayed = new byte[VoiceDatagramCipher.MaxPlaintextBytes];
        var packet = new byte[VoiceDatagramCipher.MaxPacketBytes];
        while (!stoppingToken.IsCancellationRequested) {
            UdpReceiveResult received;
            try { received = await _udp.ReceiveAsync(stoppingToken); }
            catch (OperationCanceledException) { return; }
            catch (SocketException) { continue; } // A recipient that went away answers with an ICMP error.
            List<(byte[] Datagram, IPEndPoint To)> sends = [];
            lock (state) {
                // What does not open under a live session's key is dropped.
                if (!VoiceDatagramCipher.TryReadSession(received.Buffer, out var id)
                    || !_sessions.TryGetValue(id, out var sender) || !IsLive(sender)
                    || !sender.Inbound.TryOpen(received.Buffer, plaintext, out var length, out _)) continue;
                if (length == 1 && plaintext[0] == VoiceDatagramCipher.Probe) {
                    sender.Address = received.RemoteEndPoint;
                    var written = sender.Outbound.Seal([VoiceDatagramCipher.Pong], packet);
                    sends.Add((packet[..written], sender.Address));
                } else if (plaintext[0] == VoiceDatagramCipher.Media && length > VoiceDatagramCipher.MediaHeaderBytes
                    && length - VoiceDatagramCipher.MediaHeaderBytes <= VoiceDatagramCipher.MaxOpusBytes) {
                    // The sender's source field is ignored: the relay stamps the one it gave the
                    // session and widens the 16-bit sequence around the highest one seen.
                    var sequence = BinaryPrimitives.ReadUInt16BigEndian(plaintext.AsSpan(5));
                    var wide = sender.Sequence is { } highest ? highest + (short)(sequence - (ushort)highest) : sequence;
                    sender.Sequence = Math.Max(wide, sender.Sequence ?? wide);
                    var opus = plaintext.AsSpan(VoiceDatagramCipher.MediaHeaderBytes, length - VoiceDatagramCipher.MediaHeaderBytes);
                    if (state.Studios.TryGetValue(sender.Source.ChannelId, out var studio)) studio.Capture(sender.Source.MemberId, wide, opus);
                    relayed[0] = VoiceDatagramCipher.Media;
                    BinaryPrimitives.WriteUInt32BigEndian(relayed.AsSpan(1), sender.Source.SourceId);
                    BinaryPrimitives.WriteInt64BigEndian(relayed.AsSpan(5), wide);
                    opus.CopyTo(relayed.AsSpan(VoiceDatagramCipher.RelayedHeaderBytes));
                    var relayedLength = VoiceDatagramCipher.RelayedHeaderBytes + opus.Length;
                    foreach (var recipient in _sessions.Values.Where(s => s != sender && s.Address is not null
                        && s.Source.ChannelId == sender.Source.ChannelId && IsLive(s))) {
                        var written = recipient.Outbound.Seal(relayed.AsSpan(0, relayedLength), packet);
                        sends.Add((packet[..written], recipient.Address!));
                    }
                }
            }
            foreach (var (datagram, to) in sends) {
                try { await _udp.SendAsync(datagram, to, stoppingToken); }
                catch (SocketException) { }
            }
        }
    }

    /// <summary>
    /// A session lasts while its connection is signed in and joined to the session's channel, so
    /// joining elsewhere, a boot, signing out and disconnecting all end it.
    /// </summary>
    bool IsLive(VoiceSession session) =>
        state.Joined.GetValueOrDefault(session.ConnectionId) == session.Source.ChannelId
        && state.AccountOfConnection(session.ConnectionId) is not null;

    public override void Dispose() {
        _udp.Dispose();
        base.Dispose();
    }
}
