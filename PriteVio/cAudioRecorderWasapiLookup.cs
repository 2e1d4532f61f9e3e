/*
 * Records whatever an active playback device is rendering, through WASAPI loopback, into FileName
 * as WAV, a Media Foundation format (AAC, MP2, MP3, WMA) or an AudioConverterLib format (APE, OGG,
 * ACM). Start launches a BackgroundWorker whose DoWork builds the capture and conversion chain,
 * plays silence on the same device, and then polls _bStop until Stop sets it. Each captured chunk
 * is written from the DataAvailable handler and reported through ReportProgress, which
 * ProgressChanged turns into RecordStart, RecordProgress or RecordError. RunWorkerCompleted raises
 * RecordDone. When AudioVisualization is set, a second loopback capture feeds an FFT line spectrum
 * that a timer redraws, and the spectrum average becomes MeterIn, which the StartOnNoise wait
 * reads.
 */
using VelsaFenPlayer;
using PriteVio;
using CSCore;
using CSCore.CoreAudioAPI;
using CSCore.Codecs.WAV;
using CSCore.MediaFoundation;
using CSCore.SoundIn;
using CSCore.SoundOut;
using CSCore.Streams;
using System;
using System.ComponentModel;
using System.Linq;
using WinformsVisualization.Visualization;

//Visualization
using System.Collections.Generic;
using System.Timers;

namespace PriteVio
{
    /// <summary>
    /// Set the format, device and output properties before calling Start, because DoWork reads them
    /// while it builds the chain; Stop ends the recording.
    /// </summary>
    public class cAudioRecorderWasapiLookup:cAudioRecorder
    {
        //Visualization
        #region Visualization
        private LineSpectrum _lineSpectrum;
        /// <summary>
        /// Visualization chain owned by RunVisualization and released by StopVisualization: the
        /// 16-bit wave source that is drained, and the loopback capture that feeds it.
        /// </summary>
        private IWaveSource _source;
        private WasapiCapture _soundIn;
        /// <summary>
        /// Released by StopVisualization whenever it is set; RunVisualization does not set it.
        /// </summary>
        private ISoundOut _soundOut;
        #endregion

        #region Visualization Events
        /// <summary>
        /// Carries one integer, Current, which is set once in the constructor and is read-only from
        /// outside.
        /// </summary>
        public class ProgressEventArgs : EventArgs
        {
            public ProgressEventArgs(int current)
            {
                Current = current;
            }

            public int Current { get; private set; }
        }
        #endregion

        MediaFoundationEncoder encoder;

        /// <summary>
        /// Filled by RunWorkerCompleted from a worker exception, then passed to RecordError
        /// subscribers.
        /// </summary>
        public MessageArgs MessageArgs { get; set; }
        /// <summary>
        /// Replaced with a fresh instance right before each PROGRESS report; ProgressChanged reads
        /// it back from the recorder that is passed as UserState.
        /// </summary>
        public ProgressArgs ProgressArgs { get; set; }

        #region WORKER_STATE

        /// <summary>
        /// These values go to ReportProgress as ProgressPercentage rather than as percentages, and
        /// ProgressChanged switches on them; it handles START, PROGRESS and ERROR.
        /// </summary>
        const int WORKER_STATE_START = 1;
        const int WORKER_STATE_PROGRESS = 2;
        const int WORKER_STATE_DONE = 3;
        const int WORKER_STATE_ABORTED = 4;
        const int WORKER_STATE_ERROR = 5;

        /// <summary>
        /// Written before each report, so it holds the last state reported by the worker or by the
        /// spectrum timer.
        /// </summary>
        private int WORKER_STATE { get; set; }

        #endregion

        public event EventHandler RecordDone;
        public event EventHandler RecordStart;
        /// <summary>
        /// Raised on the thread that handles ProgressChanged, once for every PROGRESS report,
        /// whether it comes from a captured chunk or from a drawn spectrum frame.
        /// </summary>
        public event OnRecordProgressEventHandler RecordProgress;
        public event OnRecordErrorEventHandler RecordError;

