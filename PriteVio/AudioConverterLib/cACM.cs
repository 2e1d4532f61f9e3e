// Plain stand-in for Windows' Audio Compression Manager, a host service that is not here: its driver
// list is the PCM tag alone, whose formats are the PCM conversions of the g_* source format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CSCore;

namespace AudioConverterLib
{
    public static class cACM
    {
        public enum ACM_FORMATENUMF
        {
            ACM_FORMATENUMF_CONVERT = 0x00100000
        }

        private const int WAVE_FORMAT_PCM = 0x0001;
        private static readonly int[] PcmRates = { 8000, 11025, 12000, 16000, 22050, 24000, 32000, 44100, 48000 };

        /// <summary>Each format tag's name with the texts of its formats, from the last ACMEnumCodecs.</summary>
        public static Dictionary<string, List<string>> acmTags = new Dictionary<string, List<string>>();

        public static ACM_FORMATENUMF ACMFormat = ACM_FORMATENUMF.ACM_FORMATENUMF_CONVERT;
        public static int g_wFormatTag = WAVE_FORMAT_PCM;
        public static int g_nSamplesPerSec = 44100;
        public static short g_nChannels = 2;
        public static short g_wBitsPerSample = 16;

        /// <summary>The format the last GetWFX chose, or null when it found none.</summary>
        public static WaveFormat WFX { get; private set; }

        /// <summary>Lists the PCM tag with every PCM format that the g_* source can be converted to.</summary>
        public static void ACMEnumCodecs()
        {
            var formats = new List<string>();
            bool source = g_wFormatTag == WAVE_FORMAT_PCM && PcmRates.Contains(g_nSamplesPerSec)
                && (g_nChannels == 1 || g_nChannels == 2) && (g_wBitsPerSample == 8 || g_wBitsPerSample == 16);
            if (source && ACMFormat == ACM_FORMATENUMF.ACM_FORMATENUMF_CONVERT)
                foreach (int rate in PcmRates)
                    foreach (int bits in new[] { 8, 16 })
                        foreach (int channels in new[] { 1, 2 })
                            formats.Add(FormatText(rate, bits, channels));
            acmTags = new Dictionary<string, List<string>> { { "PCM", formats } };
        }

        /// <summary>Chooses the named format of the named tag for EncoderACM; false when the last enumeration has none such.</summary>
        public static bool GetWFX(string tag, string format)
        {
            List<string> formats;
            WFX = null;
            if (!acmTags.TryGetValue(tag ?? "", out formats) || !formats.Contains(format))
                return false;
            foreach (int rate in PcmRates)
                foreach (int bits in new[] { 8, 16 })
                    foreach (int channels in new[] { 1, 2 })
                        if (FormatText(rate, bits, channels) == format)
                            WFX = new WaveFormat(rate, bits, channels);
            return true;
        }

        /// <summary>As "44.100 kHz, 16 Bit, Stereo".</summary>
        private static string FormatText(int rate, int bits, int channels)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:0.000} kHz, {1} Bit, {2}", rate / 1000.0, bits, channels == 1 ? "Mono" : "Stereo");
        }
    }
}
