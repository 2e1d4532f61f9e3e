/*
 * Wraps audio capture in a designer-visible component whose properties are copied into a
 * per-recording worker chosen by Mode when Start runs. A one-second WinForms timer then counts
 * recorded seconds, reads the growing file's size, raises RecordProgress and can call Stop after a
 * run of quiet meter readings. When the worker reports it is done, the component unsubscribes, can
 * delete a zero-byte file and returns to Ready before raising its own RecordDone. The calls go
 * Start, then optionally Pause and UnPause, then Stop, and the finish arrives later through
 * RecordDone. The same class also reads and writes file tags with TagLib and lists devices, option
 * descriptions and ACM codecs.
 */
using CSCore.CoreAudioAPI;
using CSCore.SoundIn;
using CSID3TagsLib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Core = Options.Core;

using Format = PriteVio.Format;
using Channels = PriteVio.Channels;
using Samplerate = PriteVio.Samplerate;
using Bits = PriteVio.Bits;
using Bitrate = PriteVio.Bitrate;
using Mode = PriteVio.Mode;

namespace PriteVio
{
    /// <summary>
    /// One instance runs at most one recording at a time. The worker and the timer exist only
    /// between Start and the worker's completion, and IsRecording and RecordingState follow that
    /// span, with RecordingState switching to Paused and back in between.
    /// </summary>
    [ToolboxItem(true)]
    public class AudioRecorder
    {
        /// <summary>
        /// A new timer is created by each Start and set to null by RecordStopped. It ticks on the
        /// UI thread, so a message loop must be running for progress and silence checks to happen.
        /// </summary>
        private Timer tmrRecord;
        /// <summary>
        /// Counts only the ticks spent in the Recording state, so time spent paused is not added.
        /// Start resets it to zero.
        /// </summary>
        private long _rec_seconds;
        /// <summary>
        /// Holds the file size in bytes read on the latest Recording tick. Start does not reset it;
        /// the first Recording tick overwrites it.
        /// </summary>
        private long _rec_filelength;

        /// <summary>
        /// The worker for the current recording. Start replaces it and RecordStopped clears it.
        /// Stop, Pause and UnPause return at once while it is null or not recording.
        /// </summary>
        public cAudioRecorder _audiorecoder;

        #region Properties

        /// <summary>
        /// Start deletes any file already at this path before recording. Each Recording tick reads
        /// its length, and RecordStopped checks it for zero bytes.
        /// </summary>
        [Category("PriteVio")]
        [Description("The destination file name and path.")]
        [DisplayName("FileName")]
        [Browsable(true)]
        [ReadOnly(false)]
        public string FileName { get; set; }

        /// <summary>
        /// Like the other settings below, this is copied to the worker only inside Start, so a
        /// change made during a recording applies from the next Start.
        /// </summary>
        [Category("PriteVio")]
        [Description("The format of the destination file, this can be AAC, ACM (WAV), APE, MP2, MP3, OGG, WAV (PCM), and WMA.")]
        [DefaultValue(Format.MP3)]
        [DisplayName("Format")]
        [Browsable(true)]
        [ReadOnly(false)]
        public Format Format { get; set; } = Format.MP3;

        /// <summary>
        /// Used only when BitrateVal is zero or negative; the numeric value of the enum member is
        /// what the worker receives.
        /// </summary>
        [Category("PriteVio")]
        [Description("The bitrate of the destination audio file.")]
        [DefaultValue(Bitrate.bits192)]
        [DisplayName("Bitrate")]
        [Browsable(true)]
        [ReadOnly(false)]
        [TypeConverter(typeof(Core.EnumDescriptionConverter))]
        public Bitrate Bitrate { get; set; } = Bitrate.bits192;

        /// <summary>
        /// A positive value overrides Bitrate: 256 is sent as 256 whatever Bitrate holds, while 0
        /// falls back to the enum.
        /// </summary>
        [Category("PriteVio")]
        [Description("Set the bitrate of the destination audio file by value.")]
        [DefaultValue(192)]
        [DisplayName("BitrateVal")]
        [Browsable(true)]
        [ReadOnly(false)]
        [TypeConverter(typeof(Core.EnumDescriptionConverter))]
        public int BitrateVal { get; set; } = 0;

        /// <summary>
        /// Used when SamplerateVal is zero or negative, and also as the sample rate for the
        /// one-time ACM codec enumeration in Start.
        /// </summary>
        [Category("PriteVio")]
        [Description("The samplerate of the destination audio file.")]
        [DefaultValue(Samplerate.esamples44100)]
        [DisplayName("Samplerate")]
        [Browsable(true)]
        [ReadOnly(false)]
        [TypeConverter(typeof(Core.EnumDescriptionConverter))]
        public Samplerate Samplerate { get; set; } = Samplerate.esamples44100;

        /// <summary>
        /// A positive value wins: 48000 gives the worker 48000, and 0 gives it (int)Samplerate.
        /// </summary>
        [Category("PriteVio")]
        [Description("The samplerate of the destination audio file by value.")]
        [DefaultValue(44100)]
        [DisplayName("SamplerateVal")]
        [Browsable(true)]
        [ReadOnly(false)]
        [TypeConverter(typeof(Core.EnumDescriptionConverter))]
        public int SamplerateVal { get; set; } = 0;

        /// <summary>
        /// Sent to the worker as SourceBits and used as bits per sample in the first ACM
        /// enumeration.
        /// </summary>
        [Category("PriteVio")]
        [Description("The bit-depth of the destination audio file (for WAV format only).")]
        [DefaultValue(Bits.bits16)]
        [DisplayName("Bits")]
        [Browsable(true)]
        [ReadOnly(false)]
        [TypeConverter(typeof(Core.EnumDescriptionConverter))]
        public Bits Bits { get; set; } = Bits.bits16;

        /// <summary>
        /// Sent to the worker as SourceChannels and used as the channel count in the first ACM
        /// enumeration.
        /// </summary>
        [Category("PriteVio")]
        [Description("The channels of the destination audio file.")]
        [DefaultValue(Channels.channels2)]
        [DisplayName("Channels")]
        [Browsable(true)]
        [ReadOnly(false)]
        [TypeConverter(typeof(Core.EnumDescriptionConverter))]
        public Channels Channels { get; set; } = Channels.channels2;

