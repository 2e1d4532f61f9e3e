// Replacement for CSCore's stream chain (CSCore is not served here): wave and sample sources and the
// conversions the recorders build on them. Only the members the project calls; resampling is handed on
// to NAudio.Core's WDL resampler.
using System;
using NAudio.Wave.SampleProviders;

namespace CSCore
{
    /// <summary>
    /// Only Pcm and IeeeFloat exist in this stub, while CSCore's AudioEncoding lists many more
    /// encodings.
    /// </summary>
    public enum AudioEncoding : short
    {
        Pcm = 1,
        IeeeFloat = 3
    }

    public class WaveFormat
    {
        public WaveFormat() : this(44100, 16, 2) { }

        public WaveFormat(int sampleRate, int bits, int channels) : this(sampleRate, bits, channels, AudioEncoding.Pcm) { }

        public WaveFormat(int sampleRate, int bits, int channels, AudioEncoding encoding)
        {
            SampleRate = sampleRate;
            BitsPerSample = bits;
            Channels = channels;
            WaveFormatTag = encoding;
        }

        public int SampleRate { get; private set; }
        public int BitsPerSample { get; private set; }
        public int Channels { get; private set; }
        public AudioEncoding WaveFormatTag { get; private set; }
        public int BytesPerSample { get { return BitsPerSample / 8; } }
        public int BlockAlign { get { return Channels * BytesPerSample; } }
        public int BytesPerSecond { get { return SampleRate * BlockAlign; } }
    }

    public interface IWaveSource : IDisposable
    {
        WaveFormat WaveFormat { get; }
        int Read(byte[] buffer, int offset, int count);
    }

    public interface ISampleSource : IDisposable
    {
        WaveFormat WaveFormat { get; }
        int Read(float[] buffer, int offset, int count);
    }

    public static class FluentExtensions
    {
        public static ISampleSource ToSampleSource(this IWaveSource source)
        {
            return new WaveToSampleSource(source);
        }

        /// <summary>32-bit IEEE float, the library's default sample format.</summary>
        public static IWaveSource ToWaveSource(this ISampleSource source)
        {
            return ToWaveSource(source, 32);
        }

        public static IWaveSource ToWaveSource(this ISampleSource source, int bits)
        {
            return new SampleToWaveSource(source, bits);
        }

        public static IWaveSource ChangeSampleRate(this IWaveSource source, int sampleRate)
        {
            if (source.WaveFormat.SampleRate == sampleRate)
                return source;
            return new ResamplerSource(source.ToSampleSource(), sampleRate).ToWaveSource();
        }

        public static IWaveSource ToMono(this IWaveSource source)
        {
            return ChangeChannels(source, 1);
        }

        public static IWaveSource ToStereo(this IWaveSource source)
        {
            return ChangeChannels(source, 2);
        }

        private static IWaveSource ChangeChannels(IWaveSource source, int channels)
        {
            if (source.WaveFormat.Channels == channels)
                return source;
            return new ChannelSource(source.ToSampleSource(), channels).ToWaveSource(source.WaveFormat.BitsPerSample);
        }
    }

    /// <summary>Base of the sample stages: holds the source and disposes it with the stage.</summary>
    public abstract class SampleStage : ISampleSource
    {
        protected readonly ISampleSource Source;

        protected SampleStage(ISampleSource source, WaveFormat format)
        {
            Source = source;
            WaveFormat = format;
        }

        public WaveFormat WaveFormat { get; private set; }
        public abstract int Read(float[] buffer, int offset, int count);
        public void Dispose() { Source.Dispose(); }
    }

    internal static class SampleCodec
    {
        public static float Decode(byte[] data, int index, WaveFormat format)
        {
            switch (format.BitsPerSample)
            {
                case 8: return (data[index] - 128) / 128f;
                case 16: return BitConverter.ToInt16(data, index) / 32768f;
                case 24: return ((data[index] << 8 | data[index + 1] << 16 | data[index + 2] << 24) >> 8) / 8388608f;
                default:
                    return format.WaveFormatTag == AudioEncoding.IeeeFloat
                        ? BitConverter.ToSingle(data, index)
                        : BitConverter.ToInt32(data, index) / 2147483648f;
            }
        }

        public static void Encode(float sample, byte[] data, int index, WaveFormat format)
        {
            if (format.WaveFormatTag == AudioEncoding.IeeeFloat)
            {
                Buffer.BlockCopy(BitConverter.GetBytes(sample), 0, data, index, 4);
                return;
            }
            double full = Math.Pow(2, format.BitsPerSample - 1);
            long value = (long)Math.Round(Math.Max(-1.0, Math.Min(1.0, sample)) * full);
            value = Math.Min(value, (long)full - 1);
            if (format.BitsPerSample == 8)
                value += 128;
            for (int b = 0; b < format.BytesPerSample; b++)
                data[index + b] = (byte)(value >> (8 * b));
        }
    }

