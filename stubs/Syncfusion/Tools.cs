// Replacement for Syncfusion's IntegerTextBox and ImageStreamer (a paid library, not served here): only the
// members the settings screen's designer sets, each doing the plain work of the control.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Syncfusion.Windows.Forms.Tools
{
    /// <summary>A text box that holds a whole number between MinValue and MaxValue.</summary>
    public class IntegerTextBox : TextBox, ISupportInitialize
    {
        private long _value;
        private bool _initializing;

        public long MinValue { get; set; } = long.MinValue;
        public long MaxValue { get; set; } = long.MaxValue;
        public Size BeforeTouchSize { get; set; }

        public long IntegerValue
        {
            get { return _value; }
            set
            {
                _value = _initializing ? value : Math.Max(MinValue, Math.Min(MaxValue, value));
                Text = _value.ToString(CultureInfo.CurrentCulture);
            }
        }

        /// <summary>Only digits and a leading minus sign are typed in.</summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar) && !(e.KeyChar == '-' && SelectionStart == 0))
                e.Handled = true;
            base.OnKeyPress(e);
        }

        /// <summary>On leaving, the text becomes the number it holds, kept within the bounds; text that is no number gives back the last value.</summary>
        protected override void OnValidating(CancelEventArgs e)
        {
            long typed;
            IntegerValue = long.TryParse(Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out typed) ? typed : _value;
            base.OnValidating(e);
        }

        public void BeginInit() { _initializing = true; }

        public void EndInit()
        {
            _initializing = false;
            IntegerValue = _value;
        }
    }

    /// <summary>A control that shows its text moving in TextAnimationDirection while TextAnimation is on.</summary>
    public class ImageStreamer : Control
    {
        public enum TextStreamDirection
        {
            Right
        }

        private readonly Timer _timer = new Timer { Interval = 50 };
        private int _offset;

        public ImageStreamer()
        {
            DoubleBuffered = true;
            _timer.Tick += (s, e) =>
            {
                _offset = (_offset + 2) % Math.Max(1, Width);
                Invalidate();
            };
        }

        public bool AllowDragging { get; set; }
        public Color InternalBackColor { get; set; }
        public bool ShowNavigator { get; set; }
        public TextStreamDirection TextAnimationDirection { get; set; }

        public bool TextAnimation
        {
            get { return _timer.Enabled; }
            set { _timer.Enabled = value; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var brush = new SolidBrush(ForeColor))
            {
                float y = (Height - Font.Height) / 2f;
                e.Graphics.DrawString(Text, Font, brush, _offset, y);
                e.Graphics.DrawString(Text, Font, brush, _offset - Width, y);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
