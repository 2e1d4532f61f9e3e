using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using NAudio.Wave;
using PriteVio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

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

        /// <summary>A 16-bit stereo input, both channels alike: a 1 kHz tone where tone(second) holds, else silence.</summary>
        public short[] AddInput(string name, double seconds, Func<double, bool> tone)
        {
            var samples = new short[(int)(seconds * Rate)];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = tone((double)i / Rate) ? (short)(Math.Sin(2 * Math.PI * 1000 * i / Rate) * 16000) : (short)0;
            using (var writer = new WaveFileWriter(File(name + ".wav"), new WaveFormat(Rate, 16, 2)))
                foreach (short s in samples)
                {
                    writer.WriteSample(s / 32768f);
                    writer.WriteSample(s / 32768f);
                }
            return samples;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("CSCORE_DEVICE_FOLDER", null);
            Directory.Delete(Folder, true);
        }
    }

    public static class Loop
    {
        /// <summary>
        /// Runs start inside a Windows Forms message loop on its own thread, as a host program would,
        /// until the recorder raises RecordDone; each (milliseconds, action) step runs on the loop.
        /// </summary>
        public static void Record(AudioRecorder recorder, int timeoutMs, params Tuple<int, Action>[] steps)
        {
            Exception failure = null;
            var thread = new Thread(() =>
            {
                try
                {
                    recorder.RecordDone += (s, e) => Application.ExitThread();
                    var watch = Stopwatch.StartNew();
                    int next = 0;
                    var timer = new System.Windows.Forms.Timer { Interval = 20 };
                    timer.Tick += (s, e) =>
                    {
                        while (next < steps.Length && watch.ElapsedMilliseconds >= steps[next].Item1)
                            steps[next++].Item2();
                        if (watch.ElapsedMilliseconds > timeoutMs)
                        {
                            failure = new TimeoutException("No RecordDone in " + timeoutMs + " ms.");
                            Application.ExitThread();
                        }
                    };
                    EventHandler start = null;
                    start = (s, e) =>
                    {
                        Application.Idle -= start;
                        recorder.Start();
                        timer.Start();
                    };
                    Application.Idle += start;
                    Application.Run();
                    timer.Dispose();
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null)
                throw failure;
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
