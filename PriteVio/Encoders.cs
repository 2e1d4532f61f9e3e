using System;
using CSCore;
using CSCore.MediaFoundation;

namespace PriteVio
{
    public static class MP2Extended
    {
        /// <summary>An MPEG-1 Layer II encoder, at the bit rate in bit/s.</summary>
        public static MediaFoundationEncoder CreateMP2Encoder(WaveFormat sourceFormat, string targetFileName, int bitRate)
        {
            return new MediaFoundationEncoder(sourceFormat, targetFileName, "mp2", "mp2", bitRate);
        }
    }
}

namespace VelsaFenPlayer
{
    /// <summary>An endless source of silence, 44.1 kHz, 16 bit, stereo.</summary>
    public class SilenceGenerator : IWaveSource
    {
        public WaveFormat WaveFormat { get; } = new WaveFormat(44100, 16, 2);

        public int Read(byte[] buffer, int offset, int count)
        {
            count -= count % WaveFormat.BlockAlign;
            Array.Clear(buffer, offset, count);
            return count;
        }

        public void Dispose() { }
    }
}
