// Replacement for the spectrum visualization that the recorders draw with (not served here): only the
// members the recorders call. The FFT is handed on to NAudio.Core's.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using CSCore.DSP;
using NAudio.Dsp;

namespace WinformsVisualization.Visualization
{
    public enum ScalingStrategy
    {
        Decibel
    }

    /// <summary>Keeps the last FftSize samples (left and right mixed) for an FFT.</summary>
    public class BasicSpectrumProvider
    {
        private readonly float[] _samples;
        private int _next;
        private long _added;

        public BasicSpectrumProvider(int channels, int sampleRate, FftSize fftSize)
        {
            SampleRate = sampleRate;
            _samples = new float[(int)fftSize];
        }

        public int SampleRate { get; private set; }

        public void Add(float left, float right)
        {
            lock (_samples)
            {
                _samples[_next] = (left + right) / 2;
                _next = (_next + 1) % _samples.Length;
                _added++;
            }
        }

        /// <summary>
        /// The magnitudes of the first half of the spectrum (Hann window), scaled so that a full-scale
        /// sine reads 1; false while no sample has been added.
        /// </summary>
        public bool GetFftData(float[] magnitudes)
        {
            int n = _samples.Length;
            var data = new Complex[n];
            lock (_samples)
            {
                if (_added == 0)
                    return false;
                for (int i = 0; i < n; i++)
                    data[i].X = (float)(_samples[(_next + i) % n] * FastFourierTransform.HannWindow(i, n));
            }
            FastFourierTransform.FFT(true, (int)Math.Log(n, 2), data);
            for (int i = 0; i < magnitudes.Length && i < n / 2; i++)
                magnitudes[i] = 4 * (float)Math.Sqrt(data[i].X * data[i].X + data[i].Y * data[i].Y);
            return true;
        }
    }

    public class LineSpectrum
    {
        private const double MinDecibel = -90;
        private const double MinFrequency = 20, MaxFrequency = 20000;
        private readonly int _fftSize;
        private float[] _bars = new float[0];

        public LineSpectrum(FftSize fftSize)
        {
            _fftSize = (int)fftSize;
        }

        public BasicSpectrumProvider SpectrumProvider { get; set; }
        public bool UseAverage { get; set; }
        public int BarCount { get; set; } = 50;
        public int BarSpacing { get; set; } = 2;
        public bool IsXLogScale { get; set; }
        public ScalingStrategy ScalingStrategy { get; set; }

        /// <summary>The mean bar height of the last picture, from 0 to 100 of its height.</summary>
        public float MeterOutAverage { get; private set; }

        /// <summary>A picture of BarCount bars on the dB scale; null while there is no data or the size is empty.</summary>
        public Bitmap CreateSpectrumLine(Size size, Color color1, Color color2, Color background, bool highQuality)
        {
            var magnitudes = new float[_fftSize / 2];
            if (size.Width <= 0 || size.Height <= 0 || BarCount <= 0 || !SpectrumProvider.GetFftData(magnitudes))
                return null;

            float[] bars = BarHeights(magnitudes);
            MeterOutAverage = bars.Length == 0 ? 0 : 100 * (float)System.Linq.Enumerable.Average(bars);

            var bitmap = new Bitmap(size.Width, size.Height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (var brush = new LinearGradientBrush(new Rectangle(0, 0, size.Width, size.Height + 1), color2, color1, LinearGradientMode.Vertical))
            {
                graphics.SmoothingMode = highQuality ? SmoothingMode.AntiAlias : SmoothingMode.HighSpeed;
                graphics.Clear(background);
                float width = Math.Max(1f, (size.Width - BarSpacing * (BarCount - 1f)) / BarCount);
                for (int i = 0; i < bars.Length; i++)
                {
                    float height = bars[i] * size.Height;
                    if (height > 0)
                        graphics.FillRectangle(brush, i * (width + BarSpacing), size.Height - height, width, height);
                }
            }
            return bitmap;
        }

        /// <summary>Each bar is the loudest bin of its frequency band, 0 at MinDecibel and below, 1 at 0 dB.</summary>
        private float[] BarHeights(float[] magnitudes)
        {
            double maxFrequency = Math.Min(MaxFrequency, SpectrumProvider.SampleRate / 2.0);
            double binWidth = (double)SpectrumProvider.SampleRate / _fftSize;
            var bars = new float[BarCount];
            for (int i = 0; i < BarCount; i++)
            {
                double low = Frequency(i, maxFrequency), high = Frequency(i + 1, maxFrequency);
                int first = (int)(low / binWidth), last = Math.Max(first, (int)(high / binWidth) - 1);
                float peak = 0;
                for (int bin = first; bin <= last && bin < magnitudes.Length; bin++)
                    peak = Math.Max(peak, magnitudes[bin]);
                double db = peak > 0 ? 20 * Math.Log10(peak) : MinDecibel;
                bars[i] = (float)Math.Max(0, Math.Min(1, (db - MinDecibel) / -MinDecibel));
            }
            if (UseAverage && _bars.Length == BarCount)
                for (int i = 0; i < BarCount; i++)
                    bars[i] = (bars[i] + _bars[i]) / 2;
            _bars = bars;
            return bars;
        }

        private double Frequency(int bar, double maxFrequency)
        {
            double part = (double)bar / BarCount;
            return IsXLogScale
                ? MinFrequency * Math.Pow(maxFrequency / MinFrequency, part)
                : MinFrequency + (maxFrequency - MinFrequency) * part;
        }
    }
}
