/*
 * Declares the shared vocabulary of the recorder: enums for output format, capture mode, bit rate,
 * sample rate, bit depth and channel count, each with a Description text and
 * EnumDescriptionConverter as its TypeConverter, plus enums that copy tag and picture kinds from
 * the tag library. The numeric enums carry their real values, so a cast to int gives the number
 * that cAudioRecorder's int properties hold. The cAudioRecorder interface ties these together with
 * the event argument types and with AudioVisualization and AudioMeter, which a recorder holds as
 * properties.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace PriteVio
{
    /// <summary>
    /// Format has no explicit values, so AAC is 0 and WMA is 7, and reordering the members changes
    /// each member's number.
    /// </summary>
    [TypeConverter(typeof(Options.Core.EnumDescriptionConverter))]
    public enum Format
    {
        [Description("AAC")] AAC,
        [Description("ACM (WAV)")] ACM,
        [Description("APE")] APE,
        [Description("MP2")] MP2,
        [Description("MP3")] MP3,
        [Description("OGG")] OGG,
        [Description("WAV (PCM)")] WAV,
        [Description("WMA")] WMA
    }

    [TypeConverter(typeof(Options.Core.EnumDescriptionConverter))]
    public enum Mode
    {
        /// <summary>
        /// The Description texts here are the same as the member names.
        /// </summary>
        [Description("WasapiLoopbackCapture")] WasapiLoopbackCapture,
        [Description("WasapiCapture")] WasapiCapture,
        [Description("LineIn")] LineIn
    }

    /// <summary>In kbit/s.</summary>
    [TypeConverter(typeof(Options.Core.EnumDescriptionConverter))]
    public enum Bitrate
    {
        /// <summary>
        /// Each value equals its rate, so (int)Bitrate.bits128 gives 128; the names begin with
        /// "bits" although the unit is kbit/s.
        /// </summary>
        [Description("32 kbit/s")] bits32 = 32,
        [Description("40 kbit/s")] bits40 = 40,
        [Description("48 kbit/s")] bits48 = 48,
        [Description("56 kbit/s")] bits56 = 56,
        [Description("64 kbit/s")] bits64 = 64,
        [Description("80 kbit/s")] bits80 = 80,
        [Description("96 kbit/s")] bits96 = 96,
        [Description("112 kbit/s")] bits112 = 112,
        [Description("128 kbit/s")] bits128 = 128,
        [Description("160 kbit/s")] bits160 = 160,
        [Description("192 kbit/s")] bits192 = 192,
        [Description("224 kbit/s")] bits224 = 224,
        [Description("256 kbit/s")] bits256 = 256,
        [Description("320 kbit/s")] bits320 = 320
    }

    /// <summary>In Hz.</summary>
    [TypeConverter(typeof(Options.Core.EnumDescriptionConverter))]
    public enum Samplerate
    {
        /// <summary>
        /// Each value equals its rate, so (int)Samplerate.esamples44100 gives 44100.
        /// </summary>
        [Description("8000 Hz")] esamples8000 = 8000,
        [Description("11025 Hz")] esamples11025 = 11025,
        [Description("16000 Hz")] esamples16000 = 16000,
        [Description("22050 Hz")] esamples22050 = 22050,
        [Description("32000 Hz")] esamples32000 = 32000,
        [Description("44100 Hz")] esamples44100 = 44100,
        [Description("48000 Hz")] esamples48000 = 48000
    }

    [TypeConverter(typeof(Options.Core.EnumDescriptionConverter))]
    public enum Bits
    {
        /// <summary>
        /// Each value is the bit depth; Bits.bits32 and Bitrate.bits32 share a name and the value
        /// 32 but belong to different enums.
        /// </summary>
        [Description("8 bit")] bits8 = 8,
        [Description("16 bit")] bits16 = 16,
        [Description("24 bit")] bits24 = 24,
        [Description("32 bit")] bits32 = 32
    }

    [TypeConverter(typeof(Options.Core.EnumDescriptionConverter))]
    public enum Channels
    {
        /// <summary>
        /// The values 1 and 2 are the channel counts themselves.
        /// </summary>
        [Description("Mono")] channels1 = 1,
        [Description("Stereo")] channels2 = 2
    }

    /// <summary>
    /// Ready is 0, so a RecordingState field that is never assigned reads as Ready.
    /// </summary>
    public enum RecordingState
    {
        Ready,
        Recording,
        Paused
    }

    /// <summary>The tag kinds of TagLib.TagTypes, with its values.</summary>
    [Flags]
    public enum TagTypes : uint
    {
        /// <summary>
        /// Each member is a single bit, so kinds combine with | and are tested with &amp;; None is
        /// the empty set.
        /// </summary>
        None = 0,
        Xiph = 0x1,
        Id3v1 = 0x2,
        Id3v2 = 0x4,
        Ape = 0x8,
        Apple = 0x10,
        Asf = 0x20,
        RiffInfo = 0x40,
        MovieId = 0x80,
        DivX = 0x100,
        FlacMetadata = 0x200,
        TiffIFD = 0x400,
        XMP = 0x800,
        JpegComment = 0x1000,
        GifComment = 0x2000,
        Png = 0x4000,
        IPTCIIM = 0x8000,
        AudibleMetadata = 0x10000,
        Matroska = 0x20000,
        /// <summary>
        /// AllTags sets all 32 bits, and 0xFFFFFFFF lies outside the range of int, which is why the
        /// enum is based on uint.
        /// </summary>
        AllTags = 0xFFFFFFFF
    }

    /// <summary>The picture kinds of TagLib.PictureType, with its values.</summary>
    public enum ImageType
    {
        /// <summary>
        /// Members without a value count up from 0, so Other is 0, FrontCover is 3 and
        /// PublisherLogo is 20, while NotAPicture jumps to 0xFF (255).
        /// </summary>
        Other, FileIcon, OtherFileIcon, FrontCover, BackCover, LeafletPage, Media, LeadArtist, Artist, Conductor, Band,
        Composer, Lyricist, RecordingLocation, DuringRecording, DuringPerformance, MovieScreenCapture, ColoredFish,
        Illustration, BandLogo, PublisherLogo, NotAPicture = 0xFF
    }

    /// <summary>The ACM format enumeration flags, with the values of AudioConverterLib.cACM.ACM_FORMATENUMF.</summary>
    public enum ACM_FORMAT
    {
        /// <summary>
        /// The value is read from the library constant, so this member stays equal to it without a
        /// copied number.
        /// </summary>
        ACM_FORMATENUMF_CONVERT = AudioConverterLib.cACM.ACM_FORMATENUMF.ACM_FORMATENUMF_CONVERT
    }

    /// <summary>
    /// Holds one picture with its Mine_Type text, description and ImageType; the constructor only
    /// stores its four arguments and checks none of them for null.
    /// </summary>
    public class ImageTag
    {
        public ImageTag(Image image, string mineType, string description, ImageType type)
        {
            Image = image;
            Mine_Type = mineType;
            Description = description;
            Type = type;
        }

        public Image Image { get; set; }
        public string Mine_Type { get; set; }
        public string Description { get; set; }
        public ImageType Type { get; set; }
    }

    /// <summary>
    /// Has no constructor, so String starts as null and Number as 0 until a sender sets them.
    /// </summary>
    public class MessageArgs : EventArgs
    {
        public string String { get; set; }
        public int Number { get; set; }
    }

    public class ProgressArgs : EventArgs
    {
        /// <summary>
        /// Both counters are long, so a byte count stays in range for recordings longer than int
        /// allows.
        /// </summary>
        public long Bytes { get; set; }
        public long Seconds { get; set; }
    }

    public delegate void OnRecordProgressEventHandler(object sender, ProgressArgs e);

    public delegate void OnRecordErrorEventHandler(object sender, MessageArgs e);

    /// <summary>A recorder of one capture Mode, created by AudioRecorder.Start and driven only through this.</summary>
    public interface cAudioRecorder
    {
        string FileName { get; set; }
        Format Format { get; set; }
        string ACMTag { get; set; }
        string ACMFormat { get; set; }
        int DeviceIndex { get; set; }
        AudioVisualization AudioVisualization { get; set; }
        AudioMeter AudioMeter { get; set; }
        int Latency { get; set; }
        bool StartOnNoise { get; set; }
        float StartOnNoiseVal { get; set; }
        /// <summary>
        /// SourceSamplerate, Bitrate, SourceBits and SourceChannels are plain ints; a cast of the
        /// Samplerate, Bitrate, Bits and Channels enums gives their values.
        /// </summary>
        int SourceSamplerate { get; set; }
        int Bitrate { get; set; }
        int SourceBits { get; set; }
        int SourceChannels { get; set; }
        bool IsRecording { get; set; }
        float MeterIn { get; set; }
        MessageArgs MessageArgs { get; set; }
        ProgressArgs ProgressArgs { get; set; }

        event EventHandler RecordDone;
        event EventHandler RecordStart;
        event OnRecordProgressEventHandler RecordProgress;
        event OnRecordErrorEventHandler RecordError;

        void Start();
        void Stop();
        void Pause(bool state);
    }

    /// <summary>Where and how the recorders draw the spectrum of what they capture.</summary>
    public class AudioVisualization
    {
        /// <summary>
        /// Each AudioVisualization creates its own 300 by 100 PictureBox, which is used until the
        /// property is replaced.
        /// </summary>
        public PictureBox pictureBoxGraph { get; set; } = new PictureBox { Size = new Size(300, 100) };
        public Color ColorBase { get; set; } = Color.SteelBlue;
        public Color ColorMax { get; set; } = Color.OrangeRed;
        public Color BackColor { get; set; } = Color.Black;
        public bool HighQuality { get; set; } = true;
        public bool UseAverage { get; set; } = true;
        public int BarCount { get; set; } = 50;
        public int BarSpacing { get; set; } = 2;
        public bool IsXLogScale { get; set; } = true;
    }

    /// <summary>The input level, from 0 to 100, that the recorders set from the spectrum.</summary>
    public class AudioMeter
    {
        /// <summary>
        /// Value is an int and Meter a float; both start at 0.
        /// </summary>
        public int Value { get; set; }
        public float Meter { get; set; }
    }
}
