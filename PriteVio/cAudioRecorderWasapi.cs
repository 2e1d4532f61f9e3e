/*
 * Records audio from an active WASAPI capture device into a file on a BackgroundWorker. At the
 * same time, an optional second capture of the same device drives a spectrum picture and a level
 * meter on the thread that called Start. Start launches the worker and then the visualization;
 * Stop sets the flag that the worker polls and tears the visualization down. The worker converts
 * the capture to the requested rate, bits and channels, and hands it to a WaveWriter, a Media
 * Foundation encoder or an AudioConverterLib encoder, chosen by Format. Progress reports carry a
 * state code that the ProgressChanged handler turns into the RecordStart, RecordProgress and
 * RecordError events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using WinformsVisualization.Visualization;
using CSCore;
using CSCore.Codecs;
using CSCore.Streams;
using CSCore.SoundIn;
using CSCore.SoundOut;
using System.Threading;
using CSCore.CoreAudioAPI;
using CSCore.MediaFoundation;
using System.Runtime.Remoting.Messaging;
using System.ComponentModel;
using CSCore.Codecs.WAV;
using AudioConverterLib;
using CSCore.DSP;

namespace PriteVio
{
   public class cAudioRecorderWasapi : cAudioRecorder
   {
      /// <summary>
      /// State codes are sent as the ProgressPercentage argument of ReportProgress, and
      /// backgroundWorker_ProgressChanged switches on that value.
      /// </summary>
      private const int WORKER_STATE_START = 1;
      private const int WORKER_STATE_PROGRESS = 2;
      private const int WORKER_STATE_DONE = 3;
      private const int WORKER_STATE_ABORTED = 4;
      private const int WORKER_STATE_ERROR = 5;
      /// <summary>
      /// A later write can come before the UI handles an earlier report, so each report also carries
      /// its state, which the progress handler reads.
      /// </summary>
      private int WORKER_STATE = 0;

      public MessageArgs MessageArgs { get; set; }
      public ProgressArgs ProgressArgs { get; set; }
      public event EventHandler RecordDone;
      /// <summary>
      /// Subscriptions made through the cAudioRecorder interface are forwarded, under objectLock,
      /// to the public RecordDone event, so both routes share one invocation list.
      /// </summary>
      event EventHandler cAudioRecorder.RecordDone
      {
         add
         {
            lock (objectLock) { RecordDone += value; }
         }
         remove
         {
            lock (objectLock) { RecordDone -= value; }
         }
      }
      public event EventHandler RecordStart;
      public event OnRecordProgressEventHandler RecordProgress;
      public event OnRecordErrorEventHandler RecordError;

      public string FileName { get; set; }
      public AudioVisualization AudioVisualization { get; set; }
      public AudioMeter AudioMeter { get; set; }
      public bool IsRecording { get; set; }
      public int Latency { get; set; }
      public float MeterIn { get; set; }
      /// <summary>
      /// When true, the worker holds off starting capture until MeterIn exceeds StartOnNoiseVal,
      /// checking every 50 ms.
      /// </summary>
      public bool StartOnNoise { get; set; } = false;
      public float StartOnNoiseVal { get; set; } = 1;
      public Mode Mode { get; set; } = Mode.WasapiCapture;
      /// <summary>
      /// Kilobits per second; every encoder receives Bitrate * 1000, so the default 192 becomes
      /// 192000.
      /// </summary>
      public int Bitrate { get; set; } = 192;
      /// <summary>
      /// Index into the active capture devices in enumeration order; the recording and the
      /// visualization both use it.
      /// </summary>
      public int DeviceIndex { get; set; } = 0;
      public Format Format { get; set; } = Format.MP3;
      /// <summary>
      /// SourceSamplerate, SourceBits and SourceChannels describe the stream written to the file,
      /// but SourceBits applies only to WAV, ACM and APE.
      /// </summary>
      public int SourceSamplerate { get; set; } = 44100;
      public int SourceBits { get; set; } = 16;
      public int SourceChannels { get; set; } = 2;
      private System.ComponentModel.BackgroundWorker backgroundWorker = new System.ComponentModel.BackgroundWorker();
      /// <summary>
      /// Set by Stop and cleared by Start; the worker's wait loops end once it is true.
      /// </summary>
      private bool _bStop = false;
      /// <summary>
      /// While paused, the callbacks still drain the converted source but drop the data, so the
      /// paused stretch is left out of the file rather than queued.
      /// </summary>
      private bool _bPause = false;
      private WinformsVisualization.Visualization.LineSpectrum _lineSpectrum;
      /// <summary>
      /// _source, _soundIn and _soundOut belong to the visualization capture; the worker opens its
      /// own local capture.
      /// </summary>
      private IWaveSource _source;
      private WasapiCapture _soundIn;
      private CSCore.SoundOut.ISoundOut _soundOut;
      private object objectLock = new object();
      private MediaFoundationEncoder encoder;
      /// <summary>
      /// ACMTag and ACMFormat are passed to cACM.GetWFX only when Format is ACM.
      /// </summary>
      public string ACMTag { get; set; } = "PCM";
      public string ACMFormat { get; set; } = "44.100 kHz, 16 Bit, Stereo";


      /// <summary>
      /// The worker can be cancelled and reports progress; its three handlers carry all
      /// communication back to the caller's thread.
      /// </summary>
      public cAudioRecorderWasapi()
      {
         backgroundWorker.WorkerSupportsCancellation = true;
         backgroundWorker.WorkerReportsProgress = true;
         backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(backgroundWorker_DoWork);
         backgroundWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(backgroundWorker_ProgressChanged);
         backgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(backgroundWorker_RunWorkerCompleted);
      }
      ~cAudioRecorderWasapi()
      {
         try
         {
         }
         catch
         {
         }
      }
      /// <summary>
      /// Returns the default console playback endpoint; only the enumerator is disposed here, and
      /// the device is handed to the caller.
      /// </summary>
      public static MMDevice GetDefaultRenderDevice()
      {
         using (var enumerator = new MMDeviceEnumerator())
         {
            return enumerator.GetDefaultAudioEndpoint(DataFlow.Render, CSCore.CoreAudioAPI.Role.Console);
         }
      }
      /// <summary>
      /// True when the device's peak meter reads above zero at the moment of the call, so any
      /// non-silent output counts.
      /// </summary>
      public static bool IsAudioPlaying(MMDevice device)
      {
         using (var meterInformation = AudioMeterInformation.FromDevice(device))
         {
            return meterInformation.PeakValue > 0;
         }
      }
      /// <summary>
      /// Creates all three encoders and returns one by Format; ACM is the starting value, so any
      /// format other than OGG or APE yields the ACM encoder. For OGG, minimum, maximum and nominal
      /// bitrate are equal, e.g. 192 gives a fixed 192000.
      /// </summary>
      private AudioEncoder GetEncCls()
      {
         EncoderOGG oggout = new EncoderOGG();
         EncoderAPE apeout = new EncoderAPE();
         EncoderACM ACMout = new EncoderACM();

         AudioConverterLib.AudioEncoder osrc = ACMout;

         switch (this.Format)
         {
            case Format.ACM:
               AudioConverterLib.cACM.GetWFX(this.ACMTag, this.ACMFormat);
               osrc = ACMout;
               break;
            case Format.OGG:
               oggout.Mode = EncoderOGG.OggEncoderMode.Bitrate;
               oggout.BitrateMax = Bitrate * 1000;
               oggout.BitrateMin = Bitrate * 1000;
               oggout.BitrateNominal = Bitrate * 1000;
               osrc = oggout;
               break;
            case Format.APE:
               apeout.CompressionLevel = AudioConverterLib.EncoderAPE.APE_COMPRESSION_LEVELS.COMPRESSION_LEVEL_NORMAL;
               osrc = apeout;
               break;
         }
         return osrc;

      }
      private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
      {
         {

            // The worker enumerates active capture devices on its own, independently of
            // RunVisualization.
            const DataFlow dataFlow = DataFlow.Capture;
            var devices = MMDeviceEnumerator.EnumerateDevices(dataFlow, DeviceState.Active);
            // Returning here still completes the worker, so RecordDone fires even though
            // RecordStart never did, and IsRecording is cleared.
            if (!devices.Any())
            {
               Console.WriteLine("No devices found.");
               return;
            }

            var device = devices[DeviceIndex];

            // Event-driven shared-mode capture with Latency milliseconds of buffering; the using
            // block releases it after each branch finishes.
            using (var soundIn = new WasapiCapture(true, AudioClientShareMode.Shared, this.Latency))
            {
               
               soundIn.Device = device;
               soundIn.Initialize();

               // With FillWithZeros off, Read returns only bytes actually captured, so each
               // callback's read loop ends once the buffered audio runs out instead of reading
               // padding forever.
               var soundInSource = new SoundInSource(soundIn) { FillWithZeros = false };
               // The conversion reads the capture directly: _source and the spectrum belong to the
               // visualization capture that RunVisualization sets up at the same time.

               IWaveSource convertedSource;
               // Only these three formats get an explicit bit depth; the other branch leaves it to
               // the library's default conversion.
               if ((this.Format == Format.WAV) || (this.Format == Format.ACM) || (this.Format == Format.APE))
               {
                  convertedSource = soundInSource
                     .ChangeSampleRate(SourceSamplerate) // sample rate
                     .ToSampleSource()
                     .ToWaveSource(SourceBits);
               }
               else
               {
                  convertedSource = soundInSource
                     .ChangeSampleRate(SourceSamplerate) // sample rate
                     .ToSampleSource()
                     .ToWaveSource();
               }
               // A SourceChannels of 1 gives mono and any other value gives stereo.
               convertedSource = SourceChannels == 1 ? convertedSource.ToMono() : convertedSource.ToStereo();

               using (convertedSource)
               {
                  if (this.Format == Format.WAV)
                  {
                     using (WaveWriter wavwriter = new WaveWriter(FileName, convertedSource.WaveFormat))
                     {
                        // One second of converted audio per Read; at 44100 Hz, 16 bit, stereo that
                        // is 44100 * 2 * 2 = 176400 bytes.
                        byte[] buffer = new byte[convertedSource.WaveFormat.BytesPerSecond];
                        // Runs on the capture thread for each captured block and drains everything
                        // available; every chunk read raises one progress report before it is
                        // written.
                        soundInSource.DataAvailable += (s, es) =>
                        {
                           int read;
                           while ((read = convertedSource.Read(buffer, 0, buffer.Length)) > 0)
                           {
                              if (!_bPause)
                              {
                                 this.WORKER_STATE = WORKER_STATE_PROGRESS;
                                 ProgressArgs = new ProgressArgs();
                                 backgroundWorker.ReportProgress(WORKER_STATE_PROGRESS, this);
                                 wavwriter.Write(buffer, 0, read);
                              }
                           }
                        };
                        // If Stop comes before the threshold is reached, the wait ends without
                        // capture ever being started.
                        if (this.StartOnNoise)
                        {
                           bool started = false;
                           while (!_bStop && !started)
                           {
                              Thread.Sleep(50);
                              if (this.MeterIn > this.StartOnNoiseVal)
                              {
                                 soundIn.Start();
                                 started = true;
                              }
                           }
                        }
                        else
                           soundIn.Start();
                        // Reported after capture has been started, so RecordStart fires once audio
                        // can flow.
                        this.WORKER_STATE = WORKER_STATE_START;
                        backgroundWorker.ReportProgress(WORKER_STATE_START, this);
                        while (!_bStop)
                        {
                           Thread.Sleep(100);
                        }
                        // Capture is stopped before the writer is disposed, so the callback has
                        // finished feeding it when the WAV header is completed.
                        soundIn.Stop();
                        wavwriter.Dispose();
                        IsRecording = false;

                     } // wav
                  } // WAV
                  else
                  if ((this.Format == Format.AAC) || (this.Format == Format.MP2) || (this.Format == Format.MP3) || (this.Format == Format.WMA) )
                  {
                     MediaFoundationEncoder writer;
                     // MP2 goes through MP2Extended; AAC, MP3 and WMA use the Media Foundation
                     // factories, all with the same converted format and bitrate.
                     if (this.Format == Format.AAC)
                        writer = MediaFoundationEncoder.CreateAACEncoder(convertedSource.WaveFormat, FileName, this.Bitrate * 1000);
                     else
                     if (this.Format == Format.MP3)
                        writer = MediaFoundationEncoder.CreateMP3Encoder(convertedSource.WaveFormat, FileName, this.Bitrate * 1000);
                     else
                     if (this.Format == Format.MP2)
                        writer = MP2Extended.CreateMP2Encoder(convertedSource.WaveFormat, FileName, this.Bitrate * 1000);
                     else
                     if (this.Format == Format.WMA)
                        writer = MediaFoundationEncoder.CreateWMAEncoder(convertedSource.WaveFormat, FileName, this.Bitrate * 1000);
                     else
                        writer = MediaFoundationEncoder.CreateMP3Encoder(convertedSource.WaveFormat, FileName, this.Bitrate * 1000);

                     using (writer)
                     {
                        byte[] buffer = new byte[convertedSource.WaveFormat.BytesPerSecond];
                        soundInSource.DataAvailable += (s, es) =>
                        {
                           int read;
                           while ((read = convertedSource.Read(buffer, 0, buffer.Length)) > 0)
                           {
                              if (!_bPause)
                              {
                                 this.WORKER_STATE = WORKER_STATE_PROGRESS;
                                 ProgressArgs = new ProgressArgs();
                                 backgroundWorker.ReportProgress(WORKER_STATE_PROGRESS, this);
                                 writer.Write(buffer, 0, read);
                              }
                           }
                        };
                        if (this.StartOnNoise)
                        {
                           bool started = false;
                           while (!_bStop && !started)
                           {
                              Thread.Sleep(50);
                              if (this.MeterIn > this.StartOnNoiseVal)
                              {
                                 soundIn.Start();
                                 started = true;
                              }
                           }
                        }
                        else
                           soundIn.Start();
                        this.WORKER_STATE = WORKER_STATE_START;
                        backgroundWorker.ReportProgress(WORKER_STATE_START, this);
                        while (!_bStop)
                        {
                           Thread.Sleep(50);
                        }
                        soundIn.Stop();
                        writer.Dispose();
                        IsRecording = false;
                     } // AAC, MP2, MP3, WMA
                  }
                  else
                  if ((this.Format == Format.APE) || (this.Format == Format.OGG) || (this.Format == Format.ACM))
                  {
                     // non MediaFoundation
                     int lread = 0;
                     // Six tag keys with empty values are handed to the encoder's Init.
                     List<TagItem> tags = new List<TagItem>();
                     tags.Add(new TagItem("artist", ""));
                     tags.Add(new TagItem("album", ""));
                     tags.Add(new TagItem("title", ""));
                     tags.Add(new TagItem("genre", ""));
                     tags.Add(new TagItem("comment", ""));
                     tags.Add(new TagItem("year", ""));
                     AudioEncoder writer = GetEncCls();
                     // The encoder is set up from the converted stream, e.g. 44100, 16 and 2 for
                     // the default settings, and writes to FileName.
                     bool encinit = writer.Init(convertedSource.WaveFormat.SampleRate, (short)convertedSource.WaveFormat.BitsPerSample, (short)convertedSource.WaveFormat.Channels, FileName, tags);
                     // Throwing ends the worker with an error, which RunWorkerCompleted passes on
                     // through RecordError before RecordDone.
                     if (!encinit)
                        throw new InvalidOperationException("The " + this.Format + " encoder can't write " + FileName + ".");

                     byte[] buffer = new byte[convertedSource.WaveFormat.BytesPerSecond];
                     soundInSource.DataAvailable += (s, es) =>
                     {
                        int read;
                        while ((read = convertedSource.Read(buffer, 0, buffer.Length)) > 0)
                        {
                           if (!_bPause)
                           {
                              this.WORKER_STATE = WORKER_STATE_PROGRESS;
                              ProgressArgs = new ProgressArgs();
                              backgroundWorker.ReportProgress(WORKER_STATE_PROGRESS, this);

                              // lread is a captured local, so the same variable is passed by
                              // reference to every Encode call across callbacks.
                              writer.Encode(buffer, read, ref lread);
                           }
                        }
                     };
                     if (this.StartOnNoise)
                     {
                        bool started = false;
                        while (!_bStop && !started)
                        {
                           Thread.Sleep(50);
                           if (this.MeterIn > this.StartOnNoiseVal)
                           {
                              soundIn.Start();
                              started = true;
                           }
                        }
                     }
                     else
                        soundIn.Start();

                     this.WORKER_STATE = WORKER_STATE_START;
                     backgroundWorker.ReportProgress(WORKER_STATE_START, this);
                     while (!_bStop)
                     {
                        Thread.Sleep(50);
                     }
                     // Capture stops first, so no callback encodes into the closed encoder.
                     soundIn.Stop();
                     // Close ends encoding into FileName; the encoder is not reused after this.
                     writer.Close();
                     writer = null;
                     IsRecording = false;

                  } // OGG,APE,ACM

               } // streamsource

            } // capture

         }

      }
      /// <summary>
      /// Runs on the thread that called Start, because the worker was started there. UserState is
      /// this recorder, read through the interface for its ProgressArgs and MessageArgs.
      /// </summary>
      private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
      {
         cAudioRecorder recorder = (cAudioRecorder)e.UserState;

         switch (e.ProgressPercentage)
         {
            case WORKER_STATE_START:
               if (this.RecordStart != null)
                  this.RecordStart(this, EventArgs.Empty);
               break;
            case WORKER_STATE_PROGRESS:
               if (_lineSpectrum != null)
               {
                  // The spectrum's average level is truncated to an int, e.g. 37.8 becomes 37;
                  // this value is what the start-on-noise wait compares against StartOnNoiseVal.
                  this.MeterIn = (int)_lineSpectrum.MeterOutAverage;
                  if (AudioMeter != null)
                  {
                     this.AudioMeter.Value = (int)_lineSpectrum.MeterOutAverage;
                     this.AudioMeter.Meter = _lineSpectrum.MeterOutAverage;
                  }
               }
               if (this.RecordProgress != null)
                  this.RecordProgress(this, recorder.ProgressArgs);
               break;
            case WORKER_STATE_ERROR:
               // The worker is asked to cancel before listeners hear about the error.
               backgroundWorker.CancelAsync();
               if (this.RecordError != null)
                  this.RecordError(this, recorder.MessageArgs);
               break;
         }
      }
      /// <summary>
      /// Raises RecordError only when the worker threw, then RecordDone whenever it has handlers,
      /// after a 100 ms pause on the caller's thread.
      /// </summary>
      private void backgroundWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
      {
         System.Threading.Thread.Sleep(100);
         // The worker has ended, whether it finished, failed or found no device.
         IsRecording = false;
         if (e.Error != null)
         {
            // A failed worker leaves no recording for the visualization to show.
            StopVisualization();
            if (this.RecordError != null)
               this.RecordError(this, this.MessageArgs = new MessageArgs { String = e.Error.Message, Number = e.Error.HResult });
         }
         if (this.RecordDone != null)
            this.RecordDone(this, EventArgs.Empty);
         return;
      }
      /// <summary>
      /// Takes effect at the next chunk the capture callback reads; capture itself keeps running.
      /// </summary>
      public void Pause(bool state)
      {
         this._bPause = state;
      }
      /// <summary>
      /// IsRecording is set before the worker starts, so callers see true at once. The
      /// visualization is set up afterwards on the calling thread, which also supplies the context
      /// for drawing.
      /// </summary>
      public void Start()
      {
         this.IsRecording = true;
         _bStop = false;
         backgroundWorker.RunWorkerAsync(this);
         this.RunVisualization();
      }
      /// <summary>
      /// The worker notices the flag within one sleep interval (50 or 100 ms) and then finalizes
      /// the file, while the visualization stops immediately.
      /// </summary>
      public void Stop()
      {
         _bStop = true;
         StopVisualization();
      }
      /// <summary>
      /// Static, so it is shared by every recorder instance; RunVisualization disposes any earlier
      /// timer before creating a new one.
      /// </summary>
      static System.Timers.Timer visualizationTimer;
      private SynchronizationContext _uiContext;
      private void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
      {
         // Elapsed runs on a thread-pool thread; the picture box belongs to the thread that started
         // the recording, so the drawing is posted there, while the worker still takes reports.
         _uiContext.Post(state => { if (backgroundWorker.IsBusy) GenerateLineSpectrum(); }, null);
      }
      /// <summary>
      /// Each member is nulled after disposal, so repeated calls do nothing further; without an
      /// AudioVisualization there is nothing to stop.
      /// </summary>
      private void StopVisualization()
      {
         if (AudioVisualization == null)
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
      /// Opens a second default-configured capture on the same device index, purely to feed the
      /// spectrum; nothing from it is written to the file.
      /// </summary>
      private void RunVisualization()
      {
         if (AudioVisualization == null)
            return;

         const DataFlow dataFlow = DataFlow.Capture;
         MMDeviceCollection devices = MMDeviceEnumerator.EnumerateDevices(dataFlow, DeviceState.Active);
         if (!devices.Any())
         {
            Console.WriteLine("No devices found.");
            return;
         }
         MMDevice device = devices[DeviceIndex];

         _soundIn = new WasapiCapture();
         _soundIn.Device = device;
         _soundIn.Initialize();

         var soundInSource = new SoundInSource(_soundIn);
         ISampleSource source = soundInSource.ToSampleSource();

         this.SetupSampleSource(source);

         // Half a second of 16-bit audio, e.g. 48000 Hz stereo gives 48000 * 2 * 2 / 2 = 96000
         // bytes.
         byte[] buffer = new byte[_source.WaveFormat.BytesPerSecond / 2];
         // Reading is what pushes samples through the notification stream into the spectrum
         // provider; the bytes themselves are thrown away.
         soundInSource.DataAvailable += (s, aEvent) =>
         {
            int read;
            while ((read = _source.Read(buffer, 0, buffer.Length)) > 0) { };
         };

         _soundIn.Start();

         // Only one timer runs at a time; a timer left over from an earlier Start is disposed
         // here.
         if (visualizationTimer != null)
         {
            visualizationTimer.Dispose();
            visualizationTimer = null;
         }
         // A 40 ms interval gives 25 spectrum frames per second, drawn on this thread.
         _uiContext = AsyncOperationManager.SynchronizationContext;
         visualizationTimer = new System.Timers.Timer(40);
         visualizationTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
         visualizationTimer.AutoReset = true;
         visualizationTimer.Enabled = true;
      }
      /// <summary>
      /// Replaces the picture only when a new bitmap is produced and disposes the old one after the
      /// swap. Its progress report refreshes MeterIn and the meter before recording starts, which
      /// the start-on-noise wait depends on.
      /// </summary>
      private void GenerateLineSpectrum()
      {
         Image oldImage = this.AudioVisualization.pictureBoxGraph.Image;
         Bitmap spectrumBitmap = _lineSpectrum.CreateSpectrumLine(this.AudioVisualization.pictureBoxGraph.Size, this.AudioVisualization.ColorBase, this.AudioVisualization.ColorMax, this.AudioVisualization.BackColor, this.AudioVisualization.HighQuality);
         if (spectrumBitmap != null)
         {
            this.WORKER_STATE = WORKER_STATE_PROGRESS;
            ProgressArgs = new ProgressArgs();
            backgroundWorker.ReportProgress(WORKER_STATE_PROGRESS, this);
            this.AudioVisualization.pictureBoxGraph.Image = spectrumBitmap;
            if (oldImage != null)
               oldImage.Dispose();
         }
      }
      /// <summary>
      /// Without a visualization, the source is only converted to 16-bit audio. Otherwise a
      /// 4096-point FFT provider sized to the source's channels and rate feeds a LineSpectrum
      /// configured from the visualization settings.
      /// </summary>
      private void SetupSampleSource(ISampleSource aSampleSource)
      {
         if (AudioVisualization == null)
         {
            _source = aSampleSource.ToWaveSource(16);
            return;
         }

         BasicSpectrumProvider spectrumProvider = new BasicSpectrumProvider(aSampleSource.WaveFormat.Channels,
                                                           aSampleSource.WaveFormat.SampleRate,
                                                           FftSize.Fft4096);
         _lineSpectrum = new LineSpectrum(FftSize.Fft4096)
         {
            SpectrumProvider = spectrumProvider,
            UseAverage = this.AudioVisualization.UseAverage,
            BarCount = this.AudioVisualization.BarCount,
            BarSpacing = this.AudioVisualization.BarSpacing,
            IsXLogScale = this.AudioVisualization.IsXLogScale,
            ScalingStrategy = ScalingStrategy.Decibel,
         };

         // Each sample frame read passes its left and right values to the spectrum provider.
         SingleBlockNotificationStream singleBlockNotificationStream = new SingleBlockNotificationStream(aSampleSource);
         singleBlockNotificationStream.SingleBlockRead += (s, a) => spectrumProvider.Add(a.Left, a.Right);
         
         // The 16-bit wave source wraps the notification stream, so every read from _source also
         // feeds the FFT.
         _source = singleBlockNotificationStream.ToWaveSource(16);
      }
   }
}