        /// <summary>
        /// Start maps WasapiCapture, WasapiLoopbackCapture and LineIn each to its own worker class.
        /// </summary>
        [Category("PriteVio")]
        [Description("The mode of the capturing process. This can be WasapiLoopbackCapture (default), WasapiCapture or LineIn.")]
        [DefaultValue(Mode.WasapiLoopbackCapture)]
        [DisplayName("Mode")]
        [Browsable(true)]
        [ReadOnly(false)]
        [TypeConverter(typeof(Core.EnumDescriptionConverter))]
        public Mode Mode { get; set; } = Mode.WasapiLoopbackCapture;

        /// <summary>
        /// A position in the list that GetDevices returns for the same Mode. For the WASAPI modes,
        /// GetDeviceDefaultIndex gives the default endpoint's position in that order.
        /// </summary>
        [Category("PriteVio")]
        [Description("DeviceIndex.")]
        [Browsable(true)]
        [ReadOnly(false)]
        public int DeviceIndex { get; set; } = 0;

        [Category("PriteVio")]
        [Description("The audio source.")]
        [DisplayName("AudioSource")]
        [Browsable(true)]
        [ReadOnly(false)]
        [TypeConverter(typeof(Options.Core.ListTypeConverterIn))]
        public string AudioSource { get; set; }

        /// <summary>
        /// Hidden from the designer; Start hands it to the worker, which draws the captured signal.
        /// </summary>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Bindable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [ReadOnly(false)]
        public AudioVisualization AudioVisualization {  get;  set; } = new AudioVisualization();

        [Category("PriteVio")]
        [Description("The latency of the capture.")]
        [DisplayName("latency")]
        [Browsable(true)]
        [ReadOnly(false)]
        public int Latency { get; set; } = 100;

        /// <summary>
        /// Null unless the host assigns one; Start passes whatever is set to the worker.
        /// </summary>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Bindable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [ReadOnly(false)]
        public AudioMeter AudioMeter { get; set; }

        #endregion

        /// <summary>
        /// Converts the 0–255 popularimeter byte into stars in half steps. 1 is a special case for
        /// one star, 0 means unrated, and any value outside 0–255 also gives 0. For example, 200
        /// falls in 196–223 and gives 4.0, 100 gives 2.5 and 22 gives 0.5.
        /// </summary>
        private float GetRatingStars()
        {
            if (TagRating == 0)
                return 0.0F;
            if (TagRating == 1)
                return 1.0F;
            if (TagRating >= 2 && TagRating <= 22)
                return 0.5F;
            if (TagRating >= 23 && TagRating <= 31)
                return 1.0F;
            if (TagRating >= 32 && TagRating <= 63)
                return 1.5F;
            if (TagRating >= 64 && TagRating <= 95)
                return 2.0F;
            if (TagRating >= 96 && TagRating <= 127)
                return 2.5F;
            if (TagRating >= 128 && TagRating <= 159)
                return 3.0F;
            if (TagRating >= 160 && TagRating <= 195)
                return 3.5F;
            if (TagRating >= 196 && TagRating <= 223)
                return 4.0F;
            if (TagRating >= 224 && TagRating <= 254)
                return 4.5F;
            if (TagRating == 255)
                return 5.0F;
            return 0.0F;
        }

        /// <summary>
        /// Picks one byte inside each band that GetRatingStars reads back, so values round-trip:
        /// 3.5 gives 180, which maps back to 3.5. The comparisons need exact half steps, so 3.3
        /// gives 0. A value of 1.0 is caught by the first 1.0 test and gives 1.
        /// </summary>
        private short SetRatingStars(float ratingstars)
        {
            if (ratingstars == 0.0F)
                return 0;
            if (ratingstars == 1.0F)
                return 1;
            if (ratingstars == 0.5F)
                return 11;
            if (ratingstars == 1.0F)
                return 28;
            if (ratingstars == 1.5F)
                return 48;
            if (ratingstars == 2.0F)
                return 80;
            if (ratingstars == 2.5F)
                return 110;
            if (ratingstars == 3.0F)
                return 140;
            if (ratingstars == 3.5F)
                return 180;
            if (ratingstars == 4.0F)
                return 210;
            if (ratingstars == 4.5F)
                return 240;
            if (ratingstars == 5.0F)
                return 255;
            return 0;
        }

        /// <summary>
        /// Only handed to the worker together with StartOnNoiseVal; any waiting for noise happens
        /// inside the worker.
        /// </summary>
        [Category("PriteVio")]
        [Description("Start to record when noise is detected.")]
        [DisplayName("StartOnNoise")]
        [Browsable(true)]
        [ReadOnly(false)]
        public bool StartOnNoise { get; set; } = false;

        [Category("PriteVio")]
        [Description("The noise value of the meter to start to record when noise is detected.")]
        [DisplayName("StartOnNoiseVal")]
        [Browsable(true)]
        [ReadOnly(false)]
        public float StartOnNoiseVal { get; set; }  = 1F;

        /// <summary>
        /// Checked on every timer tick, whether the recording is paused or not.
        /// </summary>
        [Category("PriteVio")]
        [Description("Stop to record when silence is detected.")]
        [DisplayName("StopOnSilence")]
        [Browsable(true)]
        [ReadOnly(false)]
        public bool StopOnSilence { get; set; }  = false;

        /// <summary>
        /// Compared with the worker's MeterIn on each tick; only a reading strictly below it counts
        /// as a silent second.
        /// </summary>
        [Category("PriteVio")]
        [Description("The maximum noise value of the meter to start the timer to stop the record process.")]
        [DisplayName("StopOnSilenceVal")]
        [Browsable(true)]
        [ReadOnly(false)]
        public float StopOnSilenceVal { get; set; } = 1F;

        /// <summary>
        /// Counts consecutive silent ticks. A value of 0 or less makes the first tick call Stop
        /// whatever the level, because the counter is already at or above it.
        /// </summary>
        [Category("PriteVio")]
        [Description("The number of seconds to detect the silence before stopping the record process.")]
        [DisplayName("StopOnSilenceSeconds")]
        [Browsable(true)]
        [ReadOnly(false)]
        public int StopOnSilenceSeconds { get; set; } = 3;

        /// <summary>
        /// Only a file of exactly zero bytes is removed, and only after the worker has finished.
        /// </summary>
        [Category("PriteVio")]
        [Description("Delete or not the recorded file that empty in the end of the recording process.")]
        [DisplayName("DeleteEmptyRecordedFile")]
        [Browsable(true)]
        [ReadOnly(false)]
        public bool DeleteEmptyRecordedFile { get; set; } = true;

        [Category("PriteVio")]
        [Description("The selected ACM tag (for ACM encoding). The default tag is PCM.")]
        [DefaultValue("PCM")]
        [DisplayName("ACMTag")]
        [Browsable(true)]
        [ReadOnly(false)]
        public string ACMTag { get; set; }  = "PCM";

