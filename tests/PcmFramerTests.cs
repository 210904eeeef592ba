/*
 * Tests of PcmFramer, which every captured block passes through on its way to an audio_frame.
 */
using System.Buffers.Binary;
using NAudio.Wave;

public class PcmFramerTests
{
    private static List<short[]> Frame(WaveFormat format, params byte[][] blocks)
    {
        var frames = new List<short[]>();
        var framer = new PcmFramer(format, pcm => frames.Add(Enumerable.Range(0, pcm.Length / 2).Select(i => BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(i * 2))).ToArray()));
        foreach (var block in blocks) framer.AddSamples(block);
        return frames;
    }

    private static byte[] Pcm16(IEnumerable<short> samples) => samples.SelectMany(BitConverter.GetBytes).ToArray();

    [Fact]
    public void AveragesChannelsAndHandsOnEachFullFrameOnceAt48kHz()
    {
        // Left cycles 0, 900, 2,100 and right stays at -200, so each three inputs average to 400.
        var stereo = Pcm16(Enumerable.Range(0, 4_800).SelectMany(i => new short[] { (short)(i % 3 == 0 ? 0 : i % 3 == 1 ? 900 : 2_100), -200 }));
        var format = new WaveFormat(48_000, 16, 2);

        Assert.Empty(Frame(format, stereo[..^4]));
        var frame = Assert.Single(Frame(format, stereo[..^4], stereo[^4..]));
        Assert.Equal(1_600, frame.Length);
        Assert.All(frame, sample => Assert.Equal(400, sample));
    }

    [Fact]
    public void SplitsAnInputBetweenTwoOutputsAt44_1kHz()
    {
        // The third input carries 16,000 units of weight: 12,100 fill the first output's 44,100
        // and 3,900 go to the second.
        var samples = new short[4_410];
        samples[2] = 4_410;

        var frame = Assert.Single(Frame(new WaveFormat(44_100, 16, 1), Pcm16(samples)));
        Assert.Equal(new short[] { 1_210, 390, 0 }, frame[..3]);
    }

    [Theory]
    [InlineData(WaveFormatEncoding.Pcm, 16, new byte[] { 0x00, 0x80 }, -32_768)]
    [InlineData(WaveFormatEncoding.Pcm, 24, new byte[] { 0x00, 0x00, 0xC0 }, -16_384)]
    [InlineData(WaveFormatEncoding.Pcm, 32, new byte[] { 0x00, 0x00, 0x00, 0x40 }, 16_384)]
    [InlineData(WaveFormatEncoding.IeeeFloat, 32, new byte[] { 0x00, 0x00, 0x80, 0x3F }, 32_767)]
    // Negative infinity counts as silence rather than being clamped to full scale.
    [InlineData(WaveFormatEncoding.IeeeFloat, 32, new byte[] { 0x00, 0x00, 0x80, 0xFF }, 0)]
    public void ScalesEachSampleFormat(WaveFormatEncoding encoding, int bits, byte[] sample, short expected)
    {
        // 16 kHz mono, so each input sample becomes one output sample.
        var format = WaveFormat.CreateCustomFormat(encoding, 16_000, 1, 16_000 * sample.Length, sample.Length, bits);
        var block = Enumerable.Repeat(sample, 1_600).SelectMany(bytes => bytes).ToArray();

        Assert.All(Assert.Single(Frame(format, block)), value => Assert.Equal(expected, value));
    }

    [Fact]
    public void RefusesUnsupportedFormats()
    {
        Assert.Throws<NotSupportedException>(() => new PcmFramer(new WaveFormat(16_000, 8, 1), _ => { }));
        Assert.Throws<NotSupportedException>(() => new PcmFramer(WaveFormat.CreateCustomFormat(WaveFormatEncoding.IeeeFloat, 16_000, 1, 128_000, 8, 64), _ => { }));
        Assert.Throws<NotSupportedException>(() => new PcmFramer(WaveFormat.CreateALawFormat(8_000, 1), _ => { }));
        // BlockAlign of 6 for two 16-bit channels would slice samples at the wrong stride.
        Assert.Throws<NotSupportedException>(() => new PcmFramer(WaveFormat.CreateCustomFormat(WaveFormatEncoding.Pcm, 48_000, 2, 288_000, 6, 16), _ => { }));
    }
}
