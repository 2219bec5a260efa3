/*
 * Tests WavReader.TryRead on WAV bytes built in memory. 16-bit stereo is mixed to mono by
 * averaging each frame, and 8-bit mono is centred on 128. A bad header or an unsupported sample
 * format is refused, with a reason and no samples. Wav is also used by PhantomSoundTests to write
 * a sound file.
 */
using System;
using System.IO;
using ParanoiaMod;
using Xunit;

public class WavReaderTests
{
    /// <summary>
    /// Builds a minimal WAV: a RIFF header whose size is 36 plus the data length, a 16-byte fmt
    /// chunk and one data chunk. Byte rate is rate × channels × bytes per sample and block align is
    /// channels × bytes per sample; 22050 Hz 16-bit stereo gives 88200 and 4.
    /// </summary>
    internal static byte[] Wav(int format, int channels, int rate, int bits, byte[] data)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write("RIFF".ToCharArray()); w.Write(36 + data.Length); w.Write("WAVE".ToCharArray());
        w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)format); w.Write((short)channels);
        w.Write(rate); w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write((short)bits);
        w.Write("data".ToCharArray()); w.Write(data.Length); w.Write(data);
        return ms.ToArray();
    }

    [Fact]
    public void Stereo16BitIsMixedToMono()
    {
        var d = new MemoryStream();
        var w = new BinaryWriter(d);
        w.Write((short)16384); w.Write((short)0);       // frame 1: 0.5 and 0 -> 0.25
        w.Write((short)-32768); w.Write((short)-32768); // frame 2: -1 and -1 -> -1
        Assert.True(WavReader.TryRead(Wav(1, 2, 22050, 16, d.ToArray()), out float[] mono, out int rate, out _));
        Assert.Equal(22050, rate);
        Assert.Equal(new[] { 0.25f, -1f }, mono);
    }

    [Fact]
    public void Mono8BitIsCentredOn128()
    {
        Assert.True(WavReader.TryRead(Wav(1, 1, 8000, 8, new byte[] { 128, 0, 192 }), out float[] mono, out int rate, out _));
        Assert.Equal(8000, rate);
        // Each byte maps to (b − 128) / 128, so 128 gives 0, 0 gives −1 and 192 gives 0.5.
        Assert.Equal(new[] { 0f, -1f, 0.5f }, mono);
    }

    [Fact]
    public void BadHeaderIsRefusedWithAReason()
    {
        byte[] b = Wav(1, 1, 8000, 16, new byte[4]);
        // Overwriting the first byte breaks the RIFF tag.
        b[0] = (byte)'X';
        Assert.False(WavReader.TryRead(b, out float[] mono, out _, out string why));
        Assert.Null(mono);
        Assert.False(string.IsNullOrEmpty(why));
        // An unsupported sample format is refused too.
        Assert.False(WavReader.TryRead(Wav(2, 1, 8000, 4, new byte[4]), out _, out _, out why));
    }
}
