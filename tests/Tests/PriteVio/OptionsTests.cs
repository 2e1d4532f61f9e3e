/*
 * Checks the option lists, enum lookups, property type converters and byte-size text of one
 * AudioRecorder. xUnit builds a new class instance per test, so each test gets its own recorder.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Xunit;

namespace PriteVio.Tests
{
    public class OptionsTests
    {
        /// <summary>
        /// Built through Ui.Invoke so the recorder is created on the shared UI thread.
        /// </summary>
        private readonly AudioRecorder _recorder = Ui.Invoke(() => new AudioRecorder { MessageArgs = new MessageArgs() });

        [Fact]
        public void OptionListsGiveTheDescriptionTexts()
        {
            // The lists return description texts, not enum member names, in the asserted order.
            Assert.Equal(new[] { "AAC", "ACM (WAV)", "APE", "MP2", "MP3", "OGG", "WAV (PCM)", "WMA" }, _recorder.GetFormats());
            Assert.Equal(new[] { "WasapiLoopbackCapture", "WasapiCapture", "LineIn" }, _recorder.GetModes());
            Assert.Equal(new[] { "32 kbit/s", "40 kbit/s", "48 kbit/s", "56 kbit/s", "64 kbit/s", "80 kbit/s", "96 kbit/s", "112 kbit/s",
                "128 kbit/s", "160 kbit/s", "192 kbit/s", "224 kbit/s", "256 kbit/s", "320 kbit/s" }, _recorder.GetBitrates());
            Assert.Equal(new[] { "8000 Hz", "11025 Hz", "16000 Hz", "22050 Hz", "32000 Hz", "44100 Hz", "48000 Hz" }, _recorder.GetSamplerates());
            Assert.Equal(new[] { "8 bit", "16 bit", "24 bit", "32 bit" }, _recorder.GetBits());
            Assert.Equal(new[] { "Mono", "Stereo" }, _recorder.GetChannels());
        }

        [Fact]
        public void EnumValuesByNameAndText()
        {
            Assert.Equal(Format.MP3, _recorder.GetEnumValue<Format>("mp3"));
            // Names match without regard to case, and an unknown name such as "flac" or the empty
            // string gives AAC.
            Assert.Equal(Format.AAC, _recorder.GetEnumValue<Format>("flac"));
            Assert.Equal(Format.AAC, _recorder.GetEnumValue<Format>(""));
            // The overload that takes a member goes the other way, from member to description
            // text.
            Assert.Equal("WAV (PCM)", _recorder.GetEnumValue(Format.WAV));
        }

        [Fact]
        public void PropertyConvertersShowTheTexts()
        {
            // Converters are fetched through TypeDescriptor, the way a property grid sees them,
            // and must map both ways between member and text.
            TypeConverter format = TypeDescriptor.GetProperties(_recorder)["Format"].Converter;
            Assert.Equal("ACM (WAV)", format.ConvertToString(Format.ACM));
            Assert.Equal(Format.ACM, format.ConvertFromString("ACM (WAV)"));
            TypeConverter bitrate = TypeDescriptor.GetProperties(_recorder)["BitrateVal"].Converter;
            Assert.Equal("0", bitrate.ConvertToString(0));
            Assert.Equal(128, bitrate.ConvertFromString("128"));

            // The AudioSource converter offers the names of the inputs in Devices, in the order
            // they were added.
            using (var devices = new Devices())
            {
                devices.AddInput("Microphone", Devices.Tone(0.1, t => false));
                devices.AddInput("Speakers", Devices.Tone(0.1, t => false));
                PropertyDescriptor source = TypeDescriptor.GetProperties(_recorder)["AudioSource"];
                Assert.Equal(new[] { "Microphone", "Speakers" }, source.Converter.GetStandardValues().Cast<string>());
            }
        }

        [Fact]
        public void SizeSuffixRules()
        {
            // The text always has one decimal. 1572864 is 1.5 × 1024 × 1024, so it reads as 1.5
            // MB, and a negative size keeps its sign.
            Assert.Equal("0.0 bytes", _recorder.SizeSuffix(0));
            Assert.Equal("512.0 bytes", _recorder.SizeSuffix(512));
            Assert.Equal("1.5 MB", _recorder.SizeSuffix(1572864));
            Assert.Equal("-1.5 MB", _recorder.SizeSuffix(-1572864, 3));
            // A negative second argument throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => _recorder.SizeSuffix(10, -1));
        }
    }
}
