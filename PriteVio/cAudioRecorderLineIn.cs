/*
 * Records a chosen wave-in device to a file on a BackgroundWorker. The capture can be written as
 * WAV, encoded through Media Foundation (AAC, MP3, MP2, WMA) or encoded through AudioConverterLib
 * encoders (APE, OGG, ACM). Start launches the worker and, when an AudioVisualization is set, a
 * second capture on the same device that feeds an FFT line spectrum redrawn by a 40 ms timer. The
 * capture callbacks and the spectrum drawing send stage reports, and the progress handler copies
 * the spectrum level into MeterIn and the AudioMeter and raises the public events. Stop only sets
 * a flag that the worker polls; the worker then stops capture and closes the file, and
 * RunWorkerCompleted raises RecordDone.
 */
using AudioConverterLib;
using CSCore;
using CSCore.Codecs.WAV;
using CSCore.CoreAudioAPI;
using CSCore.DSP;
using CSCore.MediaFoundation;
using CSCore.SoundIn;
using CSCore.Streams;
using CSCore.Streams.Effects;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Timers;
using WinformsVisualization.Visualization;

namespace PriteVio
{
    /// <summary>
    /// The worker reads Format, FileName, DeviceIndex, Bitrate and the Source settings once when it
    /// builds its chain and writer, so changes made during a recording do not reach the open file.
    /// </summary>
    public class cAudioRecorderLineIn : cAudioRecorder
    {
        /// <summary>
        /// ACMTag and ACMFormat are handed to cACM.GetWFX when Format is ACM; the default format
        /// text matches the default SourceSamplerate, SourceBits and SourceChannels.
        /// </summary>
        public string ACMTag { get; set; } = "PCM";
        public string ACMFormat { get; set; } = "44.100 kHz, 16 Bit, Stereo";

        /// <summary>
        /// WORKER_STATE records the last reported stage. The constants below double as the
        /// ProgressPercentage of each ReportProgress call, which is how
        /// backgroundWorker_ProgressChanged tells the stages apart.
        /// </summary>
        int WORKER_STATE = 0;
        const int WORKER_STATE_START = 1;
        const int WORKER_STATE_PROGRESS = 2;
        const int WORKER_STATE_DONE = 3;
        const int WORKER_STATE_ABORTED = 4;
        const int WORKER_STATE_ERROR = 5;

        /// <summary>
        /// Guards add and remove of RecordDone made through the cAudioRecorder interface.
        /// </summary>
        object objectLock = new object();

        // 1.0.1 Audio Visualization, Pause
        WinformsVisualization.Visualization.LineSpectrum _lineSpectrum;
        /// <summary>
        /// These three belong to the visualization capture only: RunVisualization and
        /// SetupSampleSource create _soundIn and _source, and StopVisualization stops and releases
        /// all three. The recording capture is a local inside backgroundWorker_DoWork.
        /// </summary>
        CSCore.IWaveSource _source = null;
        CSCore.SoundIn.WaveIn _soundIn = null;
        CSCore.SoundOut.ISoundOut _soundOut = null;
        /// <summary>
        /// MessageArgs and ProgressArgs carry the payload for RecordError and RecordProgress;
        /// ProgressArgs is replaced with a fresh instance on each progress report.
        /// </summary>
        public MessageArgs MessageArgs { get; set; }
        public ProgressArgs ProgressArgs { get; set; }
        public event EventHandler RecordDone;
        public event EventHandler RecordStart;
        public event OnRecordProgressEventHandler RecordProgress;
        public event OnRecordErrorEventHandler RecordError;
        MediaFoundationEncoder encoder;

        /// <summary>
        /// When StartOnNoise is set, the worker opens the file and then polls every 50 ms until
        /// MeterIn exceeds StartOnNoiseVal before starting capture. MeterIn comes from the
        /// visualization spectrum, so the wait depends on an AudioVisualization being set.
        /// </summary>
        public bool StartOnNoise { get; set; } = false;
        public float StartOnNoiseVal { get; set; } = 1;

