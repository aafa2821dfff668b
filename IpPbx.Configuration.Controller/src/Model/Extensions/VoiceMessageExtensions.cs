/*
 * Stores a voice message transcription as UTF-16 text compressed with GZip in the entity's byte
 * array.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using IpPbx.Configuration.Model.Entities;

namespace IpPbx.Configuration.Controller.Model.Extensions
{
    public static class VoiceMessageExtensions
    {
        public static void SetTranscription(this VoiceMessage voiceMessage,string text)
        {
            byte[] compressedBytes;
            // Encoding.Unicode is UTF-16 little-endian, so reading the value back needs GZip
            // decompression followed by UTF-16 decoding; null text throws here.
            using (var uncompressedStream = new MemoryStream(Encoding.Unicode.GetBytes(text)))
            {
                using (var compressedStream = new MemoryStream())
                {
                    // The true argument leaves compressedStream open when the GZip stream is
                    // disposed. Disposing writes the final GZip data, so ToArray must run after
                    // this block ends.
                    using (var compressorStream = new GZipStream(compressedStream, CompressionMode.Compress, true))
                    {
                        uncompressedStream.CopyTo(compressorStream);
                    }
                    compressedBytes = compressedStream.ToArray();
                }
            }
            voiceMessage.Transcription = compressedBytes;
        }
    }
}
