/*
 * Records from a four-second tone input named Speakers and checks the files the converter writes.
 * An Ogg recording must be Vorbis and as long as the recording ran. ACM lists only PCM conversions
 * and writes a WAV in the chosen format. A timed step stops each recording, and ffprobe or
 * NAudio's WaveFileReader reads the file back.
 */
using System;
using System.Globalization;
using NAudio.Wave;
using Xunit;
using static PriteVio.Tests.Loop;

namespace PriteVio.Tests
{
    public class ConverterTests : RecorderTest
    {
        public ConverterTests() : base("out.rec")
        {
            // The tone lasts four seconds, longer than any recording here, so the input does not
            // run out before Stop.
            _devices.AddInput("Speakers", Devices.Tone(4, t => true));
        }

        [Fact]
        public void OggRecordingIsVorbisOfTheInputsLength()
        {
            _recorder.Format = Format.OGG;
            Record(_recorder, 10000, At(2000, _recorder.Stop));

            Assert.Equal("vorbis", Probe.Entry(_recorder.FileName, "stream=codec_name"));
            // Stop comes at 2000 ms, so the duration must fall between 1.6 and 2.5 seconds.
            Assert.InRange(double.Parse(Probe.Entry(_recorder.FileName, "format=duration"), CultureInfo.InvariantCulture), 1.6, 2.5);
        }

        [Fact]
        public void AcmListsThePcmConversions()
        {
            Assert.Equal(new[] { "PCM" }, _recorder.GetACMTags());
            Assert.Contains(_recorder.ACMFormat, _recorder.GetACMFormats("PCM"));
            // A codec other than PCM gives an empty list rather than an error.
            Assert.Empty(_recorder.GetACMFormats("GSM 6.10"));
        }

        [Fact]
        public void AcmRecordingIsAWavInTheChosenFormat()
        {
            _recorder.GetACMTags();
            _recorder.Format = Format.ACM;
            _recorder.ACMFormat = "22.050 kHz, 8 Bit, Mono";
            Record(_recorder, 10000, At(1500, _recorder.Stop));

            using (var reader = new WaveFileReader(_recorder.FileName))
            {
                Assert.Equal(new[] { 22050, 8, 1 }, new[] { reader.WaveFormat.SampleRate, reader.WaveFormat.BitsPerSample, reader.WaveFormat.Channels });
                // Stopped at 1500 ms, the file must be 1.2 to 2.0 seconds long, at 22050 Hz, 8
                // bits and one channel.
                Assert.InRange(reader.TotalTime.TotalSeconds, 1.2, 2.0);
            }
        }
    }
}