        public AudioVisualization AudioVisualization { get; set; }
        public AudioMeter AudioMeter { get; set; }
        /// <summary>
        /// Latest spectrum average, truncated to a whole number by the progress handler.
        /// </summary>
        public float MeterIn { get; set; }
        /// <summary>
        /// Subscriptions made through the cAudioRecorder interface land on the same public
        /// RecordDone delegate, so a handler gets the event whichever way it subscribed.
        /// </summary>
        event EventHandler cAudioRecorder.RecordDone
        {
            add { lock (objectLock) { RecordDone += value; } }
            remove { lock (objectLock) { RecordDone -= value; } }
        }

        public string FileName { get; set; }
        /// <summary>
        /// Set true by Start, and set false by the worker after closing the file and again in
        /// RunWorkerCompleted.
        /// </summary>
        public bool IsRecording { get; set; }
        public Mode Mode { get; set; } = Mode.WasapiCapture;
        /// <summary>
        /// In kbit/s; every encoder gets it multiplied by 1000, so the default 192 becomes 192000
        /// bit/s.
        /// </summary>
        public int Bitrate { get; set; } = 192;
        /// <summary>
        /// Index into WaveInDevice.EnumerateDevices in enumeration order; an index past the end
        /// makes ElementAt throw.
        /// </summary>
        public int DeviceIndex { get; set; } = 0;
        public Format Format { get; set; } = Format.MP3;
        private static System.Timers.Timer visualizationTimer;
        /// <summary>
        /// Captured in RunVisualization on the thread that calls Start; OnTimedEvent posts each
        /// redraw to it.
        /// </summary>
        private System.Threading.SynchronizationContext _uiContext;

        /// <summary>
        /// Target format of the recording: the capture is resampled to SourceSamplerate, SourceBits
        /// applies to WAV, ACM and APE, and SourceChannels 1 gives mono while any other value gives
        /// stereo.
        /// </summary>
        public int SourceSamplerate { get; set; } = 44100;
        public int SourceBits { get; set; } = 16;
        public int SourceChannels { get; set; } = 2;
        public int Latency { get; set; }

        private BackgroundWorker backgroundWorker = new BackgroundWorker();
        /// <summary>
        /// Plain flags written by Stop and Pause on the caller thread and polled by the worker loop
        /// and the capture callbacks.
        /// </summary>
        private bool _bStop = false;
        private bool _bPause = false;
        

        /// <summary>
        /// Wires the worker once per instance. ProgressChanged and RunWorkerCompleted are raised on
        /// the synchronization context current when RunWorkerAsync runs, so calling Start from the
        /// UI thread lets those handlers touch controls.
        /// </summary>
        public cAudioRecorderLineIn()
        {
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.WorkerReportsProgress = true;

            backgroundWorker.DoWork += new DoWorkEventHandler(backgroundWorker_DoWork);
            backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(backgroundWorker_ProgressChanged);
            backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker_RunWorkerCompleted);
        }


