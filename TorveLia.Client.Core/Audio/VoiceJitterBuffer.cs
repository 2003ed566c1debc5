namespace TorveLia.Client.Core.Audio;

public sealed class VoiceJitterBuffer
{
    private readonly SortedDictionary<long, byte[]> _packets = [];
    private readonly int _targetFrames;
    private readonly int _maximumFrames;
    private long? _nextSequence;
    private bool _started;

    public VoiceJitterBuffer(int targetFrames = 3, int maximumFrames = 50)
    {
        if (targetFrames is < 1 or > 25)
        {
            throw new ArgumentOutOfRangeException(nameof(targetFrames));
        }

        // The maximum must be at least the target, otherwise playback could never start.
        if (maximumFrames < targetFrames || maximumFrames > 250)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumFrames));
        }

        _targetFrames = targetFrames;
        _maximumFrames = maximumFrames;
    }

    public int Count => _packets.Count;

    public bool Enqueue(long sequence, byte[] packet)
    {
        ArgumentNullException.ThrowIfNull(packet);
        // Sequences must be non-negative and packets 1 to 1000 bytes; rejected packets return
        // false without throwing.
        if (sequence < 0 || packet.Length is < 1 or > 1000)
        {
            return false;
        }

        // Once audio has been consumed, older packets are too late to play.
        if (_started && _nextSequence is long expected && sequence < expected)
        {
            return false;
        }

        // Before playback starts, the stream origin is the lowest sequence
        // seen, so out-of-order packets remain sorted instead of becoming the
        // start of the receiver timeline merely by arriving first.
        if (_packets.ContainsKey(sequence) || _packets.Count >= _maximumFrames)
        {
            return false;
        }

        // Stores a copy, so a caller may reuse its array afterwards.
        _packets.Add(sequence, [.. packet]);
        if (!_started && (_nextSequence is null || sequence < _nextSequence.Value))
        {
            _nextSequence = sequence;
        }
        // Playback begins once the target count is buffered; until then TryDequeue returns false.
        if (!_started && _packets.Count >= _targetFrames)
        {
            _started = true;
        }

        return true;
    }

    public bool TryDequeue(out byte[]? packet)
    {
        return TryDequeue(out packet, out _);
    }

    /// <summary>
    /// When <paramref name="packet"/> is null, <paramref name="recoveryPacket"/>
    /// contains the next buffered packet, if any, so the decoder can reconstruct
    /// the missing frame from in-band data rather than only concealing it.
    /// </summary>
    public bool TryDequeue(out byte[]? packet, out byte[]? recoveryPacket)
    {
        packet = null;
        recoveryPacket = null;
        if (!_started || _nextSequence is null)
        {
            return false;
        }

        long sequence = _nextSequence.Value;
        // The sequence advances even when its packet is missing, so later packets keep their
        // timeline.
        _nextSequence = sequence + 1;
        if (_packets.Remove(sequence, out packet))
        {
            return true;
        }

        // A jitter-buffer underrun is allowed as a concealable frame.
        // Preserve the timeline so following packets continue in order.
        if (_packets.Count > 0)
        {
            // Only the immediately following sequence can carry FEC for this gap; otherwise
            // recoveryPacket stays null and the frame is concealed.
            _packets.TryGetValue(sequence + 1, out recoveryPacket);
            return true;
        }

        // The stream ended; preroll the next call rather than emitting a
        // permanent stream of concealment after the final real packet.
        _started = false;
        _nextSequence = null;
        return false;
    }

    public void Reset()
    {
        _packets.Clear();
        _nextSequence = null;
        _started = false;
    }
}
