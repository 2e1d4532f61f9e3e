// WaveWriter: replacement for CSCore's RIFF WAV writer (CSCore is not served here).
// MediaFoundationEncoder: plain stand-in for Windows' Media Foundation encoders, which are not here;
// it hands the PCM to Debian's ffmpeg (a process reading its standard input), which writes the file.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace CSCore.Codecs.WAV
{
    public class WaveWriter : IDisposable
    {
        private readonly BinaryWriter _writer;
        private long _dataLength;
        private bool _disposed;

        public WaveWriter(string fileName, WaveFormat format)
        {
            _writer = new BinaryWriter(File.Create(fileName));
            _writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            _writer.Write(0);
            _writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            _writer.Write(16);
            _writer.Write((short)format.WaveFormatTag);
            _writer.Write((short)format.Channels);
            _writer.Write(format.SampleRate);
            _writer.Write(format.BytesPerSecond);
            _writer.Write((short)format.BlockAlign);
            _writer.Write((short)format.BitsPerSample);
            _writer.Write(Encoding.ASCII.GetBytes("data"));
            _writer.Write(0);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            _writer.Write(buffer, offset, count);
            _dataLength += count;
        }

        /// <summary>Writes the chunk sizes into the header and closes the file; a second call does nothing.</summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _writer.Seek(4, SeekOrigin.Begin);
            _writer.Write((int)(36 + _dataLength));
            _writer.Seek(40, SeekOrigin.Begin);
            _writer.Write((int)_dataLength);
            _writer.Dispose();
        }
    }
}

namespace CSCore.MediaFoundation
{
    public class MediaFoundationEncoder : IDisposable
    {
        private readonly Process _ffmpeg;
        private readonly StringBuilder _errors = new StringBuilder();
        private bool _disposed;

        public static MediaFoundationEncoder CreateMP3Encoder(WaveFormat sourceFormat, string targetFileName, int bitRate)
        {
            return new MediaFoundationEncoder(sourceFormat, targetFileName, "mp3", "libmp3lame", bitRate);
        }

        /// <summary>AAC in an MPEG-4 container, as Media Foundation writes it.</summary>
        public static MediaFoundationEncoder CreateAACEncoder(WaveFormat sourceFormat, string targetFileName, int bitRate)
        {
            return new MediaFoundationEncoder(sourceFormat, targetFileName, "mp4", "aac", bitRate);
        }

        public static MediaFoundationEncoder CreateWMAEncoder(WaveFormat sourceFormat, string targetFileName, int bitRate)
        {
            return new MediaFoundationEncoder(sourceFormat, targetFileName, "asf", "wmav2", bitRate);
        }

        /// <summary>
        /// The stand-in's own entry for the part's other encoders: an ffmpeg container (muxer) and codec,
        /// the bit rate in bit/s and any further ffmpeg output options.
        /// </summary>
        public MediaFoundationEncoder(WaveFormat sourceFormat, string targetFileName, string container, string codec, int bitRate, params string[] options)
        {
            string input = sourceFormat.WaveFormatTag == AudioEncoding.IeeeFloat ? "f32le"
                : sourceFormat.BitsPerSample == 8 ? "u8" : "s" + sourceFormat.BitsPerSample + "le";
            string arguments = string.Format(CultureInfo.InvariantCulture,
                "-hide_banner -loglevel error -y -f {0} -ar {1} -ac {2} -i pipe:0 -c:a {3} -b:a {4} {5} -f {6} \"{7}\"",
                input, sourceFormat.SampleRate, sourceFormat.Channels, codec, bitRate, string.Join(" ", options), container,
                Path.GetFullPath(targetFileName));
            _ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            });
            _ffmpeg.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_errors) _errors.AppendLine(e.Data); };
            _ffmpeg.BeginErrorReadLine();
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            _ffmpeg.StandardInput.BaseStream.Write(buffer, offset, count);
        }

        /// <summary>Ends the input and waits for ffmpeg to finish the file; a second call does nothing.</summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _ffmpeg.StandardInput.Close();
            _ffmpeg.WaitForExit();
            if (_ffmpeg.ExitCode != 0)
                throw new IOException("The encoder failed: " + _errors.ToString().Trim());
        }
    }
}