        public AudioVisualization AudioVisualization { get; set; }
        public AudioMeter AudioMeter { get; set; }

        #region IAudioRecorder - EventHandlers
        /// <summary>
        /// Interface subscriptions are forwarded to the public RecordDone under objectLock, so
        /// handlers added through cAudioRecorder or through the class share one invocation list.
        /// </summary>
        event EventHandler cAudioRecorder.RecordDone
        {
            add { lock (objectLock) { this.RecordDone += value; } }
            remove { lock (objectLock) { this.RecordDone -= value; } }
        }
        #endregion

        #region IAudioRecorder - Properties

        public string FileName { get; set; }
        /// <summary>
        /// Start sets this to true; the end of each format branch and RunWorkerCompleted set it
        /// back to false.
        /// </summary>
        public bool IsRecording { get; set; }

        #endregion

        #region Parameters

        private Object objectLock = new Object();

        public Mode Mode { get; set; } = Mode.WasapiCapture;
        /// <summary>
        /// Multiplied by 1000 for the encoders, so the default of 192 becomes 192000 bit/s.
        /// </summary>
        public int Bitrate { get; set; } = 192; //kbit/s
        /// <summary>
        /// Index into the list of active render devices, used by both DoWork and RunVisualization;
        /// an index past the end of that list throws on lookup.
        /// </summary>
        public int DeviceIndex { get; set; } = 0;

        /// <summary>
        /// When true, the worker polls MeterIn every 50 ms and calls capture.Start only once
        /// MeterIn exceeds StartOnNoiseVal. This class updates MeterIn only while
        /// AudioVisualization is set.
        /// </summary>
        public bool StartOnNoise { get; set; } = false;
        public float StartOnNoiseVal { get; set; } = 1F;

        public Format Format { get; set; } = Format.MP3;

        /// <summary>
        /// Target format for the conversion chain: the sample rate applies to every format, the bit
        /// depth only to WAV, ACM and APE, and a channel count of 1 gives mono while any other
        /// value gives stereo.
        /// </summary>
        public int SourceSamplerate { get; set; } = 44100; 
        public int SourceBits { get; set; } = 16;
        public int SourceChannels { get; set; } = 2;

        /// <summary>
        /// Reports progress and supports cancellation (configured in the constructor);
        /// ProgressChanged and RunWorkerCompleted are raised on the synchronization context that
        /// was current when Start called RunWorkerAsync.
        /// </summary>
        private System.ComponentModel.BackgroundWorker backgroundWorker = new System.ComponentModel.BackgroundWorker();

        /// <summary>
        /// Passed to both the loopback capture and the silence output in DoWork; RunVisualization's
        /// capture does not use it.
        /// </summary>
        public int Latency { get; set; }

        /// <summary>
        /// Set from the spectrum average on each PROGRESS report while AudioVisualization is set,
        /// and read by the StartOnNoise wait in DoWork.
        /// </summary>
        public float MeterIn { get; set; }

        #endregion

        #region Constructor/Destructor
        /// <summary>
        /// Progress reporting must stay enabled, because ReportProgress throws
        /// InvalidOperationException when WorkerReportsProgress is false.
        /// </summary>
        public cAudioRecorderWasapiLookup()
        {
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.DoWork += new DoWorkEventHandler(backgroundWorker_DoWork);
            backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(backgroundWorker_ProgressChanged);
            backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker_RunWorkerCompleted);
        }

        ~cAudioRecorderWasapiLookup()
        {
            try
            {
            }
            catch
            {

            }
        }
        #endregion

