using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using NAudio.Wave;
using PriteVio;
using Xunit;

namespace PriteVio.Tests
{
    /// <summary>A folder of .wav inputs for the stand-in devices, named by CSCORE_DEVICE_FOLDER while a test runs.</summary>
    public sealed class Devices : IDisposable
    {
        public const int Rate = 44100;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "pritevio-" + Guid.NewGuid().ToString("N"));

        public Devices()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("CSCORE_DEVICE_FOLDER", Folder);
        }

        public string File(string name) { return Path.Combine(Folder, name); }

        /// <summary>A 16-bit stereo input with both channels alike.</summary>
        public short[] AddInput(string name, short[] samples)
        {
            using (var writer = new WaveFileWriter(File(name + ".wav"), new WaveFormat(Rate, 16, 2)))
                foreach (short s in samples)
                    writer.WriteSamples(new[] { s, s }, 0, 2);
            return samples;
        }

        /// <summary>A 1 kHz tone where on(second) holds, else silence.</summary>
        public static short[] Tone(double seconds, Func<double, bool> on)
        {
            var samples = new short[(int)(seconds * Rate)];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = on((double)i / Rate) ? (short)(Math.Sin(2 * Math.PI * 1000 * i / Rate) * 16000) : (short)0;
            return samples;
        }

        public static short[] Noise(double seconds)
        {
            var random = new Random(7);
            var samples = new short[(int)(seconds * Rate)];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = (short)random.Next(-12000, 12000);
            return samples;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("CSCORE_DEVICE_FOLDER", null);
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>A recorder as a host program makes it, on the UI thread, recording from the test's own inputs.</summary>
    public abstract class RecorderTest : IDisposable
    {
        protected readonly Devices _devices = new Devices();
        protected readonly AudioRecorder _recorder;

        protected RecorderTest(string fileName)
        {
            _recorder = Ui.Invoke(() => new AudioRecorder { FileName = _devices.File(fileName) });
        }

        public void Dispose() { _devices.Dispose(); }
    }

    public static class Loop
    {
        /// <summary>
        /// Starts the recorder on the UI thread and waits for its RecordDone; each (milliseconds, action)
        /// step runs on the UI thread, those at 0 right after Start.
        /// </summary>
        public static void Record(AudioRecorder recorder, int timeoutMs, params Tuple<int, Action>[] steps)
        {
            var done = new ManualResetEventSlim();
            System.Windows.Forms.Timer timer = null;
            Ui.Invoke(() =>
            {
                recorder.RecordDone += (s, e) => done.Set();
                var watch = Stopwatch.StartNew();
                int next = 0;
                timer = new System.Windows.Forms.Timer { Interval = 20 };
                EventHandler tick = (s, e) =>
                {
                    while (next < steps.Length && watch.ElapsedMilliseconds >= steps[next].Item1)
                        steps[next++].Item2();
                };
                timer.Tick += tick;
                recorder.Start();
                tick(timer, EventArgs.Empty);
                timer.Start();
            });
            bool finished = done.Wait(timeoutMs);
            Ui.Invoke(() => timer.Dispose());
            if (!finished)
                throw new TimeoutException("No RecordDone in " + timeoutMs + " ms.");
        }

        public static Tuple<int, Action> At(int milliseconds, Action action) { return Tuple.Create(milliseconds, action); }
    }

    public static class Probe
    {
        /// <summary>ffprobe's value of one entry, such as "stream=codec_name" or "format=duration".</summary>
        public static string Entry(string file, string entry)
        {
            var info = new ProcessStartInfo("ffprobe", "-v error -show_entries " + entry + " -of default=nw=1:nk=1 \"" + file + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return output.Split('\n')[0].Trim();
            }
        }
    }
}
