/*
 * Supplies the type converters that a property grid uses to show and read the recorder's settings,
 * and a set of fixed product strings. EnumDescriptionConverter maps enum members to and from their
 * Description texts and hands any non-enum type to that type's own default converter.
 * ListTypeConverterIn fills a drop-down with the device names of the recorder being edited. App
 * holds constant name and version texts.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using PriteVio;

namespace Options.Core
{
    /// <summary>
    /// Member order fixes the underlying values: WasapiCapture is 0 and WasapiLoopbackCapture is 1.
    /// </summary>
    public enum CaptureMode
    {
        WasapiCapture,
        WasapiLoopbackCapture
    }

    /// <summary>
    /// Shows and reads the [Description] texts of an enum's members, as a PropertyGrid does; a property of
    /// another type (BitrateVal, an int) converts as that type's own converter does.
    /// </summary>
    public class EnumDescriptionConverter : EnumConverter
    {
        public EnumDescriptionConverter(Type type) : base(type) { }

        /// <summary>
        /// Non-enum types get no standard-value list, so the grid shows a plain text field for
        /// them.
        /// </summary>
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return EnumType.IsEnum && base.GetStandardValuesSupported(context);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // For a non-enum type the call goes to that type's own converter, so an int property
            // converts as Int32Converter does.
            if (!EnumType.IsEnum)
                return TypeDescriptor.GetConverter(EnumType).ConvertTo(context, culture, value, destinationType);
            if (destinationType == typeof(string) && value is Enum)
                return EnumType.GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string text = value as string;
            if (!EnumType.IsEnum)
                return TypeDescriptor.GetConverter(EnumType).ConvertFrom(context, culture, value);
            if (text != null)
            {
                // Text that matches no Description falls through to the base converter, which
                // accepts member names, so a member's plain name still parses.
                foreach (FieldInfo field in EnumType.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    var description = field.GetCustomAttribute<DescriptionAttribute>();
                    if (description != null && description.Description == text)
                        return field.GetValue(null);
                }
            }
            return base.ConvertFrom(context, culture, value);
        }
    }

    /// <summary>Offers the names of the input devices of the recorder's Mode, as AudioRecorder.GetDevices lists them.</summary>
    public class ListTypeConverterIn : StringConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context) { return true; }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            // With no recorder in the context, a new default AudioRecorder is made, and the list
            // is the devices of its default Mode.
            var recorder = (context == null ? null : context.Instance as AudioRecorder) ?? new AudioRecorder();
            return new StandardValuesCollection(recorder.GetDevices(recorder.Mode).ToList());
        }
    }
}

namespace AppInfo
{
    /// <summary>The product's facts that AudioRecorder.CheckLicense hands to the licence check.</summary>
    public static class App
    {
        /// <summary>
        /// Const values are copied into the code of every caller, so changing one of these means
        /// rebuilding each assembly that uses it.
        /// </summary>
        public const string AppName = "PriteVio AudioRecorder";
        public const string AppVersion = "1.0.1";
        public const string AppDescription = "Records sound to a file in eight formats from three capture modes, and reads and writes the tags of audio files.";
        public const string AppCompany = "Torsavan";
        public const string AppRegisterLicense = "torsavan.com";
        public const string AppWebsite = "torsavan.com";
        public const string AppHomepage = "torsavan.com";
    }
}