    internal class WaveToSampleSource : ISampleSource
    {
        private readonly IWaveSource _source;
        private byte[] _bytes = new byte[0];

        public WaveToSampleSource(IWaveSource source)
        {
            _source = source;
            WaveFormat = new WaveFormat(source.WaveFormat.SampleRate, 32, source.WaveFormat.Channels, AudioEncoding.IeeeFloat);
        }

        public WaveFormat WaveFormat { get; private set; }

        public int Read(float[] buffer, int offset, int count)
        {
            WaveFormat format = _source.WaveFormat;
            count -= count % format.Channels;
            int size = count * format.BytesPerSample;
            if (_bytes.Length < size)
                _bytes = new byte[size];
            int read = _source.Read(_bytes, 0, size);
            int samples = read / format.BytesPerSample;
            for (int i = 0; i < samples; i++)
                buffer[offset + i] = SampleCodec.Decode(_bytes, i * format.BytesPerSample, format);
            return samples;
        }

        public void Dispose() { _source.Dispose(); }
    }

    internal class SampleToWaveSource : IWaveSource
    {
        private readonly ISampleSource _source;
        private float[] _samples = new float[0];

        public SampleToWaveSource(ISampleSource source, int bits)
        {
            _source = source;
            WaveFormat = new WaveFormat(source.WaveFormat.SampleRate, bits, source.WaveFormat.Channels,
                bits == 32 ? AudioEncoding.IeeeFloat : AudioEncoding.Pcm);
        }

        public WaveFormat WaveFormat { get; private set; }

        public int Read(byte[] buffer, int offset, int count)
        {
            int wanted = count / WaveFormat.BlockAlign * WaveFormat.Channels;
            if (_samples.Length < wanted)
                _samples = new float[wanted];
            int read = _source.Read(_samples, 0, wanted);
            for (int i = 0; i < read; i++)
                SampleCodec.Encode(_samples[i], buffer, offset + i * WaveFormat.BytesPerSample, WaveFormat);
            return read * WaveFormat.BytesPerSample;
        }

        public void Dispose() { _source.Dispose(); }
    }

    /// <summary>Mixes every channel down to mono, or spreads mono over both channels of stereo.</summary>
    internal class ChannelSource : SampleStage
    {
        private float[] _in = new float[0];

        public ChannelSource(ISampleSource source, int channels)
            : base(source, new WaveFormat(source.WaveFormat.SampleRate, 32, channels, AudioEncoding.IeeeFloat)) { }

        public override int Read(float[] buffer, int offset, int count)
        {
            int inChannels = Source.WaveFormat.Channels, outChannels = WaveFormat.Channels;
            int frames = count / outChannels;
            if (_in.Length < frames * inChannels)
                _in = new float[frames * inChannels];
            int read = Source.Read(_in, 0, frames * inChannels) / inChannels;
            for (int f = 0; f < read; f++)
            {
                float mix = 0;
                for (int c = 0; c < inChannels; c++)
                    mix += _in[f * inChannels + c];
                for (int c = 0; c < outChannels; c++)
                    buffer[offset + f * outChannels + c] = outChannels == 1 ? mix / inChannels : _in[f * inChannels + Math.Min(c, inChannels - 1)];
            }
            return read * outChannels;
        }
    }

    /// <summary>Sample-rate conversion by NAudio's WDL resampler, reading the source as it delivers.</summary>
    internal class ResamplerSource : SampleStage, NAudio.Wave.ISampleProvider
    {
        private readonly WdlResamplingSampleProvider _resampler;

        public ResamplerSource(ISampleSource source, int sampleRate)
            : base(source, new WaveFormat(sampleRate, 32, source.WaveFormat.Channels, AudioEncoding.IeeeFloat))
        {
            _resampler = new WdlResamplingSampleProvider(this, sampleRate);
        }

        NAudio.Wave.WaveFormat NAudio.Wave.ISampleProvider.WaveFormat
        {
            get { return NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(Source.WaveFormat.SampleRate, Source.WaveFormat.Channels); }
        }

        int NAudio.Wave.ISampleProvider.Read(float[] buffer, int offset, int count)
        {
            return Source.Read(buffer, offset, count);
        }

        public override int Read(float[] buffer, int offset, int count)
        {
            return _resampler.Read(buffer, offset, count - count % WaveFormat.Channels);
        }
    }
}

namespace CSCore.DSP
{
    public enum FftSize
    {
        /// <summary>
        /// Only Fft4096 exists in this stub; CSCore's FftSize also offers smaller and larger sizes.
        /// </summary>
        Fft4096 = 4096
    }
}
