/*
 * Records WAV files to check the level meter, the visualization picture, and the automatic stop on
 * silence and start on noise.
 */
using System;
using System.Drawing;
using System.Linq;
using NAudio.Wave;
using Xunit;
using static PriteVio.Tests.Loop;

namespace PriteVio.Tests
{
    public class VisualizationTests : RecorderTest
    {
        public VisualizationTests() : base("out.wav")
        {
            _recorder.Format = Format.WAV;
        }

        /// <summary>
        /// Reads the file as float samples and keeps the even indices, the first of two interleaved
        /// channels, which the array length of SampleCount × 2 also assumes.
        /// </summary>
        private float[] RecordedFrames()
        {
            using (var reader = new WaveFileReader(_recorder.FileName))
            {
                var samples = new float[reader.SampleCount * 2];
                reader.ToSampleProvider().Read(samples, 0, samples.Length);
                return samples.Where((s, i) => i % 2 == 0).ToArray();
            }
        }

        [Fact]
        public void AToneDrawsAPictureAndMovesTheMeterAboveSilence()
        {
            _devices.AddInput("A-Tone", Devices.Tone(3, t => true));
            _devices.AddInput("B-Silence", Devices.Tone(3, t => false));
            var meter = new AudioMeter();
            _recorder.AudioMeter = meter;
            float[] meters = new float[2];
            for (int device = 0; device < 2; device++)
            {
                _recorder.DeviceIndex = device;
                // The meter is read at 1 s inside this iteration's Record, so device still holds
                // the current index.
                Record(_recorder, 10000, At(1000, () => meters[device] = meter.Meter), At(1200, _recorder.Stop));
            }
            // The tone must raise the meter, and silence must leave it at exactly 0.
            Assert.True(meters[0] > meters[1] && meters[1] == 0, string.Join(", ", meters));

            // The picture is copied on the UI thread and must have the box's size.
            Bitmap picture = Ui.Invoke(() => new Bitmap(_recorder.AudioVisualization.pictureBoxGraph.Image));
            Assert.Equal(_recorder.AudioVisualization.pictureBoxGraph.Size, picture.Size);
        }

        [Fact]
        public void StopOnSilenceEndsTheRecordingByItself()
        {
            // Tone for the first second, then silence. With a 2 s limit and no Stop scheduled, the
            // recording must end by itself, near 3 s.
            _devices.AddInput("Speakers", Devices.Tone(6, t => t < 1));
            _recorder.StopOnSilence = true;
            _recorder.StopOnSilenceSeconds = 2;
            Record(_recorder, 8000);

            Assert.InRange(RecordedFrames().Length / 44100.0, 2.5, 4.5);
        }

        [Fact]
        public void StartOnNoiseLeavesTheSilenceOut()
        {
            _devices.AddInput("Speakers", Devices.Tone(4, t => t >= 1.5));
            _recorder.Mode = Mode.LineIn;
            _recorder.StartOnNoise = true;
            Record(_recorder, 10000, At(3000, _recorder.Stop));

            float[] frames = RecordedFrames();
            // Silence until 1.5 s and a stop at 3 s leave about 1.5 s. The first 441 frames, 10 ms
            // at 44100 Hz, must already hold the tone.
            Assert.InRange(frames.Length / 44100.0, 0.8, 1.8);
            Assert.True(frames.Take(441).Max() > 0.3f);
        }
    }
}
