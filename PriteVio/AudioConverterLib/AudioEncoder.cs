using System.Collections.Generic;
using CSCore;

namespace AudioConverterLib
{
    public class TagItem
    {
        public TagItem(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>An encoder that takes PCM blocks and writes them to a file in its own format.</summary>
    public abstract class AudioEncoder
    {
        /// <summary>The PCM that Encode will get (32 bits is float, as the recorders' default sample format) and the file to write.</summary>
        public abstract bool Init(int sampleRate, short bitsPerSample, short channels, string fileName, List<TagItem> tags);

        /// <summary>Encodes count bytes of the buffer; written adds up the bytes taken over all calls.</summary>
        public abstract bool Encode(byte[] buffer, int count, ref int written);

        public abstract void Close();

        protected static WaveFormat PcmFormat(int sampleRate, int bitsPerSample, int channels)
        {
            return new WaveFormat(sampleRate, bitsPerSample, channels, bitsPerSample == 32 ? AudioEncoding.IeeeFloat : AudioEncoding.Pcm);
        }
    }

    /// <summary>Ogg Vorbis, handed on to Debian's encoder (ffmpeg with libvorbis).</summary>
    public class EncoderOGG : AudioEncoder
    {
        public enum OggEncoderMode
        {
            Bitrate
        }

        private CSCore.MediaFoundation.MediaFoundationEncoder _encoder;

        public OggEncoderMode Mode { get; set; }

        /// <summary>In bit/s.</summary>
        public int BitrateMin { get; set; }
        public int BitrateMax { get; set; }
        public int BitrateNominal { get; set; }

        public override bool Init(int sampleRate, short bitsPerSample, short channels, string fileName, List<TagItem> tags)
        {
            var options = new List<string> { "-minrate " + BitrateMin, "-maxrate " + BitrateMax };
            foreach (TagItem tag in tags)
                options.Add("-metadata \"" + tag.Name + "=" + (tag.Value ?? "").Replace("\"", "\\\"") + "\"");
            _encoder = new CSCore.MediaFoundation.MediaFoundationEncoder(PcmFormat(sampleRate, bitsPerSample, channels), fileName,
                "ogg", "libvorbis", BitrateNominal, options.ToArray());
            return true;
        }

        public override bool Encode(byte[] buffer, int count, ref int written)
        {
            _encoder.Write(buffer, 0, count);
            written += count;
            return true;
        }

        public override void Close()
        {
            _encoder.Dispose();
        }
    }

    /// <summary>
    /// Plain stand-in: no package served here encodes Monkey's Audio, so this writes no file; Init says
    /// so and returns false, which the recorders report through RecordError.
    /// </summary>
    public class EncoderAPE : AudioEncoder
    {
        public enum APE_COMPRESSION_LEVELS
        {
            COMPRESSION_LEVEL_NORMAL = 2000
        }

        public APE_COMPRESSION_LEVELS CompressionLevel { get; set; }

        public override bool Init(int sampleRate, short bitsPerSample, short channels, string fileName, List<TagItem> tags)
        {
            System.Console.WriteLine("APE: no Monkey's Audio encoder here; " + fileName + " is not written.");
            return false;
        }

        public override bool Encode(byte[] buffer, int count, ref int written) { return false; }

        public override void Close() { }
    }
}