        #region AAC
        /// <summary>
        /// Reads the device's peak meter once and disposes it; any nonzero peak counts as playing,
        /// so even very faint output returns true.
        /// </summary>
        public static bool IsAudioPlaying(MMDevice device)
        {
            using (var meter = AudioMeterInformation.FromDevice(device))
            {
                return meter.PeakValue > 0;
            }
        }
        #endregion

        #region ACM

        /// <summary>
        /// Used only in the ACM case of GetEncCls, where both strings go to cACM.GetWFX.
        /// </summary>
        public string ACMTag { get; set; } = "PCM";
        public string ACMFormat { get; set; } = "44.100 kHz, 16 Bit, Stereo";

        #endregion

        /// <summary>
        /// All three encoders are constructed, but only the one chosen by Format is returned; ACM
        /// is the default for any Format outside ACM, OGG and APE. For OGG the minimum, maximum and
        /// nominal bitrate are all set to the same value, for example 192 kbit/s becomes 192000 for
        /// each.
        /// </summary>
        private AudioConverterLib.AudioEncoder GetEncCls()
        {
            AudioConverterLib.EncoderOGG encOGG = new AudioConverterLib.EncoderOGG();
            AudioConverterLib.EncoderAPE encAPE = new AudioConverterLib.EncoderAPE();
            AudioConverterLib.EncoderACM encACM = new AudioConverterLib.EncoderACM();

            AudioConverterLib.AudioEncoder returnVal = encACM;

            switch (this.Format)
            {
                //ACM
                case Format.ACM:
                    AudioConverterLib.cACM.GetWFX(ACMTag, ACMFormat);
                    returnVal = encACM;
                    break;
                //OGG
                case Format.OGG:
                    encOGG.Mode = AudioConverterLib.EncoderOGG.OggEncoderMode.Bitrate;
                    encOGG.BitrateMax = this.Bitrate * 1000;
                    encOGG.BitrateMin = this.Bitrate * 1000;
                    encOGG.BitrateNominal = this.Bitrate * 1000;
                    returnVal = encOGG;
                    break;
                //APE
                case Format.APE:
                    encAPE.CompressionLevel = AudioConverterLib.EncoderAPE.APE_COMPRESSION_LEVELS.COMPRESSION_LEVEL_NORMAL;
                    returnVal = encAPE;
                    break;
            }

            return returnVal;
        }

        #region worker

        /// <summary>
        /// Runs on the worker thread. It throws when DeviceIndex is out of range or when encoder
        /// Init fails, and RunWorkerCompleted receives the exception in e.Error.
        /// </summary>
        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // mode is fixed to loopback, so dataFlow is always Render and the list holds output
            // devices, whose rendered audio is then recorded.
            Options.Core.CaptureMode mode = Options.Core.CaptureMode.WasapiLoopbackCapture;
            var dataFlow = mode == Options.Core.CaptureMode.WasapiCapture ? DataFlow.Capture : DataFlow.Render;

            MMDeviceCollection devices = MMDeviceEnumerator.EnumerateDevices(dataFlow, DeviceState.Active);
            // With no active device the worker returns at once, and RunWorkerCompleted still
            // raises RecordDone with no file written.
            if (!devices.Any())
            {
                Console.WriteLine("No devices found.");
                return;
            }

            MMDevice device = devices[this.DeviceIndex];

