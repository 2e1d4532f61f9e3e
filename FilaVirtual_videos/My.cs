/*
 * Holds the program's stored settings and the image resources that the form's designer asks for.
 * MySettings exposes one synchronized shared instance, Default, whose typed properties read and
 * write the ApplicationSettingsBase store under a key equal to the property name. The user-scoped
 * settings can be changed and are written back by Save. The connection string is
 * application-scoped and has no setter. Resources hands out a fresh blank 16 by 16 bitmap for each
 * image name it is asked for.
 */
using System.Configuration;
using System.Drawing;

namespace FilaVirtual_videos.My
{
    /// <summary>The program's settings; the user-scoped ones are what p_configurar3's controls are bound to.</summary>
    internal sealed class MySettings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so the store can be used from more than one thread.
        /// Every caller shares this one object, so a change made through it is seen by all bindings
        /// and written by the single Save at program exit.
        /// </summary>
        public static MySettings Default { get; } = (MySettings)Synchronized(new MySettings());

        /// <summary>
        /// Each key string must match its property name exactly, because the base indexer looks the
        /// setting up by that name; a mismatch fails at run time, not at compile time. The default
        /// text, here 100, is parsed to the property's type when no stored value exists.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("100")]
        public int mensajesWidth { get { return (int)this["mensajesWidth"]; } set { this["mensajesWidth"] = value; } }

        [UserScopedSetting, DefaultSettingValue("10")]
        public int mensajesHeight { get { return (int)this["mensajesHeight"]; } set { this["mensajesHeight"] = value; } }

        [UserScopedSetting, DefaultSettingValue("975")]
        public int mensajes_velocidad { get { return (int)this["mensajes_velocidad"]; } set { this["mensajes_velocidad"] = value; } }

        /// <summary>
        /// Sizes like these are plain integers with no range check here; whatever the bound control
        /// writes is stored as it is.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("30")]
        public int ticketsWidth { get { return (int)this["ticketsWidth"]; } set { this["ticketsWidth"] = value; } }

        [UserScopedSetting, DefaultSettingValue("90")]
        public int ticketsHeight { get { return (int)this["ticketsHeight"]; } set { this["ticketsHeight"] = value; } }

        [UserScopedSetting, DefaultSettingValue("70")]
        public int videoWidth { get { return (int)this["videoWidth"]; } set { this["videoWidth"] = value; } }

        [UserScopedSetting, DefaultSettingValue("90")]
        public int videoHeight { get { return (int)this["videoHeight"]; } set { this["videoHeight"] = value; } }

        /// <summary>
        /// The volume is an int with a default of 50; nothing in this class clamps it.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("50")]
        public int videoVolumen { get { return (int)this["videoVolumen"]; } set { this["videoVolumen"] = value; } }

        [UserScopedSetting, DefaultSettingValue("70")]
        public int bannerWidth { get { return (int)this["bannerWidth"]; } set { this["bannerWidth"] = value; } }

        [UserScopedSetting, DefaultSettingValue("10")]
        public int bannerHeight { get { return (int)this["bannerHeight"]; } set { this["bannerHeight"] = value; } }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int LecturaVelocidad { get { return (int)this["LecturaVelocidad"]; } set { this["LecturaVelocidad"] = value; } }

        [UserScopedSetting, DefaultSettingValue("100")]
        public int LecturaVolumen { get { return (int)this["LecturaVolumen"]; } set { this["LecturaVolumen"] = value; } }

        /// <summary>
        /// Bool defaults are given as the text False or True and parsed to bool.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool recordarPantalla { get { return (bool)this["recordarPantalla"]; } set { this["recordarPantalla"] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool imagen1Visible { get { return (bool)this["imagen1Visible"]; } set { this["imagen1Visible"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string imagen1Image { get { return (string)this["imagen1Image"]; } set { this["imagen1Image"] = value; } }

        /// <summary>
        /// The folder paths start empty; the form's browse buttons put the chosen folder's path
        /// into the bound fields.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string carpetaVideos { get { return (string)this["carpetaVideos"]; } set { this["carpetaVideos"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string carpetaBanners { get { return (string)this["carpetaBanners"]; } set { this["carpetaBanners"] = value; } }

        /// <summary>
        /// The image patterns are kept as one string separated by bars. The string ends with a bar,
        /// so splitting it on the bar yields an empty last item unless empty entries are removed.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("*.jpg|*.jpeg|*.gif|*.png|")]
        public string extensionesImagenes { get { return (string)this["extensionesImagenes"]; } set { this["extensionesImagenes"] = value; } }

        /// <summary>The MariaDB database of the messages table, on this machine by default.</summary>
        [ApplicationScopedSetting, SpecialSetting(SpecialSetting.ConnectionString)]
        [DefaultSettingValue("server=localhost;database=filavirtual;user id=filavirtual;password=filavirtual")]
        public string filavirtualConnectionString { get { return (string)this["filavirtualConnectionString"]; } }
    }
}

namespace FilaVirtual_videos.My.Resources
{
    /// <summary>The images the designer names. The art is missing: each is a blank placeholder.</summary>
    internal static class Resources
    {
        /// <summary>
        /// A new bitmap is made on each call, so two reads of the same property give different
        /// objects, and each caller owns the one it gets and may dispose it.
        /// </summary>
        private static Bitmap Blank() { return new Bitmap(16, 16); }

        /// <summary>
        /// Every name returns the same blank content; the designer only needs some Bitmap to exist
        /// under each name.
        /// </summary>
        internal static Bitmap database_gear { get { return Blank(); } }
        internal static Bitmap _error { get { return Blank(); } }
        internal static Bitmap font { get { return Blank(); } }
        internal static Bitmap color_wheel { get { return Blank(); } }
        internal static Bitmap image { get { return Blank(); } }
        internal static Bitmap layout1_v2 { get { return Blank(); } }
        internal static Bitmap layout2_v2 { get { return Blank(); } }
        internal static Bitmap layout3_v2 { get { return Blank(); } }
        internal static Bitmap layout4_v2 { get { return Blank(); } }
        internal static Bitmap layout5_v2 { get { return Blank(); } }
        internal static Bitmap layout_base { get { return Blank(); } }
        internal static Bitmap play { get { return Blank(); } }
        internal static Bitmap _stop { get { return Blank(); } }
        internal static Bitmap folder1 { get { return Blank(); } }
    }
}