        ~cAudioRecorderLineIn()
        {
            try
            {

            }
            catch
            {}
        }
        /// <summary>
        /// Returns the default render endpoint for the console role; the enumerator is disposed on
        /// return, and the returned MMDevice stays with the caller.
        /// </summary>
        public static MMDevice GetDefaultRenderDevice()
        {
            using (var deviceEnumerator = new MMDeviceEnumerator())
            {
                return deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);
            }
        }

        /// <summary>
        /// Any PeakValue above zero, however small, counts as playing.
        /// </summary>
        public static bool IsAudioPlaying(MMDevice device)
        {
            using (var meterInfo = AudioMeterInformation.FromDevice(device))
            {
                return meterInfo.PeakValue > 0;
            }
        }

        /// <summary>
        /// Builds the AudioConverterLib encoder for APE, OGG or ACM. All three encoders are created
        /// first, and ACM is the fallback for any other Format. OGG is pinned to one rate by
        /// setting minimum, maximum and nominal to the same value; for example, Bitrate 192 gives
        /// 192000 for each. APE uses normal compression.
        /// </summary>
        private AudioConverterLib.AudioEncoder GetEncCls()
        {
            EncoderOGG encogg = new EncoderOGG();
            EncoderAPE encape = new EncoderAPE();
            EncoderACM encacm = new EncoderACM();
            AudioConverterLib.AudioEncoder encCls = encacm;
            switch (this.Format)
            {
                case Format.ACM:
                    cACM.GetWFX(this.ACMTag, this.ACMFormat);
                    encCls = encacm;
                    break;
                case Format.OGG:
                    encogg.Mode = EncoderOGG.OggEncoderMode.Bitrate;
                    encogg.BitrateMax = this.Bitrate * 1000;
                    encogg.BitrateMin = this.Bitrate * 1000;
                    encogg.BitrateNominal = this.Bitrate * 1000;
                    encCls = encogg;
                    break;
                case Format.APE:
                    encape.CompressionLevel = EncoderAPE.APE_COMPRESSION_LEVELS.COMPRESSION_LEVEL_NORMAL;
                    encCls = encape;
                    break;
            }
            return encCls;
        }
        /// <summary>
        /// Runs the whole recording on the worker thread. It opens the device, builds the
        /// conversion chain and creates the writer for the Format. It hooks DataAvailable so that
        /// each captured block is converted and written, starts capture, then idles until Stop sets
        /// _bStop. An exception here, such as a failed encoder Init or a bad DeviceIndex, ends the
        /// worker and reaches RunWorkerCompleted as e.Error.
        /// </summary>
        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            IEnumerable<WaveInDevice> devices = WaveInDevice.EnumerateDevices();
            // With no device the worker returns at once, and RunWorkerCompleted raises RecordDone.
            if (!devices.Any())
            {
                Console.WriteLine("No devices found.");
                return;
            }

            // ElementAt throws when DeviceIndex is beyond the device count, which ends the worker
            // with an error.
            WaveInDevice device = devices.ElementAt(this.DeviceIndex);

            // The using releases the recording WaveIn when the worker leaves, whether it finished
            // or threw.
            using (var soundIn = new WaveIn())
            {
                IWaveSource convertedSource;

                soundIn.Device = device;
                soundIn.Initialize();
                // With FillWithZeros false, reads return only captured bytes, so the read loops in
                // the DataAvailable handlers end once the buffered data is drained.
                SoundInSource soundInSource = new SoundInSource(soundIn) { FillWithZeros = false };
                // The chain below reads the capture directly: _source and the spectrum belong to the
                // visualization capture that RunVisualization sets up at the same time.
                // Only WAV, ACM and APE get the configured bit depth. The other encoders take the
                // default wave conversion.
                if (this.Format == Format.WAV || this.Format == Format.ACM || this.Format == Format.APE)
                    convertedSource = soundInSource
                        .ChangeSampleRate(SourceSamplerate) // sample rate
                        .ToSampleSource()
                        .ToWaveSource(SourceBits); //bits
                else
                    convertedSource = soundInSource
                        .ChangeSampleRate(SourceSamplerate) // sample rate
                        .ToSampleSource()
                        .ToWaveSource();
                // Channel mapping is the last stage, so the WaveFormat every writer below is
                // created with is the one after resampling, bit conversion and channel mapping.
                convertedSource = SourceChannels == 1 ?
                    convertedSource.ToMono() : convertedSource.ToStereo();
                // 1.0.1 END Audio Visualization
                try
                // Format
                {
                    // WAV 
                    
                    if (this.Format == Format.WAV)
                    {
                        // The file is created before capture starts, so with StartOnNoise a file
                        // exists even when Stop comes before any noise.
                        using (WaveWriter wavwriter = new WaveWriter(FileName, convertedSource.WaveFormat))
                        {
                            // Holds one second of converted audio per read; at 44100 Hz, 16 bit
                            // stereo that is 44100 × 2 × 2 = 176400 bytes.
                            byte[] buffer = new byte[convertedSource.WaveFormat.BytesPerSecond];
                            // Runs on the capture thread for each recorded block. While paused,
                            // the data is still read, which keeps the capture buffer drained, but
                            // it is dropped, so the paused stretch is left out of the file rather
                            // than written as silence.
                            soundInSource.DataAvailable += (s, es) =>
                            {
                                int read;
                                while ((read = convertedSource.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    if (_bPause == false)
                                    {
                                        WORKER_STATE = WORKER_STATE_PROGRESS;
                                        this.ProgressArgs = new ProgressArgs();
                                        // The report carries the PROGRESS stage and this recorder;
                                        // the progress handler uses it to refresh the meter and
                                        // raise RecordProgress.
                                        backgroundWorker.ReportProgress(WORKER_STATE_PROGRESS, this);

                                        wavwriter.Write(buffer, 0, read);
                                    }
                                }
                            };
                            
                            // A Stop during this wait leaves started false, so capture never
                            // starts and the steps below run with nothing recorded.
                            if (this.StartOnNoise == true)
                            {
                                bool started = false;
                                while (_bStop == false && started == false)
                                {
                                    System.Threading.Thread.Sleep(50);
                                    if (this.MeterIn > this.StartOnNoiseVal)
                                    {
                                        soundIn.Start();
                                        started = true;
                                    }
                                }
                            }
                            else
                            {
                                soundIn.Start();
                            }
                            // RecordStart is reported after capture begins, or after a Stop has
                            // ended the noise wait.
                            WORKER_STATE = WORKER_STATE_START;
                            backgroundWorker.ReportProgress(WORKER_STATE_START, this);

                            // All writing happens in the DataAvailable handler, so the worker only
                            // waits here for Stop.
                            while (_bStop == false)
                            {
                                System.Threading.Thread.Sleep(100);
                            }

                            soundIn.Stop();
                            wavwriter.Dispose();
                            this.IsRecording = false;
                        }
                    }
                    // aac, mp3, mp2 
                    else if (this.Format == Format.AAC || this.Format == Format.MP2 || this.Format == Format.MP3 || this.Format == Format.WMA)
                    {
                        // The writer is chosen from Format, and each one takes the converted
                        // WaveFormat, FileName and Bitrate in bit/s; MP2 comes from MP2Extended.
                        MediaFoundationEncoder writer = null;
                        if (this.Format == Format.AAC)
                            writer = MediaFoundationEncoder.CreateAACEncoder(convertedSource.WaveFormat, this.FileName, this.Bitrate * 1000); //new 
                        else if (this.Format == Format.MP3)
                            writer = MediaFoundationEncoder.CreateMP3Encoder(convertedSource.WaveFormat, this.FileName, this.Bitrate * 1000); //new 
                        else if (this.Format == Format.MP2)
                            writer = MP2Extended.CreateMP2Encoder(convertedSource.WaveFormat, this.FileName, this.Bitrate * 1000); //new
                        else if (this.Format == Format.WMA) // MediaFoundation
                            writer = MediaFoundationEncoder.CreateWMAEncoder(convertedSource.WaveFormat, this.FileName, this.Bitrate * 1000); //new 
                        else writer = MediaFoundationEncoder.CreateMP3Encoder(convertedSource.WaveFormat, this.FileName, this.Bitrate * 1000); //new 
                                                                                                                                       // streaming 

                        using (writer)
                        {
                            byte[] buffer = new byte[convertedSource.WaveFormat.BytesPerSecond];
                            // Same handler as the WAV branch, here feeding Write on the Media
                            // Foundation writer.
                            soundInSource.DataAvailable += (s, es) =>
                            {
                                int read;
                                while ((read = convertedSource.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    if (_bPause == false)
                                    {
                                        WORKER_STATE = WORKER_STATE_PROGRESS;
                                        this.ProgressArgs = new ProgressArgs();
                                        backgroundWorker.ReportProgress(WORKER_STATE_PROGRESS, this);

                                        writer.Write(buffer, 0, read);
                                    }
                                }
                            };
                            // Same noise gate as the WAV branch.
                            if (this.StartOnNoise == true)
                            {
                                bool started = false;
                                while (_bStop == false && started == false)
                                {
                                    System.Threading.Thread.Sleep(50);
                                    if (this.MeterIn > this.StartOnNoiseVal)
                                    {
                                        soundIn.Start();
                                        started = true;
                                    }
                                }
                            }
                            else
                            {
                                soundIn.Start();
                            }

                            WORKER_STATE = WORKER_STATE_START;
                            backgroundWorker.ReportProgress(WORKER_STATE_START, this);
                            while (_bStop == false)
                            {
                                System.Threading.Thread.Sleep(50);
                            }
                            soundIn.Stop();
                            writer.Dispose();
                            this.IsRecording = false;
                        }
                    }
                    // ape, ogg, acm 
                    else if (this.Format == Format.APE || this.Format == Format.OGG || this.Format == Format.ACM)
                    {
                        // Passed by reference to every Encode call, so all calls share this one
                        // variable.
                        int lread = 0;

                        // Six tags with empty values are passed to the encoder's Init.
                        System.Collections.Generic.List<AudioConverterLib.TagItem> tags = new System.Collections.Generic.List<AudioConverterLib.TagItem>();
                        tags.Add(new TagItem("artist", ""));
                        tags.Add(new TagItem("album", ""));
                        tags.Add(new TagItem("title", ""));
                        tags.Add(new TagItem("genre", ""));
                        tags.Add(new TagItem("comment", ""));
                        tags.Add(new TagItem("year", ""));
                        AudioConverterLib.AudioEncoder writer = this.GetEncCls();
                        // Init takes rate, bits and channels from the converted source, with bits
                        // and channels narrowed to short; a false result ends the worker through
                        // the exception below.
                        bool bRes = writer.Init(convertedSource.WaveFormat.SampleRate, (short)convertedSource.WaveFormat.BitsPerSample, (short)convertedSource.WaveFormat.Channels, this.FileName, tags);
                        if (!bRes)
                            throw new InvalidOperationException("The " + this.Format + " encoder can't write " + this.FileName + ".");

                        byte[] buffer = new byte[convertedSource.WaveFormat.BytesPerSecond];
                        soundInSource.DataAvailable += (s, es) =>
                        {
                            int read;
                            while ((read = convertedSource.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                if (_bPause == false)
                                {
                                    WORKER_STATE = WORKER_STATE_PROGRESS;
                                    this.ProgressArgs = new ProgressArgs();
                                    backgroundWorker.ReportProgress(WORKER_STATE_PROGRESS, this);

                                    // Encode receives only the bytes just read, which can be fewer
                                    // than the buffer holds.
                                    writer.Encode(buffer, read, ref lread);
                                }
                            }
                        };
                        if (this.StartOnNoise == true)
                        {
                            bool started = false;
                            while (_bStop == false && started == false)
                            {
                                System.Threading.Thread.Sleep(50);
                                if(this.MeterIn > this.StartOnNoiseVal)
                                {
                                    soundIn.Start();
                                    started = true;
                                }
                            }
                        }
                        else
                        {
                            soundIn.Start();
                        }
                        WORKER_STATE = WORKER_STATE_START;
                        backgroundWorker.ReportProgress(WORKER_STATE_START, this);
                        while (_bStop == false)
                        {
                            System.Threading.Thread.Sleep(50);
                        }
                        // Capture stops first, so no callback encodes into the closed encoder,
                        // and both before IsRecording turns false.
                        soundIn.Stop();
                        writer.Close();
                        writer = null;
                        this.IsRecording = false;
                    }
                }
                finally
                {
                    // Runs on every exit from the format branches, including a thrown exception,
                    // and releases the conversion chain before the using releases the WaveIn.
                    if (convertedSource != null)
                        convertedSource.Dispose();
                }
            }
        }

        /// <summary>
        /// Turns each stage report into events. START raises RecordStart. PROGRESS refreshes
        /// MeterIn and the AudioMeter and raises RecordProgress. ERROR cancels the worker and
        /// raises RecordError. Reports come both from the capture callbacks and from
        /// GenerateLineSpectrum, so the meter also updates while the worker waits for noise.
        /// </summary>
        private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // UserState is the object passed to ReportProgress, which in every call in this class
            // is this instance.
            cAudioRecorder recorder = (cAudioRecorder)e.UserState;
            // Each report carries the state it was made in, since WORKER_STATE may have moved on by
            // the time the UI handles it.
            switch (e.ProgressPercentage)
            {
                case WORKER_STATE_START:
                    if (this.RecordStart != null)
                        this.RecordStart(this, EventArgs.Empty);
                    break;
                case WORKER_STATE_PROGRESS:
                    // The cast truncates the average, so with the default StartOnNoiseVal of 1 the
                    // average must reach at least 2.0 to count as noise, since MeterIn must be
                    // greater than 1.
                    // Without a visualization there is no spectrum, and so no level.
                    if (_lineSpectrum != null)
                        MeterIn = (int)_lineSpectrum.MeterOutAverage;
                    if (this.AudioMeter != null && _lineSpectrum != null)
                    {
                        // Value takes the truncated average and Meter the full float; for example,
                        // 3.7 gives Value 3 and Meter 3.7.
                        this.AudioMeter.Value = (int)_lineSpectrum.MeterOutAverage;
                        this.AudioMeter.Meter = _lineSpectrum.MeterOutAverage;
                    }
                    if (this.RecordProgress != null)
                        this.RecordProgress(this, recorder.ProgressArgs);
                    break;
                case WORKER_STATE_ERROR:
                    backgroundWorker.CancelAsync();
                    if (this.RecordError != null)
                        this.RecordError(this, recorder.MessageArgs);
                    break;
            }

        }
        /// <summary>
        /// Runs once per recording on the starting context. An exception from DoWork arrives as
        /// e.Error and becomes RecordError, carrying its message and HResult. RecordDone follows in
        /// every case, so listeners can treat it as the end of the recording.
        /// </summary>
        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            System.Threading.Thread.Sleep(100);
            // The worker has ended, whether it finished, failed or found no device.
            this.IsRecording = false;
            if (e.Error != null)
            {
                // A failed worker leaves no recording for the visualization to show.
                StopVisualization();
                RecordError?.Invoke(this, this.MessageArgs = new MessageArgs { String = e.Error.Message, Number = e.Error.HResult });
            }
            RecordDone?.Invoke(this, EventArgs.Empty);
        }
        // Xtra function
        public void Pause(bool state)
        {
            _bPause = state;
        }
        // END
        public void Start()
        {
            this.IsRecording = true;
            _bStop = false;
            this.backgroundWorker.RunWorkerAsync(this);
            RunVisualization();
        }
        /// <summary>
        /// Returns at once; the worker notices _bStop within one poll of 50 or 100 ms, depending on
        /// the branch, then finishes the file. Stopping the visualization here also freezes the
        /// level that StartOnNoise compares against.
        /// </summary>
        public void Stop()
        {
            _bStop = true;
            StopVisualization();
        }

        // Audio Visualization
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // Elapsed runs on a thread-pool thread; the picture box belongs to the thread that started
            // the recording, so the drawing is posted there, while the worker still takes reports.
            _uiContext.Post(state => { if (backgroundWorker.IsBusy) GenerateLineSpectrum(); }, null);
        }

        /// <summary>
        /// Each member is checked and set to null, so a second call only stops the already stopped
        /// timer. The timer is stopped here but disposed only by the next RunVisualization.
        /// </summary>
        private void StopVisualization()
        {
            if (this.AudioVisualization == null) return;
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
        /// Opens a second WaveIn on the same device as the recording, routes it through
        /// SetupSampleSource into the spectrum provider, and starts a timer that redraws the
        /// spectrum.
        /// </summary>
        private void RunVisualization()
        {
            if (this.AudioVisualization == null) return;
            IEnumerable<WaveInDevice> devices = WaveInDevice.EnumerateDevices();
            if (!devices.Any())
            {
                Console.WriteLine("No devices found.");
                return;
            }

            // As in the worker, a DeviceIndex past the end throws here, on the thread that called
            // Start.
            WaveInDevice device = devices.ElementAt(this.DeviceIndex);

            _soundIn = new WaveIn();
            _soundIn.Device = device;
            _soundIn.Initialize();
            var soundInSource = new SoundInSource(_soundIn);
            ISampleSource source = soundInSource.ToSampleSource();
            SetupSampleSource(source);

            // Holds half a second of the 16-bit visualization stream; for example, 48000 Hz stereo
            // gives 48000 × 2 × 2 / 2 = 96000 bytes.
            byte[] buffer = new byte[this._source.WaveFormat.BytesPerSecond / 2];
            // The data is read only to pull it through the notification stream that feeds the FFT,
            // and is then thrown away.
            soundInSource.DataAvailable += (s, aEvent) =>
            {
                int read;
                while ((read = _source.Read(buffer, 0, buffer.Length)) > 0) ;
            };
            _soundIn.Start();
            // visualizationTimer is static, so every instance shares it, and starting a new
            // visualization replaces any running timer.
            if (visualizationTimer != null)
            {
                visualizationTimer.Dispose();
                visualizationTimer = null;
            }
            // A 40 ms interval redraws about 25 times a second. Elapsed fires on a thread-pool
            // thread, and OnTimedEvent posts the drawing to this one.
            _uiContext = AsyncOperationManager.SynchronizationContext;
            visualizationTimer = new System.Timers.Timer(40);
            visualizationTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
            visualizationTimer.AutoReset = true;
            visualizationTimer.Enabled = true;

        }

        /// <summary>
        /// Draws one frame at the picture box's size in the AudioVisualization colors and quality.
        /// A null bitmap keeps the old image and sends no report. Otherwise the frame also sends a
        /// progress report, which is what keeps MeterIn current.
        /// </summary>
        private void GenerateLineSpectrum()
        {
            System.Drawing.Image _oldimage = this.AudioVisualization.pictureBoxGraph.Image;
            Bitmap _newimage = this._lineSpectrum.CreateSpectrumLine(this.AudioVisualization.pictureBoxGraph.Size,
                                                this.AudioVisualization.ColorBase,
                                                this.AudioVisualization.ColorMax,
                                                this.AudioVisualization.BackColor, this.AudioVisualization.HighQuality);
            if (_newimage != null)
            {
                WORKER_STATE = WORKER_STATE_PROGRESS;
                this.ProgressArgs = new ProgressArgs();
                backgroundWorker.ReportProgress(WORKER_STATE_PROGRESS, this);

                // The new image is assigned before the old one is disposed, so the box never holds
                // a disposed bitmap.
                this.AudioVisualization.pictureBoxGraph.Image = _newimage;
                if (_oldimage != null) _oldimage.Dispose();
            }
        }

        /// <summary>
        /// Puts an FFT tap in front of the sample source: each sample frame read through _source
        /// hands its left and right values to the spectrum provider, and _lineSpectrum turns the
        /// collected data into bars using the AudioVisualization settings.
        /// </summary>
        private void SetupSampleSource(ISampleSource aSampleSource)
        {
            if (this.AudioVisualization == null) return;
            // specifies how the data should be read from theeSampleSource
            const FftSize fftSize = FftSize.Fft4096;

            // 4096 points per transform: at 44100 Hz that is about 93 ms of audio per FFT, with
            // bins about 10.8 Hz wide.
            var spectrumProvider = new BasicSpectrumProvider(aSampleSource.WaveFormat.Channels, aSampleSource.WaveFormat.SampleRate, fftSize);

            _lineSpectrum = new LineSpectrum(fftSize)
            {
                SpectrumProvider = spectrumProvider,
                UseAverage = this.AudioVisualization.UseAverage,
                BarCount = this.AudioVisualization.BarCount,
                BarSpacing = this.AudioVisualization.BarSpacing,
                IsXLogScale = this.AudioVisualization.IsXLogScale,
                ScalingStrategy = ScalingStrategy.Decibel
            };

            var notificationSource = new SingleBlockNotificationStream(aSampleSource);
            // Fires once per sample frame as data is read, so the provider only receives samples
            // when something reads _source.
            notificationSource.SingleBlockRead += (s, e) => spectrumProvider.Add(e.Left, e.Right);
            // _source is a 16-bit wave view of the tapped stream, read by the DataAvailable loop
            // in RunVisualization.
            _source = notificationSource.ToWaveSource(16);
        }
        // End

    }
}