            using (WasapiCapture capture = new WasapiLoopbackCapture(this.Latency))
            {
                //initialize the selected device for recording
                capture.Device = device;
                // The device must be assigned and the capture initialized before SoundInSource
                // wraps it and before the handlers below call Start.
                capture.Initialize();

                //create a SoundInSource using our WasapiCapture instance and initialize it
                var soundInSource = new SoundInSource(capture) { FillWithZeros = false };

                //create a source, that converts the data provided by the
                //soundInSource to the target format
                IWaveSource convertedSource;

                // These three formats get the explicit SourceBits depth; the Media Foundation
                // formats and OGG keep the default bit depth of ToWaveSource.
                if (this.Format == Format.WAV || this.Format == Format.ACM || this.Format == Format.APE)
                    convertedSource = soundInSource
                        .ChangeSampleRate(SourceSamplerate) // sample rate
                        .ToSampleSource()
                        .ToWaveSource(SourceBits); // bits per sample
                else
                    convertedSource = soundInSource
                        .ChangeSampleRate(SourceSamplerate) // sample rate
                        .ToSampleSource()
                        .ToWaveSource();             // keep default bits per sample.

                // A loopback capture gets data only while the device renders something, so playing
                // silence on it keeps chunks arriving during quiet passages.
                IWaveSource silence = new SilenceGenerator();

                if (!devices.Any())
                {
                    Console.WriteLine("No devices found for playing silence.");
                }

                // This output plays on the same device that is being captured, and the using block
                // below disposes it.
                WasapiOut soundOut = new WasapiOut() { Latency = this.Latency, Device = device };
                soundOut.Latency = this.Latency;
                soundOut.Initialize(silence);
                soundOut.Play();


                // Applied after the bit conversion, so the writer sees SourceSamplerate, the
                // chosen depth and 1 or 2 channels.
                convertedSource = this.SourceChannels == 1 ?
                    convertedSource.ToMono() :
                    convertedSource.ToStereo();

                // Disposing convertedSource at the end of the block releases the whole conversion
                // chain built on soundInSource, and the silence output with it.
                using (soundOut)
                using (convertedSource)
                {
                    // The three format branches are separate checks; a Format that matches none of
                    // them leaves the block at once, and the worker completes without writing
                    // anything.
                    if (this.Format == Format.WAV)
                    {
                        using (WaveWriter wavwriter = new WaveWriter(FileName, convertedSource.WaveFormat))
                        {
                            // One second of audio at the converted format, for example 44100 Hz ×
                            // 2 channels × 2 bytes = 176400 bytes; each Read fills as much of it
                            // as is buffered.
                            byte[] buffer = new byte[convertedSource.WaveFormat.BytesPerSecond];
                            // Each chunk is drained in full. While paused, the data is still read
                            // but thrown away, so paused time is dropped from the file rather than
                            // held back.
                            soundInSource.DataAvailable += (s, aEvent) =>
                            {
                                int read;
                                while ((read = convertedSource.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    if (!_bPause)
                                    {
                                        WORKER_STATE = WORKER_STATE_PROGRESS;
                                        this.ProgressArgs = new ProgressArgs();
                                        backgroundWorker.ReportProgress(WORKER_STATE_PROGRESS, this);
                                        wavwriter.Write(buffer, 0, read);
                                    }
                                }
                            };

                            // If Stop is called before the level rises, capture is never started
                            // and the loop ends with an empty file.
                            if (StartOnNoise)
                            {
                                bool started = false;
                                while (!_bStop && !started)
                                {
                                    System.Threading.Thread.Sleep(50);
                                    if (this.MeterIn > StartOnNoiseVal)
                                    {
                                        capture.Start();
                                        started = true;
                                    }
                                }
                            }
                            else
                                capture.Start();

                            // START is reported only after capture has started, or after the wait
                            // ended because of Stop, so RecordStart does not fire during the noise
                            // wait.
                            WORKER_STATE = WORKER_STATE_START;
                            backgroundWorker.ReportProgress(WORKER_STATE_START, this);

                            // Stop only sets _bStop, so the recording ends within about one 100 ms
                            // sleep of the call.
                            while (!_bStop)
                            {
                                System.Threading.Thread.Sleep(100);
                            }
                            // Capture stops before the silence output, and both stop before the
                            // writer is disposed, so no chunk is written after the writer closes.
                            capture.Stop();
                            soundOut.Stop();

                            wavwriter.Dispose();
                            IsRecording = false;
                        }
                    }
                    // Every encoder below gets the same converted wave format, FileName, and
                    // Bitrate × 1000 as bits per second.
                    if (this.Format == Format.AAC ||
                        this.Format == Format.MP2 ||
                        this.Format == Format.MP3 ||
                        this.Format == Format.WMA)
                    {
                        MediaFoundationEncoder writer;
                        if (this.Format == Format.AAC)
                        {
                            writer = MediaFoundationEncoder.CreateAACEncoder(convertedSource.WaveFormat, FileName, this.Bitrate * 1000);
                        }
                        else if (this.Format == Format.MP3)
                        {
                            writer = MediaFoundationEncoder.CreateMP3Encoder(convertedSource.WaveFormat, FileName, this.Bitrate * 1000);
                        }
                        else if (this.Format == Format.MP2)
                        {
                            writer = MP2Extended.CreateMP2Encoder(convertedSource.WaveFormat, FileName, this.Bitrate * 1000);
                        }
                        else if (this.Format == Format.WMA)
                        {
                            writer = MediaFoundationEncoder.CreateWMAEncoder(convertedSource.WaveFormat, FileName, this.Bitrate * 1000);
                        }
                        else writer = MediaFoundationEncoder.CreateMP3Encoder(convertedSource.WaveFormat, FileName, this.Bitrate * 1000);

                        using (writer)
                        {
                            // Sized to one second of the converted format, as in the WAV branch.
                            byte[] buffer = new byte[convertedSource.WaveFormat.BytesPerSecond];
                            // Same drain-and-discard-while-paused handler as in the WAV branch,
                            // writing to the Media Foundation encoder.
                            soundInSource.DataAvailable += (s, aEvent) =>
                            {
                                int read;
                                while ((read = convertedSource.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    if (!_bPause)
                                    {
                                        WORKER_STATE = WORKER_STATE_PROGRESS;
                                        this.ProgressArgs = new ProgressArgs();
                                        backgroundWorker.ReportProgress(WORKER_STATE_PROGRESS, this);
                                        writer.Write(buffer, 0, read);
                                    }
                                }
                            };

                            if (StartOnNoise)
                            {
                                bool started = false;
                                while (!_bStop && !started)
                                {
                                    System.Threading.Thread.Sleep(50);
                                    if (this.MeterIn > StartOnNoiseVal)
                                    {
                                        capture.Start();
                                        started = true;
                                    }
                                }
                            }
                            else
                                capture.Start();

                            WORKER_STATE = WORKER_STATE_START;
                            backgroundWorker.ReportProgress(WORKER_STATE_START, this);

                            while (!_bStop)
                            {
                                // This branch polls every 50 ms, so Stop takes effect within about
                                // 50 ms.
                                System.Threading.Thread.Sleep(50);
                            }
                            capture.Stop();
                            soundOut.Stop();

                            writer.Dispose();
                            IsRecording = false;
                        }
                    }

                    // GetEncCls picks the concrete encoder from Format, and Init must succeed
                    // before the handler is attached or capture starts.
                    if (this.Format == Format.APE ||
                        this.Format == Format.OGG ||
                        this.Format == Format.ACM)
                    {
                        // Passed by reference to every Encode call, so its value carries from one
                        // chunk to the next.
                        int lread = 0;
                        // All six tags are written with empty values.
                        List<AudioConverterLib.TagItem> tags = new List<AudioConverterLib.TagItem>();
                        tags.Add(new AudioConverterLib.TagItem("artist", ""));
                        tags.Add(new AudioConverterLib.TagItem("album", ""));
                        tags.Add(new AudioConverterLib.TagItem("title", ""));
                        tags.Add(new AudioConverterLib.TagItem("genre", ""));
                        tags.Add(new AudioConverterLib.TagItem("comment", ""));
                        tags.Add(new AudioConverterLib.TagItem("year", ""));
                        AudioConverterLib.AudioEncoder writer = GetEncCls();

                        bool ret = writer.Init(convertedSource.WaveFormat.SampleRate, (short)convertedSource.WaveFormat.BitsPerSample, (short)convertedSource.WaveFormat.Channels, FileName, tags);
                        // A failed Init throws before capture starts; RunWorkerCompleted then
                        // raises RecordError with this message and raises RecordDone.
                        if (!ret)
                            throw new InvalidOperationException("The " + this.Format + " encoder can't write " + FileName + ".");

                        byte[] buffer = new byte[convertedSource.WaveFormat.BytesPerSecond];

                        soundInSource.DataAvailable += (s, aEvent) =>
                        {
                            int read;
                            while ((read = convertedSource.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                if (!_bPause)
                                {
                                    WORKER_STATE = WORKER_STATE_PROGRESS;
                                    this.ProgressArgs = new ProgressArgs();
                                    backgroundWorker.ReportProgress(WORKER_STATE_PROGRESS, this);
                                    // Each chunk goes to Encode with its actual byte count rather
                                    // than the full buffer length.
                                    writer.Encode(buffer, read, ref lread);
                                }
                            }
                        };

                        if (StartOnNoise)
                        {
                            bool started = false;
                            while (!_bStop && !started)
                            {
                                System.Threading.Thread.Sleep(50);
                                if (this.MeterIn > StartOnNoiseVal)
                                {
                                    capture.Start();
                                    started = true;
                                }
                            }
                        }
                        else
                            capture.Start();

                        WORKER_STATE = WORKER_STATE_START;
                        backgroundWorker.ReportProgress(WORKER_STATE_START, this);

                        while (!_bStop)
                        {
                            System.Threading.Thread.Sleep(50);
                        }
                        capture.Stop();
                        soundOut.Stop();

                        // Close finishes the output file after capture has stopped.
                        writer.Close();
                        writer = null;

                        IsRecording = false;
                    }
                }
            }
        }

        /// <summary>
        /// UserState is always this recorder, passed by every ReportProgress call. The state comes
        /// with the report, as WORKER_STATE may have moved on before the report is handled.
        /// </summary>
        private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The cast relies on every ReportProgress call passing this recorder as UserState.
            var recorder = (cAudioRecorder)e.UserState;

            #region WORKER_STATE
            switch (e.ProgressPercentage)
            {
                case WORKER_STATE_START:
                    RecordStart?.Invoke(this, EventArgs.Empty);
                    break;
                case WORKER_STATE_PROGRESS:
                    // MeterIn and the meter are fed only while a visualization exists, because
                    // _lineSpectrum is created by SetupSampleSource, which returns early without
                    // one.
                    if (this.AudioVisualization != null)
                    {
                        MeterIn = (int)_lineSpectrum.MeterOutAverage;
                        if (this.AudioMeter != null)
                        {
                            this.AudioMeter.Value = (int)_lineSpectrum.MeterOutAverage;
                            this.AudioMeter.Meter = _lineSpectrum.MeterOutAverage;
                        }
                    }
                    // Reads ProgressArgs from the reporting recorder rather than from this, though
                    // the two are the same object here.
                    RecordProgress?.Invoke(this, recorder.ProgressArgs);
                    break;
                case WORKER_STATE_ERROR:
                    // An ERROR report asks the worker to cancel before RecordError is raised with
                    // the current MessageArgs.
                    backgroundWorker.CancelAsync();
                    RecordError?.Invoke(this, recorder.MessageArgs);
                    break;
            }
            #endregion WORKER_STATE

        }

        /// <summary>
        /// Waits 100 ms after the worker ends, then clears IsRecording and raises RecordDone.
        /// </summary>
        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            System.Threading.Thread.Sleep(100);
            IsRecording = false;
            // A worker exception goes to subscribers as RecordError, with its message and HResult,
            // before RecordDone is raised.
            if (e.Error != null)
            {
                // A failed worker leaves no recording for the visualization to show.
                StopVisualization();
                RecordError?.Invoke(this, this.MessageArgs = new MessageArgs { String = e.Error.Message, Number = e.Error.HResult });
            }
            RecordDone?.Invoke(this, EventArgs.Empty);
        }
        #endregion worker

