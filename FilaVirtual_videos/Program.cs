using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

[assembly: InternalsVisibleTo("Tests")]

namespace FilaVirtual_videos
{
    internal static class Program
    {
        /// <summary>Opens the settings screen, and on exit saves the settings, as the VB application framework does.</summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new p_configurar3());
            My.MySettings.Default.Save();
        }
    }
}
