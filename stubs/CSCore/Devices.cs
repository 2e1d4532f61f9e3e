// Plain stand-in for Windows' sound devices (WASAPI, WaveIn, WasapiOut), which are not here.
// The environment variable CSCORE_DEVICE_FOLDER names a folder of .wav files: each file is one device,
// named after the file, and the first (by name) is the default. A capture started on a device delivers
// that file's samples in real time, a block every Latency ms, then silence; every capture on one
// device shares its clock, which starts with the first capture and stops with the last.
// Without the folder there is no device.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CSCore.CoreAudioAPI;

namespace CSCore.CoreAudioAPI
{
    public enum DataFlow { Render, Capture, All }

    public enum Role { Console, Multimedia, Communications }

    [Flags]
    public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, UnPlugged = 8, All = 15 }

    public enum AudioClientShareMode { Shared, Exclusive }

    public class MMDevice : IDisposable
    {
        internal MMDevice(string path)
        {
            DeviceID = path;
            FriendlyName = Path.GetFileNameWithoutExtension(path);
        }

        public string DeviceID { get; private set; }
        public string FriendlyName { get; private set; }
        public void Dispose() { }
    }

    public class MMDeviceCollection : IEnumerable<MMDevice>, IDisposable
    {
        private readonly List<MMDevice> _devices;

        internal MMDeviceCollection(IEnumerable<MMDevice> devices) { _devices = devices.ToList(); }

        public int Count { get { return _devices.Count; } }
        public MMDevice this[int index] { get { return _devices[index]; } }
        public IEnumerator<MMDevice> GetEnumerator() { return _devices.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }
    }

    /// <summary>Render and capture endpoints are the same files here.</summary>
    public class MMDeviceEnumerator : IDisposable
    {
        /// <summary>
        /// Both arguments are ignored in this stub, so every file is listed for every data flow and
        /// state, while the Windows enumerator returns only the endpoints that match them.
        /// </summary>
        public static MMDeviceCollection EnumerateDevices(DataFlow dataFlow, DeviceState stateMask)
        {
            return new MMDeviceCollection(DeviceFolder.Files().Select(f => new MMDevice(f)));
        }

        public MMDeviceCollection EnumAudioEndpoints(DataFlow dataFlow, DeviceState stateMask)
        {
            return EnumerateDevices(dataFlow, stateMask);
        }

        /// <summary>
        /// dataFlow and role are ignored in this stub, so the first file is the default for every
        /// flow and role; on Windows each flow and role has its own default endpoint.
        /// </summary>
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            string first = DeviceFolder.Files().FirstOrDefault();
            if (first == null)
                throw new InvalidOperationException("No audio endpoint is present.");
            return new MMDevice(first);
        }

        public void Dispose() { }
    }

    /// <summary>The peak of the last 100 ms that the device played; 0 while no capture runs on it.</summary>
    public class AudioMeterInformation : IDisposable
    {
        private readonly string _path;

        private AudioMeterInformation(string path) { _path = path; }

        public static AudioMeterInformation FromDevice(MMDevice device) { return new AudioMeterInformation(device.DeviceID); }

        public float PeakValue { get { return DevicePlayer.Get(_path).Peak(); } }

        public void Dispose() { }
    }

    internal static class DeviceFolder
    {
        public const string Variable = "CSCORE_DEVICE_FOLDER";

        public static IEnumerable<string> Files()
        {
            string folder = Environment.GetEnvironmentVariable(Variable);
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return new string[0];
            return Directory.GetFiles(folder, "*.wav").OrderBy(f => f, StringComparer.Ordinal);
        }
    }

    /// <summary>One device: its file's samples on a clock shared by every capture running on it.</summary>
    internal class DevicePlayer
    {
        private static readonly Dictionary<string, DevicePlayer> Players = new Dictionary<string, DevicePlayer>();
        private readonly byte[] _data;
        private readonly Stopwatch _clock = new Stopwatch();
        private int _listeners;

        private DevicePlayer(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF")
                    throw new InvalidDataException(path + " is not a RIFF WAV file.");
                reader.ReadBytes(8);
                while (_data == null)
                {
                    string id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    int size = reader.ReadInt32();
                    byte[] chunk = reader.ReadBytes(size + size % 2);
                    if (id == "fmt ")
                        Format = new WaveFormat(BitConverter.ToInt32(chunk, 4), BitConverter.ToInt16(chunk, 14), BitConverter.ToInt16(chunk, 2),
                            BitConverter.ToInt16(chunk, 0) == 3 ? AudioEncoding.IeeeFloat : AudioEncoding.Pcm);
                    else if (id == "data")
                        _data = chunk.Take(size).ToArray();
                }
            }
        }

        public WaveFormat Format { get; private set; }

        public static DevicePlayer Get(string path)
        {
            lock (Players)
            {
                DevicePlayer player;
                if (!Players.TryGetValue(path, out player))
                    Players[path] = player = new DevicePlayer(path);
                return player;
            }
        }

        /// <summary>The frame the device is playing now.</summary>
        public long Position
        {
            get { lock (_clock) return (long)(_clock.Elapsed.TotalSeconds * Format.SampleRate); }
        }

        public long Attach()
        {
            lock (_clock)
            {
                if (_listeners++ == 0)
                    _clock.Restart();
                return Position;
            }
        }

        public void Detach()
        {
            lock (_clock)
            {
                if (--_listeners == 0)
                    _clock.Reset();
            }
        }

        /// <summary>The bytes of frames from..to; past the file's end, silence.</summary>
        public byte[] Read(long from, long to)
        {
            int align = Format.BlockAlign;
            byte[] block = new byte[(to - from) * align];
            long start = from * align;
            if (start < _data.Length)
                Buffer.BlockCopy(_data, (int)start, block, 0, (int)Math.Min(block.Length, _data.Length - start));
            return block;
        }

        public float Peak()
        {
            long now = Position;
            if (now == 0)
                return 0;
            byte[] last = Read(Math.Max(0, now - Format.SampleRate / 10), now);
            float peak = 0;
            for (int i = 0; i < last.Length; i += Format.BytesPerSample)
                peak = Math.Max(peak, Math.Abs(SampleCodec.Decode(last, i, Format)));
            return peak;
        }
    }
}

