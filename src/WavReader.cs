/*
 * Reads a RIFF/WAVE file held in memory into mono float samples in -1..1. PCM at 8, 16, 24 and
 * 32 bits and IEEE float at 32 bits are read; stereo and wider files are mixed down to mono by
 * averaging the channels. Anything else is refused with a short reason for the log.
 */
using System;

namespace ParanoiaMod
{
    internal static class WavReader
    {
        /// <summary>
        /// Stops at the first data chunk, so a fmt chunk placed after it is never read and the file
        /// is refused as having no fmt chunk. On failure mono is null, though rate may keep a value
        /// already read.
        /// </summary>
        public static bool TryRead(byte[] b, out float[] mono, out int rate, out string why)
        {
            mono = null;
            rate = 0;
            why = null;
            if (b == null || b.Length < 12 || Tag(b, 0) != "RIFF" || Tag(b, 8) != "WAVE")
            {
                why = "not a RIFF/WAVE file";
                return false;
            }

            int format = 0, channels = 0, bits = 0, dataAt = -1, dataLen = 0;
            for (int p = 12; p + 8 <= b.Length;)
            {
                string id = Tag(b, p);
                int len = BitConverter.ToInt32(b, p + 4);
                int body = p + 8;
                // A length too large for a signed int reads as negative and ends the walk; the
                // checks below then report what was not found.
                if (len < 0) break;
                if (id == "fmt " && len >= 16 && body + 16 <= b.Length)
                {
                    format = BitConverter.ToUInt16(b, body);
                    channels = BitConverter.ToUInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToUInt16(b, body + 14);
                    // WAVE_FORMAT_EXTENSIBLE keeps the real format in its sub-format GUID.
                    if (format == 0xFFFE && len >= 26 && body + 26 <= b.Length) format = BitConverter.ToUInt16(b, body + 24);
                }
                else if (id == "data")
                {
                    dataAt = body;
                    // A data chunk longer than the bytes present is cut to what the buffer holds,
                    // so a truncated file still reads.
                    dataLen = Math.Min(len, b.Length - body);
                    break;
                }
                // Chunk bodies are padded to an even length: a 5-byte chunk at 12 has its body at
                // 20, and the next chunk starts at 26.
                p = body + len + (len & 1);
            }

            if (channels <= 0 || rate <= 0) { why = "no fmt chunk"; return false; }
            if (dataAt < 0) { why = "no data chunk"; return false; }
            bool pcm = format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
            bool ieee = format == 3 && bits == 32;
            if (!pcm && !ieee) { why = "unsupported format " + format + " with " + bits + " bits"; return false; }

            int width = bits / 8;
            // A trailing partial frame is dropped: 10 bytes of 16-bit stereo make 4-byte frames,
            // so 2 frames are read and 2 bytes are left over.
            int frames = dataLen / (width * channels);
            if (frames == 0) { why = "empty data chunk"; return false; }
            mono = new float[frames];
            for (int f = 0; f < frames; f++)
            {
                float sum = 0f;
                for (int c = 0; c < channels; c++)
                    sum += Sample(b, dataAt + (f * channels + c) * width, bits, ieee);
                mono[f] = sum / channels;
            }
            return true;
        }

        private static float Sample(byte[] b, int at, int bits, bool ieee)
        {
            if (ieee) return BitConverter.ToSingle(b, at);
            switch (bits)
            {
                // 8-bit PCM is unsigned around 128: byte 0 gives -1, 128 gives 0 and 255 gives
                // 127/128.
                case 8: return (b[at] - 128) / 128f;
                case 16: return BitConverter.ToInt16(b, at) / 32768f;
                // The sbyte cast carries the top byte's sign: bytes 00 00 80 make -8388608, which
                // gives -1.
                case 24: return ((b[at] | (b[at + 1] << 8) | ((sbyte)b[at + 2] << 16))) / 8388608f;
                default: return BitConverter.ToInt32(b, at) / 2147483648f;
            }
        }

        private static string Tag(byte[] b, int at)
        {
            // With fewer than four bytes left the tag is empty and so matches no chunk id.
            return at + 4 <= b.Length ? System.Text.Encoding.ASCII.GetString(b, at, 4) : "";
        }
    }
}