        #region Ctrl (Start/Stop)

        private bool _bStop = false;
        private bool _bPause = false;

        /// <summary>
        /// Only gates the write calls in the DataAvailable handlers; capture keeps running and the
        /// paused data is discarded.
        /// </summary>
        public void Pause(bool state)
        {
            _bPause = state;
        }

        /// <summary>
        /// Calling Start while the worker is still busy makes RunWorkerAsync throw
        /// InvalidOperationException; _bStop is cleared first so the new loop does not exit at
        /// once.
        /// </summary>
        public void Start()
        {
            IsRecording = true;
            _bStop = false;
            backgroundWorker.RunWorkerAsync(this);
            //Visualization
            RunVisualization();
        }

        /// <summary>
        /// The visualization stops right away, while the worker notices _bStop on its next poll and
        /// then finishes the file.
        /// </summary>
        public void Stop()
        {
            _bStop = true;
            //Visualization
            StopVisualization();
        }

        #endregion Ctrl (Start/Stop)

        //Visualization
        #region Visualization

        private static System.Timers.Timer visualizationTimer = null;
        /// <summary>
        /// Captured in RunVisualization so the timer callbacks can reach the thread that started
        /// the recording.
        /// </summary>
        private System.Threading.SynchronizationContext _uiContext;
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // Elapsed runs on a thread-pool thread; the picture box belongs to the thread that started
            // the recording, so the drawing is posted there, while the worker still takes reports.
            _uiContext.Post(state => { if (backgroundWorker.IsBusy) GenerateLineSpectrum(); }, null);
        }

        /// <summary>
        /// Does nothing without AudioVisualization. The timer stops first so no frame is drawn from
        /// a disposed source; then the output, the capture and the source are stopped and released,
        /// each set to null so a second call is harmless.
        /// </summary>
        private void StopVisualization()
        {
            if (this.AudioVisualization == null)
                return;

            visualizationTimer?.Stop();
            if (_soundOut != null)
            {
                _soundOut.Stop();
                _soundOut.Dispose();
                _soundOut = null;
            }

            if (_soundIn != null)
            {
                _soundIn.Stop();
                _soundIn.Dispose();
                _soundIn = null;
            }

            if (_source != null)
            {
                _source.Dispose();
                _source = null;
            }
        }

        /// <summary>
        /// Builds an independent loopback capture of the same render device, only for the spectrum.
        /// Its data never reaches the recording file.
        /// </summary>
        private void RunVisualization()
        {
            if (this.AudioVisualization == null)
                return;

            var devices = MMDeviceEnumerator.EnumerateDevices(DataFlow.Render, DeviceState.Active);
            if (!devices.Any())
            {
                Console.WriteLine("No devices found.");
                return;
            }

            var device = devices[DeviceIndex];
            // Created with default latency, unlike the recording capture.
            _soundIn = new WasapiLoopbackCapture();
            _soundIn.Device = device;
            _soundIn.Initialize();

            var soundInSource = new SoundInSource(_soundIn);
            var source = soundInSource.ToSampleSource();
            // SetupSampleSource assigns _source and _lineSpectrum, which the buffer size below and
            // the timer depend on.
            SetupSampleSource(source);

            // Half a second of the 16-bit source, for example 44100 × 2 × 2 / 2 = 88200 bytes.
            byte[] buffer = new byte[_source.WaveFormat.BytesPerSecond / 2];
            // The bytes are discarded; reading them pulls the samples through the notification
            // stream, which feeds the spectrum provider.
            soundInSource.DataAvailable += (s, aEvent) =>
            {
                int read;
                while ((read = _source.Read(buffer, 0, buffer.Length)) > 0)
                {
                }
            };

            _soundIn.Start();

            // visualizationTimer is static, so all instances share it. Any earlier timer is disposed
            // first, so only one keeps firing.
            if (visualizationTimer != null)
            {
                visualizationTimer.Dispose();
                visualizationTimer = null;
            }
            // 40 ms gives about 25 spectrum frames per second. Elapsed runs on a thread-pool
            // thread, and OnTimedEvent posts the drawing to this one.
            _uiContext = AsyncOperationManager.SynchronizationContext;
            // AutoReset keeps the timer firing until StopVisualization stops it or a later
            // RunVisualization disposes it.
            visualizationTimer = new System.Timers.Timer(40);
            visualizationTimer.Elapsed += OnTimedEvent;
            visualizationTimer.AutoReset = true;
            visualizationTimer.Enabled = true;
        }

        /// <summary>
        /// Runs on the captured UI context. It replaces the picture box image, and disposes the old
        /// image only after the new one is in place.
        /// </summary>
        private void GenerateLineSpectrum()
        {
            var oldImage = this.AudioVisualization.pictureBoxGraph.Image;

            var newImage = _lineSpectrum.CreateSpectrumLine(this.AudioVisualization.pictureBoxGraph.Size,
                 this.AudioVisualization.ColorBase,
                 this.AudioVisualization.ColorMax,
                 this.AudioVisualization.BackColor,
                 this.AudioVisualization.HighQuality);

            // When no image is made, the old picture stays and no PROGRESS is reported. A PROGRESS
            // report is also what updates MeterIn and the meter, so during the StartOnNoise wait
            // the level comes only from these frames.
            if (newImage != null) {
                WORKER_STATE = WORKER_STATE_PROGRESS;
                this.ProgressArgs = new ProgressArgs();
                backgroundWorker.ReportProgress(WORKER_STATE_PROGRESS, this);
                this.AudioVisualization.pictureBoxGraph.Image = newImage;
                if (oldImage != null) oldImage.Dispose();
            }

        }

        /// <summary>
        /// Does nothing without AudioVisualization, and then leaves _source null, which
        /// RunVisualization never reaches in that case because it returns earlier.
        /// </summary>
        private void SetupSampleSource(ISampleSource aSampleSource)
        {
            if (this.AudioVisualization == null)
                return;

            // specifies how the data should be read from the source.
            const CSCore.DSP.FftSize fftSize = CSCore.DSP.FftSize.Fft4096;

            //Create a spectrum provider which provides fft data based on some input.
            var spectrumProvider = new BasicSpectrumProvider(aSampleSource.WaveFormat.Channels, aSampleSource.WaveFormat.SampleRate, fftSize);

            //Create a SpectrumAnalyzer.
            _lineSpectrum = new LineSpectrum(fftSize)
            {
                SpectrumProvider = spectrumProvider,
                UseAverage = this.AudioVisualization.UseAverage,
                BarCount = this.AudioVisualization.BarCount,
                BarSpacing = this.AudioVisualization.BarSpacing,
                IsXLogScale = this.AudioVisualization.IsXLogScale,
                ScalingStrategy = ScalingStrategy.Decibel
            };

            //SingleBlockNotificationStream is used here to notify us if a 
            //specific amount of data has been read. This is useful 
            //for visualizations. Use this only for visualization
            var notificationSource = new SingleBlockNotificationStream(aSampleSource);
            // Each sample frame read passes its left and right values to the spectrum provider,
            // which the line spectrum reads when a frame is drawn.
            notificationSource.SingleBlockRead += (s, a) => spectrumProvider.Add(a.Left, a.Right);

            // Reading this 16-bit wave source drives the whole chain, so the drain loop in
            // RunVisualization is what keeps the spectrum fed.
            _source = notificationSource.ToWaveSource(16);
        }
        #endregion Visualization
    }
}
