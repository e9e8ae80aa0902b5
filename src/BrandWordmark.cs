/*
 * Draws a two-word wordmark, "Cue" in ForeColor and then "Office" in OfficeColor, each in its own
 * rectangle spanning the control's height. MeasureForCurrentDpi must run before painting or
 * sizing, because the cached widths start at zero and OnPaint uses them to place both words.
 * WordmarkWidth adds both words and the gap between them.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PeldeNor
{
    sealed class BrandWordmark : Control
    {
        internal const string CueText = "Cue";
        internal const string OfficeText = "Office";
        internal Color OfficeColor = Color.FromArgb(255, 66, 42);
        private static readonly TextFormatFlags Flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
        private int cueWidth;
        private int wordGap;
        private int officeWidth;

        internal void MeasureForCurrentDpi()
        {
            using (var graphics = CreateGraphics())
            {
                cueWidth = TextRenderer.MeasureText(graphics, CueText, Font, Size.Empty, Flags).Width;
                // With NoPadding a space can measure as zero, so Math.Max keeps at least one pixel
                // between the words.
                wordGap = Math.Max(1, TextRenderer.MeasureText(graphics, " ", Font, Size.Empty, Flags).Width);
                officeWidth = TextRenderer.MeasureText(graphics, OfficeText, Font, Size.Empty, Flags).Width;
            }
        }

        internal int CueWidth { get { return cueWidth; } }
        internal int WordGap { get { return wordGap; } }
        internal int OfficeWidth { get { return officeWidth; } }
        internal int WordmarkWidth { get { return CueWidth + WordGap + OfficeWidth; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, CueText, Font, new Rectangle(0, 0, CueWidth, Height), ForeColor, Flags);
            // "Office" starts after "Cue" plus the gap: if Cue is 30 and the gap is 4, it starts
            // at x 34.
            TextRenderer.DrawText(e.Graphics, OfficeText, Font, new Rectangle(CueWidth + WordGap, 0, OfficeWidth, Height), OfficeColor, Flags);
        }
    }
}
