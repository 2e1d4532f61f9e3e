// Replacement for CSCore's SoundInSource and SingleBlockNotificationStream (CSCore is not served here).
using System;
using CSCore.SoundIn;

namespace CSCore.Streams
{
    /// <summary>
    /// Buffers what a capture delivers and hands it on through Read. With FillWithZeros false (the
    /// default) Read gives only buffered data, so 0 once drained.
    /// </summary>
    public class SoundInSource : IWaveSource
    {
        private readonly ISoundIn _soundIn;
        private readonly object _lock = new object();
        private byte[] _buffer = new byte[0];
        private int _start, _length;

        public SoundInSource(ISoundIn soundIn)
        {
            _soundIn = soundIn;
            _soundIn.DataAvailable += OnDataAvailable;
        }

        public bool FillWithZeros { get; set; }

        public event EventHandler<DataAvailableEventArgs> DataAvailable;

        public WaveFormat WaveFormat { get { return _soundIn.WaveFormat; } }

        private void OnDataAvailable(object sender, DataAvailableEventArgs e)
        {
            lock (_lock)
            {
                // At most ten seconds are kept for a reader that falls behind; the oldest go first.
                int max = Math.Max(WaveFormat.BytesPerSecond * 10, e.ByteCount);
                int drop = Math.Max(0, _length + e.ByteCount - max);
                _start += drop;
                _length -= drop;
                if (_start + _length + e.ByteCount > _buffer.Length)
                {
                    byte[] grown = new byte[Math.Max(_buffer.Length, _length + e.ByteCount) * 2];
                    Buffer.BlockCopy(_buffer, _start, grown, 0, _length);
                    _buffer = grown;
                    _start = 0;
                }
                Buffer.BlockCopy(e.Data, e.Offset, _buffer, _start + _length, e.ByteCount);
                _length += e.ByteCount;
            }
            DataAvailable?.Invoke(this, e);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            count -= count % WaveFormat.BlockAlign;
            lock (_lock)
            {
                int read = Math.Min(count, _length - _length % WaveFormat.BlockAlign);
                Buffer.BlockCopy(_buffer, _start, buffer, offset, read);
                _start += read;
                _length -= read;
                if (!FillWithZeros)
                    return read;
                Array.Clear(buffer, offset + read, count - read);
                return count;
            }
        }

        public void Dispose()
        {
            _soundIn.DataAvailable -= OnDataAvailable;
        }
    }

    public class SingleBlockReadEventArgs : EventArgs
    {
        public SingleBlockReadEventArgs(float left, float right)
        {
            Left = left;
            Right = right;
        }

        public float Left { get; private set; }
        public float Right { get; private set; }
    }

    /// <summary>Passes the samples through and raises SingleBlockRead for every frame read.</summary>
    public class SingleBlockNotificationStream : SampleStage
    {
        public SingleBlockNotificationStream(ISampleSource source) : base(source, source.WaveFormat) { }

        public event EventHandler<SingleBlockReadEventArgs> SingleBlockRead;

        public override int Read(float[] buffer, int offset, int count)
        {
            int read = Source.Read(buffer, offset, count);
            int channels = WaveFormat.Channels;
            var handler = SingleBlockRead;
            if (handler != null)
                for (int i = 0; i + channels <= read; i += channels)
                    handler(this, new SingleBlockReadEventArgs(buffer[offset + i], buffer[offset + i + Math.Min(1, channels - 1)]));
            return read;
        }
    }
}

namespace CSCore.Streams.Effects
{
    // The recorders import this namespace and use nothing from it; a namespace exists only through a type.
    internal static class NamespaceMarker { }
}