namespace CSCore.SoundIn
{
    public class DataAvailableEventArgs : EventArgs
    {
        public DataAvailableEventArgs(byte[] data, int offset, int byteCount, WaveFormat format)
        {
            Data = data;
            Offset = offset;
            ByteCount = byteCount;
            Format = format;
        }

        public byte[] Data { get; private set; }
        public int Offset { get; private set; }
        public int ByteCount { get; private set; }
        public WaveFormat Format { get; private set; }
    }

    public interface ISoundIn : IDisposable
    {
        WaveFormat WaveFormat { get; }
        event EventHandler<DataAvailableEventArgs> DataAvailable;
        void Initialize();
        void Start();
        void Stop();
    }

    /// <summary>The capture loop shared by WasapiCapture and WaveIn in this stand-in.</summary>
    public abstract class CaptureStandIn : ISoundIn
    {
        private readonly int _latency;
        private DevicePlayer _player;
        private Thread _thread;
        private volatile bool _running;

        protected CaptureStandIn(int latency)
        {
            _latency = latency > 0 ? latency : 100;
        }

        protected abstract string DevicePath { get; }

        public WaveFormat WaveFormat { get; private set; }

        public event EventHandler<DataAvailableEventArgs> DataAvailable;

        public void Initialize()
        {
            if (DevicePath == null)
                throw new InvalidOperationException("No device is set.");
            _player = DevicePlayer.Get(DevicePath);
            WaveFormat = _player.Format;
        }

