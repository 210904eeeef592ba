/*
 * Converts captured blocks of 16-, 24- or 32-bit integer or 32-bit float PCM into 16 kHz mono
 * 16-bit little-endian frames of 3,200 bytes, which is 1,600 samples or 100 ms. The channels of
 * each block are averaged, resampled by area averaging and stored in the current frame. Each full
 * frame goes to the callback.
 */
using System.Buffers.Binary;
using NAudio.Wave;

internal sealed class PcmFramer
{
    public const int SampleRate = 16_000;
    private const int FrameBytes = 3_200;
    private readonly WaveFormat format;
    private readonly Action<byte[]> onFrame;
    private readonly int bytesPerSample;
    private int frameOffset;
    private int phase;
    private double weightedSum;
    private byte[] frame = new byte[FrameBytes];

    public PcmFramer(WaveFormat format, Action<byte[]> onFrame)
    {
        var supported = format.Encoding switch
        {
            WaveFormatEncoding.Pcm => format.BitsPerSample is 16 or 24 or 32,
            WaveFormatEncoding.IeeeFloat => format.BitsPerSample == 32,
            _ => false
        };
        bytesPerSample = format.BitsPerSample / 8;
        // BlockAlign must equal channels times sample width, because AddSamples slices each
        // channel at that fixed stride.
        if (!supported || format.SampleRate <= 0 || format.Channels <= 0 || format.BlockAlign != format.Channels * bytesPerSample)
        {
            throw new NotSupportedException("Unsupported Windows audio format.");
        }
        this.format = format;
        this.onFrame = onFrame;
    }

    public void AddSamples(ReadOnlySpan<byte> bytes)
    {
        for (var offset = 0; offset + format.BlockAlign <= bytes.Length; offset += format.BlockAlign)
        {
            var mixed = 0d;
            for (var channel = 0; channel < format.Channels; channel++)
            {
                mixed += ReadSample(bytes.Slice(offset + channel * bytesPerSample, bytesPerSample));
            }
            Resample(mixed / format.Channels);
        }
    }

    private double ReadSample(ReadOnlySpan<byte> bytes)
    {
        if (format.Encoding == WaveFormatEncoding.IeeeFloat)
        {
            var value = BinaryPrimitives.ReadSingleLittleEndian(bytes);
            // NaN or infinite samples count as silence.
            return float.IsFinite(value) ? value : 0f;
        }

        // For 24-bit samples the top byte is cast to sbyte, so the value is sign-extended. Each
        // format is scaled to the range -1 to just under 1.
        return bytesPerSample switch
        {
            2 => BinaryPrimitives.ReadInt16LittleEndian(bytes) / 32_768d,
            3 => (bytes[0] | bytes[1] << 8 | (sbyte)bytes[2] << 16) / 8_388_608d,
            _ => BinaryPrimitives.ReadInt32LittleEndian(bytes) / 2_147_483_648d
        };
    }

    private void Resample(double sample)
    {
        // Each input sample carries 16,000 units of weight, and each output sample needs the input
        // rate's worth. At 48 kHz three inputs fill 48,000 units, so one output is their mean. At
        // 44.1 kHz, step can split one input between two outputs.
        var remaining = SampleRate;
        while (remaining > 0)
        {
            var step = Math.Min(remaining, format.SampleRate - phase);
            weightedSum += sample * step;
            phase += step;
            remaining -= step;
            if (phase != format.SampleRate) continue;

            // Dividing by the input rate turns the weighted sum back into a mean. Clamping keeps a
            // full-scale positive sample at 32,767.
            var scaled = Math.Clamp(weightedSum / format.SampleRate * 32_768d, -32_768d, 32_767d);
            BinaryPrimitives.WriteInt16LittleEndian(frame.AsSpan(frameOffset), (short)Math.Round(scaled));
            frameOffset += 2;
            phase = 0;
            weightedSum = 0d;
            if (frameOffset == FrameBytes)
            {
                onFrame(frame);
                // A new array is needed because the callback's packet still references the frame
                // just handed off.
                frame = new byte[FrameBytes];
                frameOffset = 0;
            }
        }
    }
}
