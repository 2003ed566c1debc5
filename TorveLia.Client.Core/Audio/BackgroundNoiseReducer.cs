/*
 * Filters interleaved microphone samples in place: a per-channel high-pass, then a gain that sinks
 * toward a floor after quiet buffers and recovers when the level returns. Filter state, gain and
 * hold carry across calls, so successive buffers are treated as one continuing stream.
 */
namespace TorveLia.Client.Core.Audio;

public sealed class BackgroundNoiseReducer
{
    private readonly double[] _previousInput;
    private readonly double[] _previousOutput;
    private int _channels;
    private double _gain = 1;
    private int _hold;

    public BackgroundNoiseReducer(int channels)
    {
        _channels = channels;
        _previousInput = new double[_channels];
        _previousOutput = new double[_channels];
    }

    /// <summary>
    /// Strength 0 bypasses and resets; 1 is light; any other value uses the aggressive floor and
    /// target. A sample's channel is its index modulo the channel count.
    /// </summary>
    public void Process(short[] samples, int strength)
    {
        if (strength == 0)
        {
            Reset();
            return;
        }
        var energy = 0d;
        for (var index = 0; index < samples.Length; index++)
        {
            var channel = index % _channels;
            var input = (double)samples[index];
            // A one-pole high-pass removes room rumble while preserving ordinary speech.
            var output = 0.989636 * (_previousOutput[channel] + input - _previousInput[channel]);
            _previousInput[channel] = input;
            _previousOutput[channel] = output;
            samples[index] = (short)Math.Clamp(Math.Round(output), short.MinValue, short.MaxValue);
            energy += output * output;
        }
        // Light reduces steady hiss in noticeable quiet gaps; aggressive uses a deliberate gate.
        var rms = Math.Sqrt(energy / Math.Max(1, samples.Length));
        var floorRms = strength == 1 ? 100d : 300d;
        // A loud buffer keeps full gain through later quiet ones: at strength 1, rms 150 sets hold
        // to 10, and the tenth following buffer below 100 drops the target to 0.1.
        if (rms >= floorRms)
            _hold = 10;
        else if (_hold > 0)
            _hold--;
        var target = _hold > 0 ? 1d : strength == 1 ? 0.1d : 0.02d;
        for (var index = 0; index < samples.Length; index++)
        {
            if (index % _channels == 0)
                _gain += (target - _gain) * (target > _gain ? 0.02d : 0.0008d);
            samples[index] = (short)Math.Clamp(Math.Round(samples[index] * _gain), short.MinValue, short.MaxValue);
        }
    }

    public void Reset()
    {
        Array.Clear(_previousInput);
        Array.Clear(_previousOutput);
        _gain = 1;
        _hold = 0;
    }
}