        public void Start()
        {
            if (_running)
                return;
            _running = true;
            long position = _player.Attach();
            _thread = new Thread(() => Capture(position)) { IsBackground = true, Name = "Capture" };
            _thread.Start();
        }

        private void Capture(long position)
        {
            try
            {
                var tick = Stopwatch.StartNew();
                for (long n = 1; _running; n++)
                {
                    int wait = (int)(n * _latency - tick.ElapsedMilliseconds);
                    if (wait > 0)
                        Thread.Sleep(wait);
                    if (!_running)
                        break;
                    long now = _player.Position;
                    byte[] block = _player.Read(position, now);
                    position = now;
                    if (block.Length > 0)
                        DataAvailable?.Invoke(this, new DataAvailableEventArgs(block, 0, block.Length, WaveFormat));
                }
            }
            catch (Exception ex)
            {
                // As on the device's own thread, a failing handler ends the capture.
                Console.WriteLine("Capture stopped: " + ex.Message);
            }
        }

        public void Stop()
        {
            if (!_running)
                return;
            _running = false;
            if (_thread != Thread.CurrentThread)
                _thread.Join();
            _player.Detach();
        }

        public void Dispose() { Stop(); }
    }

    public class WasapiCapture : CaptureStandIn
    {
        public WasapiCapture() : this(true, AudioClientShareMode.Shared, 100) { }

        /// <summary>
        /// eventSync and shareMode are ignored in this stub and only latency is kept, while
        /// CSCore's WasapiCapture opens the device in the mode they name.
        /// </summary>
        public WasapiCapture(bool eventSync, AudioClientShareMode shareMode, int latency) : base(latency) { }

        public MMDevice Device { get; set; }

        protected override string DevicePath { get { return Device == null ? null : Device.DeviceID; } }
    }

    public class WasapiLoopbackCapture : WasapiCapture
    {
        public WasapiLoopbackCapture() : this(100) { }

        public WasapiLoopbackCapture(int latency) : base(true, AudioClientShareMode.Shared, latency) { }
    }

    public class WaveInDevice
    {
        private WaveInDevice(string path)
        {
            Path = path;
            Name = System.IO.Path.GetFileNameWithoutExtension(path);
        }

        public string Name { get; private set; }
        internal string Path { get; private set; }

        public static IEnumerable<WaveInDevice> EnumerateDevices()
        {
            return DeviceFolder.Files().Select(f => new WaveInDevice(f)).ToList();
        }
    }

    public class WaveIn : CaptureStandIn
    {
        public WaveIn() : base(100) { }

        public WaveInDevice Device { get; set; }

        protected override string DevicePath { get { return Device == null ? null : Device.Path; } }
    }
}

namespace CSCore.SoundOut
{
    public interface ISoundOut : IDisposable
    {
        void Play();
        void Stop();
    }

    /// <summary>Plays its source to no speaker: reads it in real time, a block every Latency ms, and drops it.</summary>
    public class WasapiOut : ISoundOut
    {
        private IWaveSource _source;
        private Timer _timer;

        public int Latency { get; set; } = 100;
        /// <summary>
        /// Device is never read by this stub, so it makes no difference which device is set;
        /// CSCore's WasapiOut plays to that device.
        /// </summary>
        public MMDevice Device { get; set; }

        /// <summary>
        /// Initialize only stores the source here, so it never fails on a format the device cannot
        /// play, as the Windows audio client can.
        /// </summary>
        public void Initialize(IWaveSource source) { _source = source; }

        public void Play()
        {
            int latency = Latency > 0 ? Latency : 100;
            byte[] block = new byte[Math.Max(_source.WaveFormat.BlockAlign, _source.WaveFormat.BytesPerSecond * latency / 1000)];
            _timer = new Timer(_ => _source.Read(block, 0, block.Length), null, 0, latency);
        }

        public void Stop()
        {
            if (_timer != null)
                _timer.Dispose();
            _timer = null;
        }

        public void Dispose() { Stop(); }
    }
}
