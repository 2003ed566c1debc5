/*
 * Keeps a jitter buffer and a stereo Opus decoder for each remote voice stream, keyed by sender
 * and optional stream ID, all guarded by one lock. Queue checks the sender's preference and
 * buffers the packet. Each MixNextFrame call takes one slot from every stream, decodes or recovers
 * it, applies member volume, normalization, master volume and balance, then sums and clamps the
 * results into one 20 ms interleaved 16-bit stereo frame. A null result means no stream yielded a
 * slot, and only then are streams idle for over five seconds dropped.
 */
using TorveLia.Protocol.V1;

namespace TorveLia.Client.Core.Audio;

public sealed class VoiceFrameMixer
{
    public const int OutputChannels = 2;
    /// <summary>
    /// 960 samples × 2 channels × 2 bytes = 3840 bytes per mixed frame.
    /// </summary>
    public const int OutputBytesPerFrame =
        OpusVoiceEncoder.FrameSamples * OutputChannels * sizeof(short);

    private readonly Dictionary<string, RemoteVoiceStream> _streams = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    public double MasterVolume { get; set; } = 1d;

    public bool Queue(VoiceFrame frame, MemberAudioPreference preference)
    {
        ArgumentNullException.ThrowIfNull(frame);
        MemberAudioPreference validPreference = preference.Validate();
        // This keeps one member's settings from being stored on another sender's stream.
        if (!string.Equals(frame.SenderId, validPreference.MemberId, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The preference must belong to the frame sender.",
                nameof(preference));
        }

        lock (_gate)
        {
            // A multistream sender may contribute two independent voices. Each
            // one has its own timestamped sequence and therefore its own buffer.
            string streamKey = frame.StreamId is null
                ? frame.SenderId
                : frame.SenderId + ":" + frame.StreamId;
            if (!_streams.TryGetValue(streamKey, out RemoteVoiceStream? stream))
            {
                // A new key gets a fresh buffer and decoder, so decoder history never mixes two
                // streams.
                _streams.Add(streamKey, stream = new RemoteVoiceStream());
            }

            stream.Preference = validPreference;
            stream.LastPacketAt = DateTimeOffset.UtcNow;
            // False means the buffer refused the packet: a duplicate, a sequence already played,
            // an invalid sequence or length, or a full buffer.
            return stream.Buffer.Enqueue(frame.Sequence, frame.OpusData);
        }
    }

    public void UpdatePreference(MemberAudioPreference preference)
    {
        MemberAudioPreference validated = preference.Validate();
        lock (_gate)
        {
            foreach (RemoteVoiceStream stream in _streams.Values.Where(stream =>
                stream.Preference.MemberId == validated.MemberId))
            {
                stream.Preference = validated;
            }
        }
    }