        [Category("PriteVio")]
        [Description("The selected ACM format of the selected ACM tag(for ACM encoding). The default format is 44.100 kHz, 16 Bit, Stereo.")]
        [DefaultValue("44.100 kHz, 16 Bit, Stereo")]
        [DisplayName("ACMFormat")]
        [Browsable(true)]
        [ReadOnly(false)]
        public string ACMFormat { get; set; } = "44.100 kHz, 16 Bit, Stereo";

        /// <summary>
        /// Rewritten on every tick as a TimeSpan string of the counted seconds; 75 seconds becomes
        /// "00:01:15".
        /// </summary>
        [Category("PriteVio")]
        [Description("The total time of the recorded audio file.")]
        [DefaultValue("00:00:00")]
        [DisplayName("TotalTimeIn")]
        [Browsable(true)]
        [ReadOnly(false)]
        public string TotalTimeIn { get; set; } = TimeSpan.Zero.ToString();

        /// <summary>
        /// Rewritten on every tick from the latest file size, formatted by SizeSuffix with one
        /// decimal place.
        /// </summary>
        [Category("PriteVio")]
        [Description("The total size of the recorded audio file. This will return the size in Bytes, KB, MB, GB, TB, PB, EB, ZB or YB.")]
        [DefaultValue("0 Bytes")]
        [DisplayName("TotalSizeIn")]
        [Browsable(true)]
        [ReadOnly(false)]
        public string TotalSizeIn { get; set; } = "0 Bytes";

        /// <summary>
        /// Start sets Recording, Pause and UnPause switch between Paused and Recording, and
        /// RecordStopped sets Ready. The timer adds time and reads the file size only while this is
        /// Recording.
        /// </summary>
        [Bindable(false)]
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [ReadOnly(false)]
        public RecordingState RecordingState { get; set; } = RecordingState.Ready;

        #region PriteVio License

        /// <summary>
        /// UserName and UserKey are handed to the license check in CheckLicense.
        /// </summary>
        [Category("PriteVio")]
        [Description("The user name.")]
        [DisplayName("UserName")]
        [Browsable(true)]
        [ReadOnly(false)]
        public string UserName { get; set; } = "Your email";

        [Category("PriteVio")]
        [Description("The user key.")]
        [DisplayName("UserKey")]
        [Browsable(true)]
        [ReadOnly(false)]
        public string UserKey { get; set; } = "Your registration key";

        #endregion

        #region PriteVioID3

        /// <summary>
        /// The four lists are cleared and refilled by OpenID3Tags, and SetID3Tags writes them as
        /// arrays.
        /// </summary>
        [Category("PriteVio")]
        [Description("A list of strings for the TagComposers of the opened multimedia file.")]
        [DisplayName("TagComposers")]
        [Browsable(true)]
        [ReadOnly(false)]
        public List<string> TagComposers { get; set; } = new List<string>();

        [Category("PriteVio")]
        [Description("A list of strings for the TagArtists of the opened multimedia file.")]
        [DisplayName("TagArtists")]
        [Browsable(true)]
        [ReadOnly(false)]
        public List<string> TagArtists { get; set; } = new List<string>();

        [Category("PriteVio")]
        [Description("A list of strings for the TagPerformers of the opened multimedia file. In some cases this tag will be the TagArtists tag.")]
        [DisplayName("TagPerformers")]
        [Browsable(true)]
        [ReadOnly(false)]
        public List<string> TagPerformers { get; set; } = new List<string>();

        [Category("PriteVio")]
        [Description("A list of strings for the TagGenres of the opened multimedia file.")]
        [DisplayName("TagGenres")]
        [Browsable(true)]
        [ReadOnly(false)]
        public List<string> TagGenres { get; set; } = new List<string>();

        /// <summary>
        /// The string tags below are loaded by OpenID3Tags and written back by SetID3Tags exactly
        /// as they stand.
        /// </summary>
        [Category("PriteVio")]
        [Description("The TagTitle tag of the opened multimedia file.")]
        [DisplayName("TagTitle")]
        [Browsable(true)]
        [ReadOnly(false)]
        public string TagTitle { get; set; }

        [Category("PriteVio")]
        [Description("The lyrics of the opened multimedia file.")]
        [DisplayName("TagLyrics")]
        [Browsable(true)]
        [ReadOnly(false)]
        public string TagLyrics { get; set; }

        [Category("PriteVio")]
        [Description("The album name of the opened multimedia file.")]
        [DisplayName("TagAlbum")]
        [Browsable(true)]
        [ReadOnly(false)]
        public string TagAlbum { get; set; }

        [Category("PriteVio")]
        [Description("The comment of the opened multimedia file.")]
        [DisplayName("TagComment")]
        [Browsable(true)]
        [ReadOnly(false)]
        public string TagComment { get; set; }

        [Category("PriteVio")]
        [Description("The copyright of the opened multimedia file.")]
        [DisplayName("TagCopyright")]
        [Browsable(true)]
        [ReadOnly(false)]
        public string TagCopyright { get; set; }

        /// <summary>
        /// OpenID3Tags stores TagLib's uint year as text, which is "0" when the file has no year.
        /// SetID3Tags writes it back only when it parses as an int.
        /// </summary>
        [Category("PriteVio")]
        [Description("The created year of the opened multimedia file.")]
        [DisplayName("TagYear")]
        [Browsable(true)]
        [ReadOnly(false)]
        public string TagYear { get; set; }

        [Category("PriteVio")]
        [Description("The Track number of the opened multimedia file.")]
        [DisplayName("TagTrack")]
        [Browsable(true)]
        [ReadOnly(false)]
        public uint TagTrack { get; set; }

