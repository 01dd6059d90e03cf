// Reads a track's duration the way the phone's player learns it from the media: the first MPEG audio
// frame header (after any ID3v2 tag) and the byte length, or the frame count of a Xing/Info header.
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net.Http;

namespace Microsoft.Phone.BackgroundAudio
{
    internal static class Mp3Duration
    {
        private static readonly HttpClient Http = new HttpClient();

        // Bitrates in kbit/s by index: MPEG-1 layers I, II, III, then MPEG-2/2.5 layer I and layers II/III.
        private static readonly int[][] Bitrates =
        {
            new[] { 0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448 },
            new[] { 0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384 },
            new[] { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 },
            new[] { 0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256 },
            new[] { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 }
        };

        /// <summary>An absolute http(s) source is fetched; anything else is a path in the isolated store.</summary>
        public static TimeSpan Of(Uri source)
        {
            if (source.IsAbsoluteUri && (source.Scheme == Uri.UriSchemeHttp || source.Scheme == Uri.UriSchemeHttps))
            {
                using (var response = Http.Send(new HttpRequestMessage(HttpMethod.Get, source), HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    using (var stream = response.Content.ReadAsStream())
                        return Read(stream, response.Content.Headers.ContentLength ?? -1);
                }
            }
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var stream = store.OpenFile(source.OriginalString.TrimStart('/'), FileMode.Open, FileAccess.Read))
                return Read(stream, stream.Length);
        }

        /// <summary>
        /// Only MPEG audio frame headers are recognised here, so a track in another format ends in
        /// Error, whereas the phone's player also plays formats such as WMA and AAC.
        /// </summary>
        private static TimeSpan Read(Stream stream, long length)
        {
            byte[] head = ReadBytes(stream, 10);
            long start = 0;
            byte[] buf = head;
            if (head.Length == 10 && head[0] == 'I' && head[1] == 'D' && head[2] == '3')
            {
                start = 10 + ((head[6] << 21) | (head[7] << 14) | (head[8] << 7) | head[9]) + ((head[5] & 0x10) != 0 ? 10 : 0);
                ReadBytes(stream, start - 10);
                buf = new byte[0];
            }
            byte[] rest = ReadBytes(stream, 16384);
            Array.Resize(ref buf, buf.Length + rest.Length);
            Array.Copy(rest, 0, buf, buf.Length - rest.Length, rest.Length);

            for (int i = 0; i + 4 <= buf.Length; i++)
            {
                if (buf[i] != 0xFF || (buf[i + 1] & 0xE0) != 0xE0)
                    continue;
                int version = (buf[i + 1] >> 3) & 3;   // 3 MPEG-1, 2 MPEG-2, 0 MPEG-2.5
                int layer = (buf[i + 1] >> 1) & 3;     // 3 layer I, 2 layer II, 1 layer III
                int bitrateIndex = buf[i + 2] >> 4;
                int rateIndex = (buf[i + 2] >> 2) & 3;
                if (version == 1 || layer == 0 || bitrateIndex == 0 || bitrateIndex == 15 || rateIndex == 3)
                    continue;
                int bitrate = 1000 * Bitrates[version == 3 ? 3 - layer : (layer == 3 ? 3 : 4)][bitrateIndex];
                int sampleRate = new[] { 44100, 48000, 32000 }[rateIndex] >> (version == 3 ? 0 : version == 2 ? 1 : 2);
                int samples = layer == 3 ? 384 : (layer == 1 && version != 3 ? 576 : 1152);
                int padding = (buf[i + 2] >> 1) & 1;
                int frameLength = layer == 3 ? (12 * bitrate / sampleRate + padding) * 4 : samples / 8 * bitrate / sampleRate + padding;
                // The next frame must start where this one ends, or this was not a frame header.
                int next = i + frameLength;
                if (next + 1 < buf.Length && (buf[next] != 0xFF || (buf[next + 1] & 0xE0) != 0xE0))
                    continue;

                bool mono = buf[i + 3] >> 6 == 3;
                int xing = i + 4 + ((buf[i + 1] & 1) == 0 ? 2 : 0) + (version == 3 ? (mono ? 17 : 32) : (mono ? 9 : 17));
                if (layer == 1 && xing + 12 <= buf.Length && (Tag(buf, xing, "Xing") || Tag(buf, xing, "Info")) && (buf[xing + 7] & 1) != 0)
                {
                    long frames = (buf[xing + 8] << 24) | (buf[xing + 9] << 16) | (buf[xing + 10] << 8) | buf[xing + 11];
                    return TimeSpan.FromSeconds((double)frames * samples / sampleRate);
                }
                if (length < 0)
                    throw new InvalidDataException("The length of the media is unknown.");
                return TimeSpan.FromSeconds((length - start - i) * 8.0 / bitrate);
            }
            throw new InvalidDataException("No MPEG audio frame found in the media.");
        }

        private static bool Tag(byte[] buf, int at, string tag)
        {
            return buf[at] == tag[0] && buf[at + 1] == tag[1] && buf[at + 2] == tag[2] && buf[at + 3] == tag[3];
        }

        private static byte[] ReadBytes(Stream stream, long count)
        {
            var result = new MemoryStream();
            var chunk = new byte[8192];
            int read;
            while (count > 0 && (read = stream.Read(chunk, 0, (int)Math.Min(chunk.Length, count))) > 0)
            {
                result.Write(chunk, 0, read);
                count -= read;
            }
            return result.ToArray();
        }
    }
}
