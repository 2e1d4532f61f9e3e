/*
 * Takes an output path, a format and a capture mode from the command line, records into that file
 * for about five seconds, then writes a title tag and reads it back. Main sets up the recorder and
 * its handlers, then runs a message loop with no form. The first Idle event starts recording and
 * arms the timer, and the timer's Tick stops the recorder. RecordDone ends the loop, so Main goes
 * on to the tag step.
 */
using System;
using System.IO;
using System.Windows.Forms;
using PriteVio;

namespace AudioRecorderExample
{
    /// <summary>Records a few seconds to a file, then writes and reads back its title tag.</summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Exactly three arguments are required; any other count prints the usage and exits
            // with 2.
            if (args.Length != 3)
            {
                Console.WriteLine("usage: AudioRecorderExample.exe <output file> <AAC|ACM|APE|MP2|MP3|OGG|WAV|WMA> <WasapiLoopbackCapture|WasapiCapture|LineIn>");
                return 2;
            }

            // The path is made absolute so that the File.Exists and tag calls after the loop name
            // the same file whatever the working directory is.
            var recorder = new AudioRecorder { FileName = Path.GetFullPath(args[0]) };
            recorder.Format = recorder.GetEnumValue<Format>(args[1]);
            recorder.Mode = recorder.GetEnumValue<Mode>(args[2]);
            recorder.RecordStart += (s, e) => Console.WriteLine("RecordStart");
            recorder.RecordProgress += (s, e) => Console.WriteLine("RecordProgress: {0}, {1}", recorder.TotalTimeIn, recorder.TotalSizeIn);
            recorder.RecordError += (s, e) => Console.WriteLine("RecordError: {0}", e.String);
            // Ending the message thread here is what makes Application.Run return once recording
            // has finished.
            recorder.RecordDone += (s, e) => Application.ExitThread();

            // The component's timer and the recorders' BackgroundWorker need a message loop.
            var stopTimer = new Timer { Interval = 5000 };
            // The timer is stopped first so that a later Tick cannot call Stop a second time.
            stopTimer.Tick += (s, e) => { stopTimer.Stop(); recorder.Stop(); };
            // Start waits for the first Idle, that is, until the message loop is already pumping.
            Application.Idle += StartOnce;
            Application.Run();
            Console.WriteLine("RecordDone: {0}", recorder.FileName);

            void StartOnce(object sender, EventArgs e)
            {
                // Idle is raised each time the queue empties, so unsubscribing first makes the
                // start happen once.
                Application.Idle -= StartOnce;
                recorder.Start();
                // If Start did not leave the recorder recording, the loop is ended here rather
                // than waiting on the timer.
                if (recorder.IsRecording)
                    stopTimer.Start();
                else
                    Application.ExitThread();
            }

            // Exit code 1 means no output file exists after the loop, for example when Start
            // failed or the encoder's Init wrote nothing.
            if (!File.Exists(recorder.FileName))
                return 1;
            recorder.TagTitle = "PriteVio example";
            try
            {
                recorder.SetID3Tags(recorder.FileName);
            }
            catch (Exception ex)
            {
                // A format whose file cannot take tags throws here; this is reported and still
                // counts as success.
                Console.WriteLine("{0} carries no tags here: {1}", recorder.Format, ex.Message);
                return 0;
            }
            // The title is cleared before reading back, so the printed value comes from the file
            // and not from the earlier assignment.
            recorder.TagTitle = null;
            recorder.OpenID3Tags(recorder.FileName);
            Console.WriteLine("TagTitle: {0}", recorder.TagTitle);
            return 0;
        }
    }
}