    public byte[]? MixNextFrame()
    {
        lock (_gate)
        {
            int[] left = new int[OpusVoiceEncoder.FrameSamples];
            int[] right = new int[OpusVoiceEncoder.FrameSamples];
            bool producedAudio = false;
            foreach (RemoteVoiceStream stream in _streams.Values)
            {
                // A true result with a null packet marks a gap inside the timeline, which is
                // recovered below.
                if (!stream.Buffer.TryDequeue(out byte[]? packet, out byte[]? recoveryPacket))
                {
                    continue;
                }

                // This is set before the mute and decode checks, so a muted or undecodable slot
                // still yields a silent frame and keeps streams from being pruned.
                producedAudio = true;
                if (stream.Preference.IsPersonallyMuted || stream.Preference.VolumePercent == 0)
                {
                    // The packet is consumed so muting cannot create an unbounded backlog.
                    continue;
                }

                short[] decoded;
                try
                {
                    // Present packets run through the normal decoder. A missing
                    // packet is rebuilt from the next packet's in-band data, or
                    // concealed when that is unavailable.
                    decoded = packet is null
                        ? stream.Decoder.RecoverFrame(recoveryPacket)
                        : stream.Decoder.Decode(packet);
                }
                catch (Exception error) when (error is ArgumentException or InvalidOperationException)
                {
                    // Ignore a malformed remote packet rather than disrupting the call.
                    continue;
                }

                // For example, volume 150 with normalization off and MasterVolume 1 gives a gain
                // of 1.5 × 1 × 1 = 1.5.
                double normalization = stream.Preference.NormalizeVolume
                    ? NormalizationGain(decoded)
                    : 1d;
                // MasterVolume is the whole-call setting; its default of 1 leaves
                // the mix untouched.
                double volume = stream.Preference.VolumePercent / 100d * normalization * Math.Clamp(MasterVolume, 0d, 2d);
                // Balance attenuates only the side that faces away. It is applied
                // at mix time so changing the slider moves the sound in one packet
                // rather than waiting out the jitter buffer. Centre is unity gain
                // on both sides (no change).
                double balance = stream.Preference.BalancePercent / 100d;
                // Balance 40 gives 0.4, so the left gain is volume × 0.6 and the right stays at
                // volume; −100 silences the right side entirely.
                double leftGain = volume * (balance > 0 ? 1d - balance : 1d);
                double rightGain = volume * (balance < 0 ? 1d + balance : 1d);
                // Decoded samples are interleaved left/right pairs, so half the length is the
                // frame count, capped at 960.
                for (int index = 0; index < Math.Min(decoded.Length / 2, left.Length); index++)
                {
                    left[index] += (int)Math.Round(decoded[index * 2] * leftGain);
                    right[index] += (int)Math.Round(decoded[index * 2 + 1] * rightGain);
                }
            }

            if (!producedAudio)
            {
                RemoveInactiveStreams();
                return null;
            }

            var output = new byte[OutputBytesPerFrame];
            for (int index = 0; index < left.Length; index++)
            {
                // Each stereo frame takes 4 bytes; a sum of 50000 is clamped to 32767.
                WriteInt16(output, index * 4, Math.Clamp(left[index], short.MinValue, short.MaxValue));
                WriteInt16(output, index * 4 + 2, Math.Clamp(right[index], short.MinValue, short.MaxValue));
            }

            return output;
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            _streams.Clear();
        }
    }

    private void RemoveInactiveStreams()
    {
        DateTimeOffset cutoff = DateTimeOffset.UtcNow.AddSeconds(-5);
        foreach (string staleSender in _streams
            .Where(pair => pair.Value.LastPacketAt < cutoff)
            .Select(pair => pair.Key)
            .ToArray())
        {
            _streams.Remove(staleSender);
        }
    }

    private static double NormalizationGain(short[] pcm)
    {
        if (pcm.Length == 0)
        {
            return 1d;
        }

        double meanSquare = pcm.Average(sample => (double)sample * sample);
        if (meanSquare < 1d)
        {
            return 1d;
        }

        // The target RMS is about 5898; a frame with RMS 2949 gets gain 2.0, one with 11796 gets
        // 0.5, and anything beyond is held in that range.
        const double targetRms = 0.18d * short.MaxValue;
        return Math.Clamp(targetRms / Math.Sqrt(meanSquare), 0.5d, 2.0d);
    }

    private static void WriteInt16(byte[] output, int offset, int value)
    {
        // Low byte first writes little-endian samples independent of the platform.
        var sample = (short)value;
        output[offset] = (byte)sample;
        output[offset + 1] = (byte)(sample >> 8);
    }

    private sealed class RemoteVoiceStream
    {
        /// <summary>
        /// Playback starts after 3 buffered frames (60 ms), and the buffer holds at most 50 (one
        /// second).
        /// </summary>
        public VoiceJitterBuffer Buffer { get; } = new(3, 50);
        /// <summary>
        /// Stereo output lets every sender, mono or stereo, fit the interleaved mixing loop.
        /// </summary>
        public OpusVoiceDecoder Decoder { get; } = new(OutputChannels);
        public MemberAudioPreference Preference { get; set; } =
            new MemberAudioPreference { MemberId = "unassigned" };
        public DateTimeOffset LastPacketAt { get; set; } = DateTimeOffset.UtcNow;
    }
}
