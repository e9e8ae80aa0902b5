using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace PeldeNor
{
    /// <summary>
    /// The window's primary button: flat, in the accent colour, with white bold text.
    /// </summary>
    sealed class AccentButton : Button
    {
        internal AccentButton()
        {
            BackColor = Color.FromArgb(255, 66, 42);
            ForeColor = Color.White;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
        }
    }

    /// <summary>
    /// The banner under the wordmark: a soft band with three note cards. Compact draws the short
    /// form that the later views use, with smaller cards.
    /// </summary>
    sealed class InstallerArtwork : Control
    {
        private static readonly Color[] CardColors = { Color.FromArgb(255, 66, 42), Color.FromArgb(255, 176, 59), Color.FromArgb(70, 130, 230) };
        internal bool Compact;

        internal InstallerArtwork()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Width <= 0 || Height <= 0) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var band = new LinearGradientBrush(ClientRectangle, Color.FromArgb(255, 246, 243), Color.FromArgb(243, 247, 255), LinearGradientMode.Horizontal))
                e.Graphics.FillRectangle(band, ClientRectangle);
            // The cards take two thirds of the height; the compact band makes them wide and low.
            int card = Height * 2 / 3;
            int width = Compact ? card * 3 / 2 : card * 4 / 5;
            int gap = card / 4, left = (Width - (3 * width + 2 * gap)) / 2, top = (Height - card) / 2;
            for (int i = 0; i < CardColors.Length; i++)
            {
                var bounds = new Rectangle(left + i * (width + gap), top + (i == 1 ? 0 : card / 10), width, card - card / 10);
                using (var fill = new SolidBrush(Color.FromArgb(40, CardColors[i])))
                using (var edge = new Pen(CardColors[i], 2F))
                {
                    e.Graphics.FillRectangle(fill, bounds);
                    e.Graphics.DrawRectangle(edge, bounds);
                    for (int line = 1; line <= 3; line++)
                        e.Graphics.DrawLine(edge, bounds.Left + width / 6, bounds.Top + line * bounds.Height / 5, bounds.Right - width / 6, bounds.Top + line * bounds.Height / 5);
                }
            }
        }
    }

    /// <summary>
    /// The download and install progress. A ProgressBar already draws both styles; Marquee stands
    /// for a step of unknown length.
    /// </summary>
    sealed class InstallerProgress : ProgressBar
    {
        internal InstallerProgress()
        {
            Minimum = 0;
            Maximum = 100;
        }
    }

    /// <summary>
    /// Opens the completion page of the app host for the environment once per window, and only
    /// after a finished install; staging goes to the staging host like the install-success receipt.
    /// </summary>
    sealed class InstallCompletionPage
    {
        private bool opened;

        internal void Show(bool installed, string environment, string language, string key, Action<Uri> open)
        {
            if (!installed || opened || open == null) return;
            opened = true;
            string host = String.Equals(environment, "staging", StringComparison.OrdinalIgnoreCase) ? "staging.app.example" : "app.example";
            open(new Uri(String.Format(CultureInfo.InvariantCulture, "https://{0}/install/complete?lang={1}&key={2}",
                host, Uri.EscapeDataString(language ?? "en"), Uri.EscapeDataString(key ?? ""))));
        }
    }
}