        /// <summary>
        /// Holds decoded images. SetID3Tags re-encodes every entry and replaces all pictures in the
        /// file with them; AddImageFromFile appends to the list.
        /// </summary>
        [Browsable(false)]
        [Bindable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [ReadOnly(false)]
        public List<ImageTag> TagImages { get; set; } = new List<ImageTag>();

        /// <summary>
        /// Written into the ID3v2 popularimeter frame by a cast to byte, which keeps only the low 8
        /// bits, so values must stay in 0–255 to be stored as given.
        /// </summary>
        [Category("PriteVio")]
        [Description("The rating value of the opened multimedia file. This value can be 0 (unrated) to 255 (best).")]
        [DisplayName("TagRating")]
        [Browsable(true)]
        [ReadOnly(false)]
        public short TagRating { get; set; } = 0;

        /// <summary>
        /// Selects which popularimeter frame is read and written, since a file can hold one such
        /// frame per user string.
        /// </summary>
        [Category("PriteVio")]
        [Description("The user of the rating tag. The default value is: \"Windows Media Player 9 Series\".")]
        [DisplayName("RatingUser")]
        [Browsable(true)]
        [ReadOnly(false)]
        public string RatingUser { get; set; } = "Windows Media Player 9 Series";

        #endregion

        /// <summary>
        /// Counts consecutive silent ticks. Start resets it, and so does any tick whose meter
        /// reading reaches StopOnSilenceVal.
        /// </summary>
        private int _silencesecs = 0;

        public AudioRecorder()
        {
            try
            {

            }
            catch (Exception ex)
            {
                RaiseError(ex);
            }
            finally
            {

            }
        }

        /// <summary>
        /// Forwards the credentials and the application details to the licensing library and
        /// returns its answer. Start calls this with the registration window enabled before every
        /// recording.
        /// </summary>
        public bool CheckLicense(bool DisplayRegistrationWindow = true)
        {
            return Torsavan.Lic.LicenseLib.CheckLicense(this.UserName, this.UserKey, AppInfo.App.AppName, AppInfo.App.AppVersion, AppInfo.App.AppDescription, AppInfo.App.AppCompany, AppInfo.App.AppRegisterLicense, AppInfo.App.AppWebsite, AppInfo.App.AppHomepage, DisplayRegistrationWindow, false);
        }

        /// <summary>
        /// Routes every error through the RecordError event; MessageArgs is reused for each error.
        /// </summary>
        public void RaiseError(Exception ex)
        {
            try
            {
                // The message goes to the console first. The single shared MessageArgs is then
                // overwritten, so a handler that keeps the object will see the values of later
                // errors.
                Console.WriteLine(ex.Message);
                MessageArgs.String = ex.Message;
                MessageArgs.Number = ex.HResult;
                RecordError?.Invoke(this, MessageArgs);
            }
            catch (Exception exx)
            {
                // A handler that throws gets its own exception reported the same way. A throw from
                // this second call is not caught here and leaves RaiseError.
                Console.WriteLine(exx.Message);
                MessageArgs.String = exx.Message;
                MessageArgs.Number = exx.HResult;
                RecordError?.Invoke(this, MessageArgs);
            }
            finally
            {

            }
        }

        /// <summary>
        /// Runs when the worker finishes. Cleanup comes first, so RecordDone subscribers already
        /// see RecordingState as Ready and an empty file already removed.
        /// </summary>
        private void onRecordDone(object sender, EventArgs e)
        {
            try
            {
                RecordStopped();
                IsRecording = false;
                RecordDone?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                RaiseError(ex);
            }
            finally
            {

            }
        }

        private void onRecordStart(object sender, EventArgs e)
        {
            // Forwarded with this component as sender, so subscribers never see the worker object.
            RecordStart?.Invoke(this, EventArgs.Empty);
        }

        private void onRecordProgress(object sender, ProgressArgs e)
        {

        }

        /// <summary>An error of the recorder's worker, such as a file that can't be written.</summary>
        private void onRecordError(object sender, MessageArgs e)
        {
            // The text survives, but Number will hold the HResult of a plain Exception, not a code
            // from the worker.
            RaiseError(new Exception(e.String));
        }

        /// <summary>
        /// Called on every tick, even while paused, so listeners keep receiving the last counted
        /// time and size. Any exception, including one from a handler, is swallowed.
        /// </summary>
        private void RaiseProgressEvent()
        {
            try
            {
                TotalTimeIn = TimeSpan.FromSeconds(_rec_seconds).ToString();
                TotalSizeIn = SizeSuffix(_rec_filelength, 1);

                ProgressArgs Args = new ProgressArgs();
                Args.Bytes = _rec_filelength;
                Args.Seconds = _rec_seconds;
                RecordProgress?.Invoke(this, Args);
            }
            catch { }
        }


        /// <summary>
        /// Builds and starts a fresh worker. The order is: guard, delete any old file, create the
        /// worker, fill the ACM cache, copy the settings, subscribe to the worker's events, create
        /// the timer, reset the counters, start the worker, enable the timer, and finally set the
        /// state.
        /// </summary>
        public void Start()
        {
            CheckLicense(true);

            try
            {
                // A second Start during a recording returns without touching the file, the
                // settings or the counters.
                if (_audiorecoder != null && _audiorecoder.IsRecording)
                {
                    Console.WriteLine("Already recording.");
                    return;
                }

                // The existing file is removed so the new recording never appends to or mixes with
                // old data.
                if (File.Exists(this.FileName))
                {
                    File.Delete(this.FileName);
                }

                if (_audiorecoder != null)
                    _audiorecoder = null;

                // Each Mode has its own worker subclass; the choice is fixed for the whole
                // recording.
                if (this.Mode == Mode.WasapiCapture)
                    _audiorecoder = new cAudioRecorderWasapi();
                else if (this.Mode == Mode.WasapiLoopbackCapture)
                    _audiorecoder = new cAudioRecorderWasapiLookup();
                else if ( this.Mode == Mode.LineIn)
                    _audiorecoder = new cAudioRecorderLineIn();

                // The codec list is a static cache shared by every instance. It is filled once per
                // process, using format tag 1 (PCM) and the Samplerate, Channels and Bits set at
                // that moment, and later Starts reuse it.
                if (AudioConverterLib.cACM.acmTags.Count == 0)
                {
                    GetACMTags(ACM_FORMAT.ACM_FORMATENUMF_CONVERT, 0x0001, (int)this.Samplerate, (short)this.Channels, (short)this.Bits);
                }

                // Every setting is copied before the worker starts, because the worker reads them
                // when Start is called.
                _audiorecoder.Format = this.Format;
                _audiorecoder.ACMTag = this.ACMTag;
                _audiorecoder.ACMFormat = this.ACMFormat;
                _audiorecoder.FileName = this.FileName;
                _audiorecoder.DeviceIndex = this.DeviceIndex;
                _audiorecoder.AudioVisualization = this.AudioVisualization;
                _audiorecoder.AudioMeter = this.AudioMeter;
                _audiorecoder.Latency = this.Latency;
                _audiorecoder.StartOnNoise = this.StartOnNoise;
                _audiorecoder.StartOnNoiseVal = this.StartOnNoiseVal;
                // For example, SamplerateVal 0 with Samplerate at its default sends the enum's
                // numeric value, while SamplerateVal 22050 sends 22050.
                _audiorecoder.SourceSamplerate = this.SamplerateVal > 0 ? this.SamplerateVal : (int)this.Samplerate;
                _audiorecoder.Bitrate = this.BitrateVal > 0 ? this.BitrateVal : (int)this.Bitrate;
                _audiorecoder.SourceBits = (int)this.Bits;
                _audiorecoder.SourceChannels = (int)this.Channels;

                // Handlers are attached before the worker starts, so a start or error event raised
                // during its Start is not missed.
                _audiorecoder.RecordDone += onRecordDone;
                _audiorecoder.RecordStart += onRecordStart;
                _audiorecoder.RecordProgress += onRecordProgress;              
                _audiorecoder.RecordError += onRecordError;

                // The timer is created disabled and enabled only after the worker has started, so
                // the first tick comes about one second into the recording.
                tmrRecord = new Timer();
                tmrRecord.Interval = 1000;
                tmrRecord.Enabled = false;
                tmrRecord.Tick += tmrRecord_Tick;

                // Counters start from zero for every recording, so progress and silence counts
                // never carry over from the previous one.
                _rec_seconds = 0;
                _silencesecs = 0; 

                _audiorecoder.Start();
                tmrRecord.Enabled = true;

                // These are set only after every earlier step succeeded. An exception skips them,
                // leaves both unchanged and goes through RaiseError.
                this.IsRecording = true;
                this.RecordingState = RecordingState.Recording;
            }
            catch (Exception ex)
            {
                RaiseError(ex);
            }
            finally
            {

            }
        }

        /// <summary>
        /// Detaches from the worker and the timer before dropping them, so nothing from the
        /// finished recording calls back into this instance. Any exception here is swallowed.
        /// </summary>
        private void RecordStopped()
        {
            try
            {
                _audiorecoder.RecordDone -= onRecordDone;
                _audiorecoder.RecordStart -= onRecordStart;
                _audiorecoder.RecordProgress -= onRecordProgress;
                _audiorecoder.RecordError -= onRecordError;
                tmrRecord.Tick -= tmrRecord_Tick;

                tmrRecord = null;
                _audiorecoder = null;

                // The file is checked only after the worker is done, so a zero length means
                // nothing was written at all.
                if (DeleteEmptyRecordedFile)
                {
                    if (File.Exists(this.FileName))
                    {
                        long iBytes = new FileInfo(this.FileName).Length;
                        if (iBytes == 0)
                            File.Delete(this.FileName);
                    }
                }

                this.RecordingState = RecordingState.Ready;
            }
            catch (Exception)
            {
            }
            finally
            {

            }
        }


        /// <summary>
        /// Stopping is two-phase: the timer is halted at once, but state, cleanup and RecordDone
        /// arrive only when the worker raises its own RecordDone.
        /// </summary>
        public void Stop()
        {
            if (_audiorecoder == null || !_audiorecoder.IsRecording)
                return;

            try
            {
                tmrRecord.Enabled = false;
                _audiorecoder.Stop();
            }
            catch (Exception)
            {
            }
            finally
            {

            }
        }

        /// <summary>
        /// Pause and UnPause keep the recorder and timer alive and switch RecordingState, which the
        /// timer uses to stop counting time; Pause then raises RecordPaused.
        /// </summary>
        public void Pause()
        {
            // Pause and UnPause both do nothing when there is no active worker. Exceptions in
            // either are swallowed.
            if (_audiorecoder == null || !_audiorecoder.IsRecording)
                return;

            try
            {
                _audiorecoder.Pause(true);
                this.RecordingState = RecordingState.Paused;
                RecordPaused?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception)
            {
            }
            finally
            {

            }
        }

        /// <summary>
        /// Sets RecordingState back to Recording, so the next tick resumes counting seconds; no
        /// event is raised for resuming.
        /// </summary>
        public void UnPause()
        {
            if (_audiorecoder == null || !_audiorecoder.IsRecording)
                return;

            try
            {
                _audiorecoder.Pause(false);
                this.RecordingState = RecordingState.Recording;
            }
            catch (Exception)
            {
            }
            finally
            {

            }
        }

        #region Methods of AudioConvertLib

        /// <summary>
        /// Reads and writes TagRating in stars. Setting 4.5 stores 240, and reading 240 back gives
        /// 4.5.
        /// </summary>
        public float RatingStars
        {
            get
            {
                return this.GetRatingStars();
            }

            set
            {
                Console.WriteLine(value);
                this.TagRating = this.SetRatingStars(value);
            }
        }

        /// <summary>
        /// Records the path most recently passed to OpenID3Tags.
        /// </summary>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Bindable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [ReadOnly(false)]
        private string FileNameID3Tags { get; set; }
        

        /// <summary>
        /// Opens the file, removes every tag type TagLib knows and saves. Exceptions propagate to
        /// the caller, and the Tag properties in memory are left untouched.
        /// </summary>
        public void ClearAllTags(string DestFile)
        {
            // Create a media file from the named file.
            TagLib.File Audio = TagLib.File.Create(DestFile);

            // Remove the tags
            Audio.RemoveTags(TagLib.TagTypes.AllTags);

            // Save the changes
            Audio.Save();
        }

        /// <summary>
        /// The cast relies on this TagTypes having the same numeric flag values as TagLib.TagTypes.
        /// </summary>
        public void ClearTag(string DestFile, TagTypes TagType)
        {
            // Create a media file from the named file.
            TagLib.File Audio = TagLib.File.Create(DestFile);

            // Remove the tags
            Audio.RemoveTags((TagLib.TagTypes)TagType);

            // Save the changes
            Audio.Save();
        }

        /// <summary>
        /// Loads the file's tags into the Tag properties and returns true; any failure logs the
        /// message, disposes the file and returns false.
        /// </summary>
        public bool OpenID3Tags(string multimedia_file)
        {
            TagLib.File Audio = null;
            try
            {
                // The lists are emptied before the file is opened, so a failed open leaves them
                // empty or only partly filled.
                TagImages.Clear();
                TagComposers.Clear();
                TagArtists.Clear();
                TagPerformers.Clear();
                TagGenres.Clear();

                // Saved before opening, so the path is recorded even when the open fails.
                FileNameID3Tags = multimedia_file;

                // Create a media file from the named file.
                Audio = TagLib.File.Create(multimedia_file);

                TagTitle = Audio.Tag.Title;
                TagAlbum = Audio.Tag.Album;
                // TagLib gives 0 when no year is stored, so this becomes "0" rather than an empty
                // string.
                TagYear = Audio.Tag.Year.ToString();
                TagComment = Audio.Tag.Comment;
                TagCopyright = Audio.Tag.Copyright;
                TagLyrics = Audio.Tag.Lyrics;
                TagTrack = Audio.Tag.Track;

                // Each multi-value tag is copied entry by entry, keeping the file's order.
                if (Audio.Tag.Composers.Count() > 0)
                {
                    for (int i = 0; i < Audio.Tag.Composers.Count(); i++)
                    {
                        TagComposers.Add(Audio.Tag.Composers[i].ToString());
                    }
                }

                if (Audio.Tag.Artists.Count() > 0)
                {
                    for (int i = 0; i < Audio.Tag.Artists.Count(); i++)
                    {
                        TagArtists.Add(Audio.Tag.Artists[i].ToString());
                    }
                }

                if (Audio.Tag.Performers.Count() > 0)
                {
                    for (int i = 0; i < Audio.Tag.Performers.Count(); i++)
                    {
                        TagPerformers.Add(Audio.Tag.Performers[i].ToString());
                    }
                }

                if (Audio.Tag.Genres.Count() > 0)
                {
                    for (int i = 0; i < Audio.Tag.Genres.Count(); i++)
                    {
                        TagGenres.Add(Audio.Tag.Genres[i].ToString());
                    }
                }

                //Read Images
                if (Audio.Tag.Pictures.Count() > 0)
                {
                    // Each embedded picture is decoded into an Image. One picture that cannot be
                    // decoded makes the whole call return false.
                    for (int i = 0; i < Audio.Tag.Pictures.Count(); i++)
                    {
                        // get the byte array
                        Byte[] buffImg = Audio.Tag.Pictures[i].Data.Data;
                        TagImages.Add(new ImageTag(Image.FromStream(new MemoryStream(buffImg)), Audio.Tag.Pictures[i].MimeType, Audio.Tag.Pictures[i].Description, (ImageType)Audio.Tag.Pictures[i].Type));
                    }
                }

                #region Rating

                // The rating is taken from the ID3v2 popularimeter frame for RatingUser; passing
                // true creates the frame when absent, so an unrated file, or one with no ID3v2 tag
                // (such as OGG or WMA), gives 0.
                var id3v2tag = (TagLib.Id3v2.Tag)Audio.GetTag(TagLib.TagTypes.Id3v2);
                TagLib.Id3v2.PopularimeterFrame popularimeter = id3v2tag == null ? null : TagLib.Id3v2.PopularimeterFrame.Get(id3v2tag, RatingUser, true);
                TagRating = popularimeter == null ? (short)0 : popularimeter.Rating;

                #endregion
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // The null check covers a failure that happens before TagLib.File.Create has
                // returned.
                Audio?.Dispose();
                return false;
            }

            Audio.Dispose();

            return true;
        }
        

        /// <summary>
        /// Writes every Tag property into the file and saves it. The file's existing pictures are
        /// replaced by TagImages, and the rating goes into the popularimeter frame of RatingUser.
        /// </summary>
        public void SetID3Tags(string DestFile)
        {
            // Create a media file from the input file.
            TagLib.File Audio = TagLib.File.Create(DestFile);

            Audio.Tag.Title = this.TagTitle;
            Audio.Tag.Album = this.TagAlbum;
            Audio.Tag.Comment = this.TagComment;
            Audio.Tag.Copyright = this.TagCopyright;
            Audio.Tag.Lyrics = this.TagLyrics;
            Audio.Tag.Track = this.TagTrack;

            // Lists become arrays, and an empty list clears that field in the file.
            Audio.Tag.Performers = this.TagPerformers.ToArray();
            Audio.Tag.Artists = this.TagArtists.ToArray();
            Audio.Tag.Genres = this.TagGenres.ToArray();
            Audio.Tag.Composers = this.TagComposers.ToArray();

            // A null, empty or non-numeric TagYear throws here and is ignored, so the file keeps
            // its previous year.
            try
            {
                Audio.Tag.Year = (uint)int.Parse(this.TagYear);
            }
            catch
            {
            }

            //Images
            TagLib.Picture[] Images = new TagLib.Picture[this.TagImages.Count()];
            // Convert image to bytes then write it to the tags
            int i = 0;

            // Pictures are rebuilt from the decoded images rather than copied from the original
            // bytes, so each one is re-encoded on save.
            foreach (ImageTag imageTag in TagImages)
            {
                TagLib.Picture picture = new TagLib.Picture();
                ImageFormat imgformat = ImageFormat.Jpeg;
                // Only "image/png" is saved as PNG; every other MIME type is re-encoded as JPEG,
                // and the picture is tagged with the type it is saved in.
                if (imageTag.Mine_Type == "image/png")
                    imgformat = ImageFormat.Png;

                picture.Type = (TagLib.PictureType)imageTag.Type;
                picture.Description = imageTag.Description;
                picture.MimeType = imageTag.Mine_Type == "image/png" ? imageTag.Mine_Type : "image/jpeg";

                // The position is reset to 0 so that ByteVector.FromStream reads the image from
                // its start.
                MemoryStream ms = new MemoryStream();
                imageTag.Image.Save(ms, imgformat);
                ms.Position = 0;

                picture.Data = TagLib.ByteVector.FromStream(ms);
                Images[i] = picture;
                ms.Close();

                i++;
            }

            #region Popularimeter Frame

            // Failures in this block are only logged; Audio.Save below still runs with whatever
            // was set before the failure.
            try
            {
                Audio.Tag.Pictures = Images;

                // These are static TagLib settings, so every ID3v2 tag saved later in the process
                // is also written as version 2.3.
                TagLib.Id3v2.Tag.DefaultVersion = 3;
                TagLib.Id3v2.Tag.ForceDefaultVersion = true;

                var id3v2tag = (TagLib.Id3v2.Tag)Audio.GetTag(TagLib.TagTypes.Id3v2);
                // Passing true creates the frame for RatingUser when it is missing, so a rating
                // can be written to a file that had none.
                TagLib.Id3v2.PopularimeterFrame popularimeter = TagLib.Id3v2.PopularimeterFrame.Get(id3v2tag, RatingUser, true);
                popularimeter.Rating = (byte)TagRating;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            #endregion

            // Save the changes
            Audio.Save();
        }

        /// <summary>
        /// Loads an image from disk, detects its MIME type, and appends it to TagImages with the
        /// given description and type. It is written to a file only by the next SetID3Tags. The
        /// Image is returned so the caller can show it.
        /// </summary>
        public System.Drawing.Image AddImageFromFile(string image_file, string comment = "torsavan.com", ImageType image_type = ImageType.FrontCover)
        {
            System.Drawing.Image image = System.Drawing.Image.FromFile(image_file);
            string type = CSID3TagsLib.Core.GetMineType(image);
            ImageTag img = new ImageTag(image,type, comment, image_type);

            TagImages.Add(img);

            return image;
        }

        #endregion

        #region Methods of AudioConvertLib Lists..

        /// <summary>
        /// Returns where the default endpoint sits among the active endpoints, in the same order
        /// GetDevices lists them, so the result can go straight into DeviceIndex. LineIn, a default
        /// not found among them, or any error all give -1.
        /// </summary>
        public int GetDeviceDefaultIndex(Mode mode = Mode.WasapiLoopbackCapture)
        {
            try
            {
                if (mode == Mode.LineIn)
                {
                    return -1;
                }
                else
                {
                    MMDevice defaultDevice;
                    Core.CaptureMode capturemode = (mode == Mode.WasapiLoopbackCapture) ? Core.CaptureMode.WasapiLoopbackCapture : Core.CaptureMode.WasapiCapture;
                    var enumerator = new MMDeviceEnumerator();

                    // Loopback capture records what an output device plays, so it enumerates
                    // render endpoints; WasapiCapture enumerates capture endpoints.
                    var dataFlow = capturemode == Core.CaptureMode.WasapiCapture ? DataFlow.Capture : DataFlow.Render;
                    defaultDevice = enumerator.GetDefaultAudioEndpoint(dataFlow, Role.Console);
                    enumerator.Dispose();

                    using (defaultDevice)
                    using (var devices = new MMDeviceEnumerator())
                    {
                        using (var deviceCollection = devices.EnumAudioEndpoints(dataFlow, DeviceState.Active))
                        {
                            var index = 0;
                            // Matching uses DeviceID, since friendly names can repeat between
                            // endpoints.
                            foreach (var device in deviceCollection)
                            {
                                if (defaultDevice.DeviceID == device.DeviceID)
                                    return index;
                                index++;
                            }
                        }
                    }

                    return -1;
                }
            }
            catch (Exception ex)
            {
                RaiseError(ex);
            }
            finally
            {

            }
            return -1;
        }

        /// <summary>
        /// This and the five list methods after it return the Description attribute of each enum
        /// member in Enum.GetValues order. A member without a description adds null, and on an
        /// error the items gathered so far are returned.
        /// </summary>
        public ObservableCollection<string> GetModes()
        {
            ObservableCollection<string> list = new ObservableCollection<string>();

            try
            {
                foreach ( Mode mode in Enum.GetValues( typeof( Mode )))
                {
                    list.Add(GetEnumValue(mode));
                }
                return list;
            }
            catch (Exception ex)
            {
                RaiseError(ex);
            }
            finally
            {

            }

            return list;
        }

        public ObservableCollection<string> GetChannels()
        {
            ObservableCollection<string> list = new ObservableCollection<string>();

            try
            {
                foreach (Channels channels in Enum.GetValues(typeof(Channels)))
                {
                    list.Add(GetEnumValue(channels));
                }
                return list;
            }
            catch (Exception ex)
            {
                RaiseError(ex);
            }
            finally
            {

            }

            return list;
        }

        public ObservableCollection<string> GetBits()
        {
            ObservableCollection<string> list = new ObservableCollection<string>();

            try
            {
                foreach (Bits Bits in Enum.GetValues(typeof(Bits)))
                {
                    list.Add(GetEnumValue(Bits));
                }
                return list;
            }
            catch (Exception ex)
            {
                RaiseError(ex);
            }
            finally
            {

            }

            return list;
        }

        public ObservableCollection<string> GetSamplerates()
        {
            ObservableCollection<string> list = new ObservableCollection<string>();

            try
            {
                foreach (Samplerate Samplerate in Enum.GetValues(typeof(Samplerate)))
                {
                    list.Add(GetEnumValue(Samplerate));
                }
                return list;
            }
            catch (Exception ex)
            {
                RaiseError(ex);
            }
            finally
            {

            }

            return list;
        }


        public ObservableCollection<string> GetFormats()
        {
            ObservableCollection<string> list = new ObservableCollection<string>();

            try
            {
                foreach (Format format in Enum.GetValues(typeof(Format)))
                {
                    list.Add(GetEnumValue(format));
                }
                return list;
            }
            catch (Exception ex)
            {
                RaiseError(ex);
            }
            finally
            {

            }

            return list;
        }

        public ObservableCollection<string> GetBitrates()
        {
            ObservableCollection<string> list = new ObservableCollection<string>();

            try
            {
                foreach (Bitrate bitrate in Enum.GetValues(typeof(Bitrate)))
                {
                    list.Add(GetEnumValue(bitrate));
                }
                return list;
            }
            catch (Exception ex)
            {
                RaiseError(ex);
            }
            finally
            {

            }

            return list;
        }

        /// <summary>
        /// Lists the names of wave-in devices for LineIn, or the friendly names of active WASAPI
        /// endpoints otherwise. A list position matches DeviceIndex for that mode. The console
        /// lines are informational only.
        /// </summary>
        public ObservableCollection<string> GetDevices(Mode mode = Mode.WasapiLoopbackCapture)
        {
            ObservableCollection<string> list = new ObservableCollection<string>();

            try
            {
                if (mode == Mode.LineIn)
                {
                    var devices = WaveInDevice.EnumerateDevices();
                    if (!devices.Any())
                    {
                        Console.WriteLine("No devices found.");
                    }

                    Console.WriteLine("Select device:");

                    foreach (var capDevice in devices)
                    {
                        list.Add(capDevice.Name);
                    }

                    return list;
                }
                else
                {
                    Core.CaptureMode capturemode = (mode == Mode.WasapiLoopbackCapture) ? Core.CaptureMode.WasapiLoopbackCapture : Core.CaptureMode.WasapiCapture;

                    var dataFlow = capturemode == Core.CaptureMode.WasapiCapture ? DataFlow.Capture : DataFlow.Render;
                    var devices = MMDeviceEnumerator.EnumerateDevices(dataFlow, DeviceState.Active);
                    if (!devices.Any())
                    {
                        Console.WriteLine("No devices found.");
                        return list;
                    }

                    Console.WriteLine("Select device:");

                    for (int index = 0; index < devices.Count; index++)
                    {
                        list.Add(devices[index].FriendlyName);
                    }

                    return list;
                }

            }
            catch (Exception ex)
            {
                RaiseError(ex);
            }
            finally
            {

            }

            return list;
        }

        /// <summary>
        /// Sets the static ACM query fields and enumerates the codecs into the shared cache that
        /// Start and GetACMFormats also read. It returns the tag names found.
        /// </summary>
        public List<string> GetACMTags(ACM_FORMAT ACMFormat = ACM_FORMAT.ACM_FORMATENUMF_CONVERT, int FormatTag = 0x0001
            , int SamplesPerSec = 44100, short Channels = 2, short BitsPerSample = 16)
        {
            AudioConverterLib.cACM.ACMFormat = (AudioConverterLib.cACM.ACM_FORMATENUMF)ACMFormat;
            AudioConverterLib.cACM.g_wFormatTag = FormatTag;
            AudioConverterLib.cACM.g_nSamplesPerSec = SamplesPerSec;
            AudioConverterLib.cACM.g_nChannels = Channels;
            AudioConverterLib.cACM.g_wBitsPerSample = BitsPerSample;
            AudioConverterLib.cACM.ACMEnumCodecs();

            var list = new List<string>();
            foreach (var item in AudioConverterLib.cACM.acmTags)
            {
                list.Add(item.Key);
            }


            return list;
        }

        /// <summary>
        /// Returns the formats cached under the given tag. The list is empty when the tag is
        /// unknown or when no enumeration has run yet.
        /// </summary>
        public List<string> GetACMFormats(string ACMTag)
        {
            var list = new List<string>();
            foreach (var item in AudioConverterLib.cACM.acmTags)
            {
                if (item.Key == ACMTag)
                {
                    foreach (var format in item.Value)
                        list.Add(format);
                }
            }
            return list;
        }

        #endregion

        #region Generic Methods

        /// <summary>
        /// Gives the member's Description attribute, or null when it has none, which the list
        /// methods pass straight on.
        /// </summary>
        public string GetEnumValue(System.Enum value)
        {
            return value.GetType().GetMember(value.ToString()).FirstOrDefault()?.GetCustomAttribute<DescriptionAttribute>()?.Description;
        }

        /// <summary>
        /// Matches member names ignoring case. A null or empty string, or one matching no member,
        /// gives the first value of Enum.GetValues, which is the member with the lowest underlying
        /// value.
        /// </summary>
        public T GetEnumValue<T>(string str) where T : struct, IConvertible
        {
            if (!typeof(T).IsEnum)
            {
                throw new Exception("T must be an Enumeration type.");
            }
            T val = ((T[])Enum.GetValues(typeof(T)))[0];
            if (!string.IsNullOrEmpty(str))
            {
                foreach (T member in (T[])Enum.GetValues(typeof(T)))
                {
                    if (member.ToString().ToUpper().Equals(str.ToUpper()))
                    {
                        val = member;
                        break;
                    }
                }
            }
            return val;
        }

        /// <summary>
        /// The index of a suffix is the power of 1024 it stands for.
        /// </summary>
        private static readonly string[] SizeSuffixes = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };

        /// <summary>
        /// Formats a byte count with the largest suffix that keeps the number below 1000. For
        /// example, 1536 bytes becomes "1.5 KB". A negative count recurses on its magnitude with a
        /// leading minus, and zero becomes "0.0 bytes" when decimalPlaces is 1.
        /// </summary>
        public string SizeSuffix(long value, int decimalPlaces = 1)
        {
            if (decimalPlaces < 0)
            {
                throw new ArgumentOutOfRangeException("decimalPlaces");
            }
            if (value < 0L)
            {
                return "-" + SizeSuffix(-value);
            }
            if (value == 0L)
            {               
                return string.Format("{0:n" + decimalPlaces.ToString() + "} bytes", 0);
            }

            // The floor of the base-1024 log picks the unit, and the shift divides by 1024^mag.
            // For 1536, the log is about 1.06, so mag is 1 and 1536 / 1024 gives 1.5.
            int mag = (int)Math.Log(value, 1024.0);
            decimal adjustedSize = (decimal)value / ((long)1 << mag * 10);
            // Moves up one unit when rounding would show four digits. For 1,048,000 bytes, mag 1
            // gives 1023.4375, which rounds to 1023.4, so the value becomes about 0.9995 MB and
            // prints as "1.0 MB".
            if (Math.Round(adjustedSize, decimalPlaces) >= 1000M)
            {
                mag++;
                adjustedSize /= 1024M;
            }
            return string.Format("{0:n" + decimalPlaces.ToString() + "} {1}", adjustedSize, SizeSuffixes[mag]);
        }

        #endregion

        /// <summary>
        /// Runs once a second. It counts time and reads the size only while Recording, raises
        /// progress in every state, then applies the silence rule.
        /// </summary>
        private void tmrRecord_Tick(object sender, EventArgs e) //Record time
        {
            try
            {
                if ( this.RecordingState == RecordingState.Recording)
                {
                    // The file size is read from disk each second, so TotalSizeIn reflects what
                    // the worker has written so far.
                    FileInfo fileInfo = new FileInfo(this.FileName);
                    _rec_filelength =fileInfo.Length;

                    _rec_seconds += 1;
                }

                RaiseProgressEvent();

                // With StopOnSilenceSeconds 3 and StopOnSilenceVal 1, readings of 0.5, 0.2 and 0.8
                // on three ticks reach 3 and call Stop. A reading of 1.2 in between resets the
                // count to 0.
                if (StopOnSilence)
                {
                    if (_audiorecoder.MeterIn < StopOnSilenceVal)
                        _silencesecs++;
                    else
                        _silencesecs = 0;

                    if (_silencesecs >= StopOnSilenceSeconds)
                        Stop();
                }
            }
            catch
            {

            }
        }

        #region Events

        /// <summary>
        /// The events are raised with this component as sender. RecordError carries the shared
        /// MessageArgs object described below.
        /// </summary>
        public event OnRecordProgressEventHandler RecordProgress;
        public event OnRecordErrorEventHandler RecordError;
        public event EventHandler RecordDone;
        public event EventHandler RecordStart;
        public event EventHandler RecordPaused;
        public bool IsRecording { get; set; }
        /// <summary>
        /// The single instance that RaiseError overwrites for every error; handlers should copy
        /// String and Number if they need them later.
        /// </summary>
        public MessageArgs MessageArgs { get; set; } = new MessageArgs();
        public ProgressArgs ProgressArgs { get; set; }

        #endregion
    }
}
