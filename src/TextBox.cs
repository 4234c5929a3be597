using System;
using System.Drawing;
using System.Windows.Forms;

namespace VHDBuilder
{
    /// <summary>
    /// Text box that shows a grey hint while it is empty and unfocused, as .NET Framework 4.8's
    /// TextBox has no PlaceholderText
    /// </summary>
    public class TextBox : System.Windows.Forms.TextBox
    {
        private const int WM_PAINT = 0x000F;

        public string PlaceholderText { get; set; } = "";

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);

            // The hint is drawn over what the base control has just painted
            if (m.Msg == WM_PAINT && TextLength == 0 && !Focused && PlaceholderText.Length > 0)
            {
                using (Graphics g = CreateGraphics())
                {
                    TextRenderer.DrawText(g, PlaceholderText, Font, ClientRectangle, SystemColors.GrayText,
                        TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
                }
            }
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }
    }
}
