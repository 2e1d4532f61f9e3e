/*
 * Writes recorded PCM to a WAV file, converting it on the way to the format cACM last chose, or
 * keeping the input's own format when none was chosen. Init builds a chain that reads from a
 * PcmQueue, changes the sample rate, channel count and sample size, and opens the WaveWriter. Each
 * Encode appends the new bytes to the queue and drains all that the chain can produce into the
 * file, and Close disposes the writer. Init must run before Encode.
 */
using System;
using System.Collections.Generic;
using CSCore;
using CSCore.Codecs.WAV;

namespace AudioConverterLib
{
    /// <summary>Writes the PCM it is given as a WAV file in the format cACM.GetWFX chose (the input's own when none).</summary>
    public class EncoderACM : AudioEncoder
    {
        private PcmQueue _input;
        private IWaveSource _converted;
        private WaveWriter _writer;
        private byte[] _block;

        public override bool Init(int sampleRate, short bitsPerSample, short channels, string fileName, List<TagItem> tags)
        {
            _input = new PcmQueue(PcmFormat(sampleRate, bitsPerSample, channels));
            // WFX is shared static state from the last cACM.GetWFX, read once here, so the choice
            // must be made before Init.
            WaveFormat target = cACM.WFX ?? _input.WaveFormat;
            IWaveSource source = _input.ChangeSampleRate(target.SampleRate);
            // Any target that is not mono is made stereo.
            source = target.Channels == 1 ? source.ToMono() : source.ToStereo();
            _converted = source.ToSampleSource().ToWaveSource(target.BitsPerSample);
            _writer = new WaveWriter(fileName, _converted.WaveFormat);
            // One second of output per read: at 44100 Hz, 16-bit stereo this is 176400 bytes.
            _block = new byte[_converted.WaveFormat.BytesPerSecond];
            return true;
        }

        public override bool Encode(byte[] buffer, int count, ref int written)
        {
            _input.Add(buffer, count);
            int read;
            // Reads until the chain returns 0, that is, until less than one whole input frame
            // remains queued; that remainder waits for the next Encode.
            while ((read = _converted.Read(_block, 0, _block.Length)) > 0)
                _writer.Write(_block, 0, read);
            written += count;
            return true;
        }

        public override void Close()
        {
            _writer.Dispose();
        }

        /// <summary>The PCM handed to Encode, read by the conversion chain as it comes.</summary>
        private class PcmQueue : IWaveSource
        {
            private byte[] _data = new byte[0];
            private int _start;

            public PcmQueue(WaveFormat format) { WaveFormat = format; }

            public WaveFormat WaveFormat { get; private set; }

            public void Add(byte[] buffer, int count)
            {
                // The unread bytes move to the front and the new ones follow them: 3 bytes left
                // plus 1000 new gives an array of 1003.
                var data = new byte[_data.Length - _start + count];
                Buffer.BlockCopy(_data, _start, data, 0, _data.Length - _start);
                Buffer.BlockCopy(buffer, 0, data, _data.Length - _start, count);
                _data = data;
                _start = 0;
            }

            public int Read(byte[] buffer, int offset, int count)
            {
                // Only whole frames are handed out. The request is rounded down to BlockAlign and
                // capped at the whole frames queued, so with BlockAlign 8, a request for 100 with
                // 45 bytes queued returns 40 and leaves 5.
                int read = Math.Min(count - count % WaveFormat.BlockAlign, (_data.Length - _start) / WaveFormat.BlockAlign * WaveFormat.BlockAlign);
                Buffer.BlockCopy(_data, _start, buffer, offset, read);
                _start += read;
                return read;
            }

            public void Dispose() { }
        }
    }
}
