/*
 * Runs whole recordings from inputs added through _devices, then checks the files with NAudio's
 * WaveFileReader or Probe along with the order of the recorder's events. The constructor
 * subscribes to each event, so a test can compare _events with the sequence it expects. Each test
 * sets inputs and options first, drives one recording through Record with actions scheduled by At,
 * and then inspects the result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using NAudio.Wave;
using Xunit;
using static PriteVio.Tests.Loop;

namespace PriteVio.Tests
{
    public class RecordingTests : RecorderTest
    {
        /// <summary>
        /// Log of raised events as short strings; progress entries carry TotalTimeIn as it stood
        /// when the event came.
        /// </summary>
        private readonly List<string> _events = new List<string>();
        public RecordingTests() : base("out.rec")
        {
            _recorder.RecordStart += (s, e) => _events.Add("start");
            _recorder.RecordProgress += (s, e) => _events.Add("progress " + _recorder.TotalTimeIn);
            _recorder.RecordError += (s, e) => _events.Add("error " + e.String);
            _recorder.RecordDone += (s, e) => _events.Add("done");
            _recorder.RecordPaused += (s, e) => _events.Add("paused");
        }

        /// <summary>
        /// Reads the whole data section and reinterprets its bytes as 16-bit samples, so it suits
        /// only 16-bit PCM files; channels stay interleaved in the result.
        /// </summary>
        private static short[] ReadWav(string file, out WaveFormat format)
        {
            using (var reader = new WaveFileReader(file))
            {
                format = reader.WaveFormat;
                var bytes = new byte[reader.Length];
                reader.Read(bytes, 0, bytes.Length);
                var samples = new short[bytes.Length / 2];
                Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
                return samples;
            }
        }

        [Fact]
        public void WavRecordingHoldsTheInputsSamplesInMono()
        {
            // The input's samples are returned so the file can be compared with them sample for
            // sample.
            short[] input = _devices.AddInput("Line", Devices.Noise(2));
            _recorder.Mode = Mode.LineIn;
            _recorder.Format = Format.WAV;
            _recorder.Channels = Channels.channels1;
            Record(_recorder, 10000, At(1300, _recorder.Stop));

            WaveFormat format;
            short[] recorded = ReadWav(_recorder.FileName, out format);
            Assert.Equal(new[] { 44100, 16, 1 }, new[] { format.SampleRate, format.BitsPerSample, format.Channels });
            // At 44100 Hz mono, 30000 to 75000 samples allow about 0.7 to 1.7 s around the stop at
            // 1.3 s.
            Assert.InRange(recorded.Length, 30000, 75000);
            // Capture can begin anywhere in the input, so the first 64 recorded samples are
            // located in it to find the offset. The next line then needs every later sample to
            // match.
            int offset = Enumerable.Range(0, input.Length - 64).First(k => input.Skip(k).Take(64).SequenceEqual(recorded.Take(64)));
            Assert.Equal(input.Skip(offset).Take(recorded.Length), recorded.Take(input.Length - offset));
            // Distinct folds repeated progress events, so only one second mark is expected before
            // done.
            Assert.Equal(new[] { "start", "progress 00:00:01", "done" }, _events.Distinct());
        }

        [Fact]
        public void Mp3RecordingHasTheInputsLengthAndTheBitRate()
        {
            _devices.AddInput("Speakers", Devices.Tone(3, t => true));
            _recorder.Format = Format.MP3;
            Record(_recorder, 10000, At(2000, _recorder.Stop));

            Assert.Equal("mp3", Probe.Entry(_recorder.FileName, "stream=codec_name"));
            // With the bit rate left unchanged the stream reports 192000 bit/s, and the length
            // must fit the stop at 2 s.
            Assert.Equal("192000", Probe.Entry(_recorder.FileName, "stream=bit_rate"));
            Assert.InRange(double.Parse(Probe.Entry(_recorder.FileName, "format=duration"), CultureInfo.InvariantCulture), 1.6, 2.5);
        }

        [Fact]
        public void PauseDropsWhatIsPlayedWhilePaused()
        {
            _devices.AddInput("Microphone", Devices.Tone(4, t => true));
            _recorder.Mode = Mode.WasapiCapture;
            _recorder.Format = Format.WAV;
            // Paused from 0.5 s to 1.5 s and stopped at 2.5 s, so about 1.5 s should reach the
            // file.
            Record(_recorder, 10000, At(500, _recorder.Pause), At(1500, _recorder.UnPause), At(2500, _recorder.Stop));

            WaveFormat format;
            // The sample count is halved as for two interleaved channels, then divided by the rate
            // to give seconds.
            double seconds = ReadWav(_recorder.FileName, out format).Length / 2.0 / format.SampleRate;
            Assert.InRange(seconds, 1.2, 1.9);
            // UnPause adds no entry, so exactly one paused event is logged.
            Assert.Single(_events, "paused");
        }

        [Fact]
        public void GetDevicesListsTheFolderInEachMode()
        {
            Assert.Empty(_recorder.GetDevices(Mode.LineIn));
            _devices.AddInput("B-Speakers", Devices.Tone(0.1, t => false));
            _devices.AddInput("A-Microphone", Devices.Tone(0.1, t => false));
            // Every mode lists the same inputs sorted by name, though B-Speakers was added first.
            foreach (Mode mode in Enum.GetValues(typeof(Mode)))
                Assert.Equal(new[] { "A-Microphone", "B-Speakers" }, _recorder.GetDevices(mode));
            Assert.Equal(0, _recorder.GetDeviceDefaultIndex(Mode.WasapiCapture));
            Assert.Equal(-1, _recorder.GetDeviceDefaultIndex(Mode.LineIn));
        }

        [Fact]
        public void AFileInAMissingFolderReachesRecordError()
        {
            _devices.AddInput("Speakers", Devices.Tone(1, t => true));
            _recorder.Format = Format.WAV;
            // The missing subfolder is never created, so opening the file fails.
            _recorder.FileName = Path.Combine(_devices.Folder, "missing", "out.wav");
            Record(_recorder, 10000, At(500, _recorder.Stop));

            Assert.Contains(_events, e => e.StartsWith("error ") && e.Contains("missing"));
            // RecordDone still comes, and comes last, after the error.
            Assert.Equal("done", _events.Last());
        }

        [Fact]
        public void RecordStartAndThePictureWaitForABusyUiThreadInEachMode()
        {
            _devices.AddInput("Speakers", Devices.Tone(3, t => true));
            _recorder.Format = Format.WAV;
            PictureBox box = _recorder.AudioVisualization.pictureBoxGraph;
            foreach (Mode mode in Enum.GetValues(typeof(Mode)))
            {
                _events.Clear();
                _recorder.Mode = mode;
                // The At(0) action blocks the UI thread for 500 ms and records whether the picture
                // changed meanwhile.
                bool unchanged = false;
                // The start report waits behind the busy UI thread while capture goes on.
                Record(_recorder, 10000, At(0, () => { Image before = box.Image; Thread.Sleep(500); unchanged = box.Image == before; }), At(1000, _recorder.Stop));

                Assert.True(unchanged, mode + ": the picture changed off the UI thread");
                // Progress entries are filtered out because their count varies; start must come
                // before done, with nothing else.
                Assert.Equal(new[] { "start", "done" }, _events.Where(e => !e.StartsWith("progress")));
            }
        }

        [Fact]
        public void EachRecorderEndsNotRecordingWithNoDeviceAndWhenItsEncoderFails()
        {
            foreach (bool device in new[] { false, true })
            {
                if (device)
                    _devices.AddInput("Speakers", Devices.Tone(1, t => true));
                // The three recorder classes are driven directly, each asked for APE output, first
                // with no input and then with one.
                foreach (cAudioRecorder recorder in new cAudioRecorder[] { new cAudioRecorderLineIn(), new cAudioRecorderWasapi(), new cAudioRecorderWasapiLookup() })
                {
                    var done = new ManualResetEventSlim();
                    string error = null;
                    recorder.Format = Format.APE;
                    recorder.FileName = _devices.File("out.ape");
                    recorder.RecordError += (s, e) => error = e.String;
                    recorder.RecordDone += (s, e) => done.Set();
                    Ui.Invoke(recorder.Start);

                    // Each recorder must raise RecordDone within 5 s and end with IsRecording
                    // false. With no input, no RecordError is expected; with one, the APE
                    // encoder's message naming the file is expected.
                    Assert.True(done.Wait(5000), recorder + ": no RecordDone");
                    Assert.False(recorder.IsRecording);
                    Assert.Equal(device ? "The APE encoder can't write " + recorder.FileName + "." : null, error);
                }
            }
        }
    }
}
