/*
 * Runs a borderless Windows Forms setup window through its views: welcome, custom options, install
 * in progress, version hold, failure and completion. The constructor builds every control once.
 * Welcome, ShowVersionHold, the failure handler inside BeginInstall and Complete only move,
 * relabel and show or hide those controls. Flags such as busy, installed, custom, versionHold and
 * chooseLocationAfterFailure decide what the shared primary and secondary buttons do. BeginInstall
 * checks the folder, copies the chosen options into fields and runs the supplied operation on a
 * background thread, which reports back through Status, SetResolvedTargetVersion and
 * SetVersionHold. InstallFailureDetail turns any failure into a localized sentence followed by a
 * short bracketed tag.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PeldeNor
{
    /// <summary>
    /// All state lives in plain fields that are changed on the UI thread. The one exception is
    /// versionHold, which the background operation writes through SetVersionHold and which is
    /// therefore volatile.
    /// </summary>
    internal sealed class InstallerWindow : Form
    {
        private readonly InstallerArtwork banner = new InstallerArtwork();
        private readonly PictureBox brandIcon = new PictureBox();
        private readonly BrandWordmark brandName = new BrandWordmark();
        private readonly Label slogan = new Label();
        private readonly Label heading = new Label();
        private readonly Label detail = new Label();
        private readonly Button primary = new AccentButton();
        private readonly Button secondary = new Button();
        private readonly Panel settings = new Panel();
        private readonly TextBox directory = new TextBox();
        private readonly CheckBox launch = new CheckBox();
        private readonly CheckBox desktop = new CheckBox();
        private readonly CheckBox associate = new CheckBox();
        private readonly CheckBox pin = new CheckBox();
        private readonly InstallerProgress progress = new InstallerProgress();
        private readonly InstallCompletionPage completionPage = new InstallCompletionPage();
        /// <summary>
        /// Runs on a worker thread with this window as its argument. If it returns normally, the
        /// run ends in the hold view or Complete. If it throws, the run ends in the failure view.
        /// </summary>
        private readonly Action<InstallerWindow> operation;
        private readonly bool startAutomatically;
        /// <summary>
        /// Called on the first OnShown only. It is cleared before it is called, so a later Shown
        /// event cannot run it again.
        /// </summary>
        private Action onVisible;
        private bool initialStartQueued;
        /// <summary>
        /// Set by BeginInstall and cleared only when the worker finishes or fails. While it is set,
        /// a second start is ignored and closing the window is refused.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set only by Complete. From then on the primary button opens the application and the
        /// secondary button closes the window.
        /// </summary>
        private bool installed;
        private readonly Color accent = Color.FromArgb(255, 66, 42);
        /// <summary>
        /// True while the options panel is shown. The secondary button toggles it, and BeginInstall
        /// and ShowVersionHold clear it.
        /// </summary>
        private bool custom;
        /// <summary>
        /// Written by every Status call. While busy and downloading are both set, the secondary
        /// button and the window's close request pause the download instead.
        /// </summary>
        private bool downloading;
        /// <summary>
        /// Set by any change to the folder text. ChooseInstallLocation and BeginInstall reset it,
        /// so location_edited is recorded at most once per start, and only for typed edits.
        /// </summary>
        private bool locationEdited;
        /// <summary>
        /// Set only after a disk_full failure that allows another folder. The primary button then
        /// opens the folder dialog, and the secondary button retries the same folder.
        /// </summary>
        private bool chooseLocationAfterFailure;
        // Online entry starts without a resolved version: resolvedDisplayVersion
        // is null until the backend answers and resolvedTargetBuild is 0.
        private readonly bool isOnlineMode;
        private string resolvedDisplayVersion;
        private int resolvedTargetBuild;
        /// <summary>
        /// Non-null when the operation found the same or a newer version at the target. The
        /// completion callback reads it after the operation returns and shows the hold view instead
        /// of Complete.
        /// </summary>
        private volatile PreFlightVersionDecision versionHold;
        /// <summary>
        /// Result of checking the folder typed in the options view. A Newer result lets the primary
        /// button open that existing install instead of installing over it.
        /// </summary>
        private PreFlightVersionDecision customDirectoryVersionHold;
        /// <summary>
        /// Together with the next two fields, this records the reinstall approval given on a Same
        /// hold. IsOverwriteConfirmed compares against them, and every change to the folder text
        /// clears them.
        /// </summary>
        private string confirmedOverwriteDirectory;
        private string confirmedOverwriteVersion;
        private int confirmedOverwriteBuild;
        private readonly Action<Uri> openCompletionPage;
        private readonly ManualScopeProbeEnvironment scopeEnvironment;
        /// <summary>
        /// Ratio of the layout DPI to 96, applied to every design coordinate. For example, 144 DPI
        /// gives 1.5, so an 800-unit width becomes 1200 pixels.
        /// </summary>
        private readonly float layoutScale;

        /// <summary>
        /// Native calls used to drag the borderless window and to give it a DWM frame and shadow.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wparam, IntPtr lparam);
        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmExtendFrameIntoClientArea(IntPtr window, ref FrameMargins margins);
        /// <summary>
        /// Mirrors the native MARGINS structure passed by reference to
        /// DwmExtendFrameIntoClientArea, so the field order must stay Left, Right, Top, Bottom.
        /// </summary>
        private struct FrameMargins
        {
            internal int Left;
            internal int Right;
            internal int Top;
            internal int Bottom;
        }

        /// <summary>
        /// When set, OpenApplication calls it instead of launching a real process, and a false
        /// result is handled as a launch failure.
        /// </summary>
        internal Func<string, string, bool> LaunchApplicationOverride { get; set; }

        /// <summary>
        /// These four option values are read by the operation. BeginInstall overwrites them from
        /// the checkboxes just before the worker starts, so the defaults here matter only if no
        /// install has begun.
        /// </summary>
        internal bool LaunchAfterInstall = true;
        internal bool DesktopShortcut = true;
        internal bool AssociateFiles = true;
        internal bool PinTaskbar = true;
        /// <summary>
        /// Both this and ClickClock are reset on each BeginInstall: the trigger is automatic or
        /// manual, and the stopwatch starts at that moment. An invalid folder hands both to
        /// RecordRejectedSelection.
        /// </summary>
        internal string StartTrigger { get; private set; }
        internal Stopwatch ClickClock { get; private set; }
        /// <summary>
        /// BeginInstall stores the normalized path here. The hold views may replace it with the
        /// decision's folder, so that OpenApplication starts the existing installation.
        /// </summary>
        internal string InstallDirectory;
        /// <summary>
        /// Starts at 1223, the same value the failure path reports for a paused download, so
        /// closing early reports it. It is 0 after completion or a hold, and 1 or the failure's
        /// native code after an error.
        /// </summary>
        internal int InstallExitCode { get; private set; }

        /// <summary>
        /// Filled in by the operation. Complete reads it to decide whether a shortcut warning is
        /// needed.
        /// </summary>
        internal ShortcutVerification ShortcutResult;

        /// <summary>
        /// A layoutDpi of 0 or less means the screen's DPI is used. The constructor finishes by
        /// calling Welcome, so the window always opens in the plain welcome view.
        /// </summary>
        internal InstallerWindow(Action<InstallerWindow> operation, float layoutDpi = 0, bool startAutomatically = false, Action<Uri> openCompletionPage = null, Action onVisible = null, ManualScopeProbeEnvironment scope = null, bool isOnlineMode = false)
        {
            this.operation = operation;
            this.onVisible = onVisible;
            this.scopeEnvironment = scope;
            this.isOnlineMode = isOnlineMode;
            // Offline entry already knows this release's identity, so Same/Newer
            // detection is possible up front.
            this.resolvedDisplayVersion = isOnlineMode ? null : Program.PackageSemanticVersion;
            this.resolvedTargetBuild = isOnlineMode ? 0 : Program.BuildNumber;
            // When no opener is supplied, the completion page URL is handed to the shell.
            this.openCompletionPage = openCompletionPage ?? delegate(Uri url) { Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true }); };
            this.InstallExitCode = 1223;
            // The suggested folder starts under the user's local application data, Programs\Cue
            // Office. SelectInitialInstallDirectory may replace it using the scope settings.
            string defaultDirectory = Program.SelectInitialInstallDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Program.ProductName), scope);
            InstallDirectory = defaultDirectory;
            this.startAutomatically = startAutomatically;
            Text = Program.ProductName;
            // Sizes are scaled by hand through layoutScale, so WinForms auto-scaling is switched
            // off to avoid scaling everything twice.
            AutoScaleMode = AutoScaleMode.None;
            Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 10F);
            RightToLeft = InstallerLocale.RightToLeft ? RightToLeft.Yes : RightToLeft.No;
            BackColor = Color.White; ForeColor = Color.FromArgb(20, 30, 54); FormBorderStyle = FormBorderStyle.None; DoubleBuffered = true; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            // A Graphics for handle zero, the desktop, supplies the screen DPI whenever layoutDpi
            // was not given.
            using (Graphics dpiSource = Graphics.FromHwnd(IntPtr.Zero)) layoutScale = (layoutDpi > 0 ? layoutDpi : dpiSource.DpiX) / 96F;
            ClientSize = LayoutBounds(0, 0, 800, 600).Size;
            // GDI+ needs the source stream for the lifetime of an image made with
            // Image.FromStream. Copying it into a new Bitmap lets the stream and the decoded image
            // both be disposed. A missing resource leaves the icon empty.
            using (var stream = typeof(InstallerWindow).Assembly.GetManifestResourceStream("ObnoLin.Logo.png"))
                if (stream != null) using (var image = Image.FromStream(stream)) brandIcon.Image = new Bitmap(image);
            brandIcon.SizeMode = PictureBoxSizeMode.Zoom;
            brandName.Font = new Font("Segoe UI", 29F, FontStyle.Bold);
            brandName.ForeColor = ForeColor;
            brandName.OfficeColor = accent;
            slogan.Text = InstallerLocale.Text("slogan");
            slogan.Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 11F);
            slogan.ForeColor = Color.FromArgb(114, 124, 146);
            slogan.TextAlign = ContentAlignment.MiddleCenter;
            slogan.Bounds = LayoutBounds(150, 116, 500, 28);
            // The form has no border, so this button stands in for the title bar's close button.
            var close = new Button { Text = "×", AccessibleName = InstallerLocale.Text("close"), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 19F), ForeColor = Color.SlateGray, TabStop = false };
            close.FlatAppearance.BorderSize = 0; close.FlatAppearance.MouseOverBackColor = Color.FromArgb(255, 241, 239);
            close.Bounds = LayoutBounds(750, 8, 40, 38);
            close.Click += delegate { Program.RecordOfflineUi("close_clicked"); Close(); };
            // A left press in the top 150 design pixels moves the window. Releasing capture and
            // sending WM_NCLBUTTONDOWN with HTCAPTION (2) makes Windows run its own move loop, as
            // if the caption had been pressed.
            MouseDown += delegate(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left && e.Y < LayoutBounds(0, 0, 0, 150).Height) { ReleaseCapture(); SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero); } };
            Controls.AddRange(new Control[] { brandIcon, brandName, slogan, close });
            // GDI rendering keeps the heading's drawn width equal to the TextRenderer measurement
            // used by FitHeading.
            heading.UseCompatibleTextRendering = false;
            detail.UseCompatibleTextRendering = false;
            launch.UseCompatibleTextRendering = false;
            pin.UseCompatibleTextRendering = false;
            heading.TextAlign = ContentAlignment.MiddleCenter;
            heading.Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 19F, FontStyle.Bold);
            // Keep every locale inside the rounded card padding without changing its centred position.
            heading.TextChanged += delegate { FitHeading(); };
            heading.SizeChanged += delegate { FitHeading(); };
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            detail.TextAlign = ContentAlignment.MiddleCenter; detail.ForeColor = Color.SlateGray;
            primary.BackColor = accent; primary.ForeColor = Color.White; primary.FlatStyle = FlatStyle.Flat; primary.FlatAppearance.BorderSize = 0; primary.Font = new Font(Font, FontStyle.Bold);
            secondary.FlatStyle = FlatStyle.Flat; secondary.FlatAppearance.BorderSize = 0; secondary.ForeColor = Color.SlateGray;
            // The checks run in order. After install or during a hold, the button opens the app.
            // After a space failure, it picks another folder and returns to the options view. In
            // the options view with a newer install found in the typed folder, it opens that
            // install. Otherwise it starts installing.
            primary.Click += delegate { if (installed) OpenApplication(true); else if (versionHold != null) OpenApplication(true); else if (chooseLocationAfterFailure) { if (ChooseInstallLocation()) { custom = true; Welcome(); } } else if (custom && customDirectoryVersionHold != null && customDirectoryVersionHold.Relation == InstalledVersionRelation.Newer) { if (!String.IsNullOrEmpty(customDirectoryVersionHold.TargetDirectory)) InstallDirectory = customDirectoryVersionHold.TargetDirectory; OpenApplication(true); } else BeginInstall(); };
            AcceptButton = primary;
            // Likewise ordered: pause while downloading, close after install, reinstall on a Same
            // hold, retry after a space failure, otherwise show or hide the options view.
            secondary.Click += delegate
            {
                if (busy && downloading) { Program.PauseDownload(); secondary.Enabled = false; }
                else if (installed) { Program.RecordOfflineUi("close_clicked"); Close(); }
                else if (versionHold != null && versionHold.Relation == InstalledVersionRelation.Same)
                {
                    // The approval is stored before BeginInstall, which keeps it only if the
                    // normalized folder still equals this directory.
                    confirmedOverwriteDirectory = versionHold.TargetDirectory;
                    confirmedOverwriteVersion = versionHold.CandidateDisplayVersion;
                    confirmedOverwriteBuild = versionHold.CandidateBuildNumber;
                    BeginInstall();
                }
                else if (chooseLocationAfterFailure) BeginInstall();
                else { Program.RecordOfflineUi("options_clicked"); custom = !custom; Welcome(); Program.RecordOfflineUi(custom ? "options_shown" : "options_closed"); }
            };
            Label location = new Label { Text = InstallerLocale.Text("location"), AutoSize = true, Location = LayoutBounds(0, 8, 0, 0).Location };
            // Paths stay left-to-right even when the rest of the window uses a right-to-left
            // locale.
            directory.Bounds = LayoutBounds(160, 2, 285, 30); directory.RightToLeft = RightToLeft.No; directory.Text = InstallDirectory;
            directory.TextChanged += delegate
            {
                // This also fires when code sets the text, which is why ChooseInstallLocation and
                // BeginInstall reset or save state right after their own assignments.
                locationEdited = true;
                ClearOverwriteConfirmation();
                if (custom && !busy && !installed) RefreshCustomDirectoryVersionState();
            };
            var change = new Button { Text = InstallerLocale.Text("change"), FlatStyle = FlatStyle.Flat }; change.Bounds = LayoutBounds(455, 1, 95, 32); change.Click += delegate { ChooseInstallLocation(); };
            launch.Text = InstallerLocale.Text("launch"); desktop.Text = InstallerLocale.Text("desktop"); associate.Text = InstallerLocale.Text("associations"); pin.Text = InstallerLocale.Text("pinTaskbar");
            // Stacks the four checkboxes 29 design units apart starting at 42, all checked. The
            // launch box is then set to follow startAutomatically.
            int y = 42; foreach (var check in new[] { launch, desktop, associate, pin }) { check.Checked = true; check.Bounds = LayoutBounds(0, y, 550, 28); y += 29; }
            launch.Checked = startAutomatically;
            launch.CheckedChanged += delegate { Program.RecordOfflineUi(launch.Checked ? "launch_enabled" : "launch_disabled"); };
            desktop.CheckedChanged += delegate { Program.RecordOfflineUi(desktop.Checked ? "shortcut_enabled" : "shortcut_disabled"); };
            associate.CheckedChanged += delegate { Program.RecordOfflineUi(associate.Checked ? "associations_enabled" : "associations_disabled"); };
            settings.Controls.AddRange(new Control[] { location, directory, change, launch, desktop, associate, pin });
            Controls.AddRange(new Control[] { heading, banner, detail, primary, secondary, settings, progress });
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // Closing while busy is always refused, and a running download is paused first.
                // Closing without an install or a hold cancels the telemetry attempt.
                if (busy) { if (downloading) Program.PauseDownload(); e.Cancel = true; }
                else if (!installed && versionHold == null) Program.CancelTelemetryAttempt();
            };
            // Disposes the logo copy made in the constructor.
            FormClosed += delegate { Program.RecordOfflineUi("window_closed"); if (brandIcon.Image != null) brandIcon.Image.Dispose(); };
            Welcome();
        }

        /// <summary>
        /// Adds WS_CAPTION and WS_THICKFRAME to the window style and CS_DROPSHADOW to the class, so
        /// DWM treats the window as framed and gives it a shadow. WndProc then removes the visible
        /// frame.
        /// </summary>
        protected override CreateParams CreateParams { get { CreateParams parameters = base.CreateParams; parameters.Style |= 0x00C40000; parameters.ClassStyle |= 0x00020000; return parameters; } }
        /// <summary>
        /// Both steps need a native handle. LayoutBrand measures the wordmark, and ApplySystemFrame
        /// passes Handle to DWM.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); LayoutBrand(); ApplySystemFrame(); }
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Action visible = onVisible;
            onVisible = null;
            if (visible != null) visible();
            // WinForms can apply DPI adjustments during native show. Re-assert
            // the logical design size while the form is displayed.
            Size = LayoutBounds(0, 0, 800, 600).Size;
            // The automatic start is queued only once. The queued delegate checks again, because
            // the window may have closed or an install may have started before it runs.
            if (startAutomatically && !initialStartQueued)
            {
                initialStartQueued = true;
                // Start after the form received its native geometry.
                BeginInvoke(new MethodInvoker(delegate { if (!IsDisposed && Visible && !busy && !installed) BeginInstall(true); }));
            }
        }

        // The interactive window is authored at the x96 logical scale.
        // Layout helpers account for the actual monitor DPI.
        private Rectangle LayoutBounds(int x, int y, int width, int height)
        {
            // Each value is rounded on its own. For example, at scale 1.25 the x of 150 becomes
            // 187.5, which Math.Round turns into 188 because halves round to the even neighbour.
            return new Rectangle((int)Math.Round(x * layoutScale), (int)Math.Round(y * layoutScale),
                (int)Math.Round(width * layoutScale), (int)Math.Round(height * layoutScale));
        }

        /// <summary>
        /// Centres icon, gap and wordmark as one group across the 800-unit width. At scale 1 with a
        /// 200-pixel wordmark, the group is 56+8+200 = 264 wide and starts at (800-264)/2 = 268.
        /// </summary>
        private void LayoutBrand()
        {
            brandName.MeasureForCurrentDpi();
            Size markSize = LayoutBounds(0, 0, 56, 64).Size;
            // Kept at one pixel or more so that very low scales still leave a gap.
            int spacing = Math.Max(1, LayoutBounds(0, 0, 8, 0).Width);
            int groupWidth = markSize.Width + spacing + brandName.WordmarkWidth;
            int groupLeft = (LayoutBounds(0, 0, 800, 0).Width - groupWidth) / 2;
            brandIcon.Bounds = new Rectangle(groupLeft, LayoutBounds(0, 43, 0, 0).Y, markSize.Width, markSize.Height);
            brandName.Bounds = new Rectangle(brandIcon.Right + spacing, LayoutBounds(0, 45, 0, 0).Y,
                brandName.WordmarkWidth, LayoutBounds(0, 0, 0, 60).Height);
        }

        /// <summary>
        /// Sets three DWM window attributes and extends the frame one pixel into the client area,
        /// so DWM keeps drawing the window's shadow. WndProc calls it again whenever DWM
        /// composition changes.
        /// </summary>
        private void ApplySystemFrame()
        {
            int cornerPreference = 2, borderMode = 2, invisibleBorder = 0x00E8E1D9;
            DwmSetWindowAttribute(Handle, 2, ref cornerPreference, sizeof(int));
            DwmSetWindowAttribute(Handle, 33, ref borderMode, sizeof(int));
            DwmSetWindowAttribute(Handle, 34, ref invisibleBorder, sizeof(int));
            FrameMargins margins = new FrameMargins { Left = 1, Right = 1, Top = 1, Bottom = 1 };
            DwmExtendFrameIntoClientArea(Handle, ref margins);
        }

        protected override void WndProc(ref Message message)
        {
            // WM_NCCALCSIZE with a nonzero wParam returns 0, which makes the client area cover the
            // whole window. The caption and frame requested in CreateParams are therefore never
            // drawn.
            if (message.Msg == 0x0083 && message.WParam != IntPtr.Zero) { message.Result = IntPtr.Zero; return; }
            base.WndProc(ref message);
            // WM_NCHITTEST results 10 to 17 are the resize edges and corners. Reporting HTCLIENT
            // (1) instead keeps the fixed-size window from being resized.
            if (message.Msg == 0x0084 && message.Result.ToInt32() >= 10 && message.Result.ToInt32() <= 17) message.Result = new IntPtr(1);
            // WM_DWMCOMPOSITIONCHANGED: the frame settings are applied again after composition
            // changes.
            if (message.Msg == 0x031E) ApplySystemFrame();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // DrawRectangle covers width+1 by height+1 pixels, so subtracting one keeps the light
            // border inside the client area.
            using (Pen border = new Pen(Color.FromArgb(217, 225, 232))) e.Graphics.DrawRectangle(border, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        private void FitHeading()
        {
            // Tries fonts from 19 points down in 0.5-point steps until the single-line width fits
            // the label, stopping at 11 points even if the text still overflows. That is at most
            // 17 sizes. Every rejected font is disposed.
            if (heading.Width <= 0 || String.IsNullOrEmpty(heading.Text)) return;
            float size = 19F; Font fitted;
            while (true)
            {
                fitted = new Font(SystemFonts.MessageBoxFont.FontFamily, size, FontStyle.Bold);
                if (TextRenderer.MeasureText(heading.Text, fitted, Size.Empty, TextFormatFlags.SingleLine).Width <= heading.Width || size <= 11F) break;
                fitted.Dispose(); size -= 0.5F;
            }
            // An equal font is discarded rather than swapped in. Otherwise the old font is
            // disposed only after the label has stopped using it.
            Font previous = heading.Font; if (previous.Equals(fitted)) { fitted.Dispose(); return; }
            heading.Font = fitted; previous.Dispose();
        }

        private bool ChooseInstallLocation()
        {
            Program.RecordOfflineUi("location_clicked");
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { SelectedPath = directory.Text, Description = InstallerLocale.Text("chooseLocation") })
            {
                // Only OK counts as a choice. Cancelling records location_cancelled and returns
                // false, and the primary-button path then stays in the failure view.
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    Program.RecordOfflineUi("location_cancelled");
                    return false;
                }
                // Setting the text triggers TextChanged, which clears the approval and rechecks
                // the folder. locationEdited is then reset, so a dialog choice is not counted as a
                // typed edit.
                directory.Text = dialog.SelectedPath;
                locationEdited = false;
                Program.RecordOfflineUi("location_selected");
                return true;
            }
        }

        /// <summary>
        /// Safe to call from the worker, because the changes go through OnUI. An empty version is
        /// ignored, and a build of 0 keeps the previous build. Only the welcome and options views
        /// are relabelled; other views keep their text.
        /// </summary>
        internal void SetResolvedTargetVersion(string version, int build = 0)
        {
            if (String.IsNullOrEmpty(version)) return;
            OnUI(delegate
            {
                resolvedDisplayVersion = version;
                if (build > 0) resolvedTargetBuild = build;
                if (busy || installed || versionHold != null) return;
                if (custom) RefreshCustomDirectoryVersionState();
                else detail.Text = FormatWelcomeFooter();
            });
        }

        // Off the UI thread by construction: the host calls this from the
        // operation (background) once the release key is known, and the view
        // transition happens below via OnUI.
        internal void SetVersionHold(PreFlightVersionDecision decision) { versionHold = decision; }

        /// <summary>
        /// True only when all three checks pass. The stored folder must match case-insensitively.
        /// The stored build must be positive and equal. The stored version must equal the
        /// candidate's text after normalization: a candidate parsed as 1, 2 and 3 becomes "1.2.3"
        /// before the ordinal comparison.
        /// </summary>
        internal bool IsOverwriteConfirmed(string targetDirectory, string candidateVersion, int candidateBuild)
        {
            if (String.IsNullOrEmpty(confirmedOverwriteDirectory) || String.IsNullOrEmpty(targetDirectory)) return false;
            if (!String.Equals(confirmedOverwriteDirectory, targetDirectory, StringComparison.OrdinalIgnoreCase)) return false;
            if (confirmedOverwriteBuild <= 0 || confirmedOverwriteBuild != candidateBuild) return false;
            int major, minor, patch;
            string normalizedVersion = Program.TryParseSemanticVersion(candidateVersion, out major, out minor, out patch) ?
                String.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}", major, minor, patch) : candidateVersion;
            return String.Equals(confirmedOverwriteVersion, normalizedVersion, StringComparison.Ordinal);
        }

        private void ClearOverwriteConfirmation()
        {
            confirmedOverwriteDirectory = null;
            confirmedOverwriteVersion = null;
            confirmedOverwriteBuild = 0;
        }

        private string FormatWelcomeFooter()
        {
            return String.IsNullOrEmpty(resolvedDisplayVersion) ? "ObnoLin · " + InstallerLocale.Text("checkingLatestVersion") : "ObnoLin · " + resolvedDisplayVersion;
        }

        /// <summary>
        /// Standard options-view footer, used when the typed folder needs no version notice.
        /// </summary>
        private void RestoreCustomFooterLayout()
        {
            primary.Bounds = LayoutBounds(240, 470, 320, 46);
            secondary.Bounds = LayoutBounds(300, 522, 200, 32);
            detail.Bounds = LayoutBounds(100, 555, 600, 25);
        }

        private void ApplyCustomVersionDetailLayout()
        {
            primary.Bounds = LayoutBounds(240, 470, 320, 46);
            secondary.Bounds = LayoutBounds(300, 522, 200, 32);
            detail.Bounds = LayoutBounds(20, 555, 760, 43);
            // Grow the detail area when the text needs more room.
            if (detail.GetPreferredSize(new Size(detail.Width, 0)).Height > detail.Height)
            {
                primary.Bounds = LayoutBounds(240, 465, 320, 44);
                secondary.Bounds = LayoutBounds(300, 513, 200, 30);
                detail.Bounds = LayoutBounds(20, 546, 760, 52);
            }
        }

        /// <summary>
        /// Called when the folder text changes in the options view, when that view opens, and when
        /// the version is resolved. It discards any earlier result first. Without scope settings, a
        /// known version or a positive build, it shows the plain install labels.
        /// </summary>
        private void RefreshCustomDirectoryVersionState()
        {
            customDirectoryVersionHold = null;
            if (!custom || busy || installed || versionHold != null) return;
            if (scopeEnvironment == null || String.IsNullOrEmpty(resolvedDisplayVersion) || resolvedTargetBuild <= 0)
            {
                primary.Text = InstallerLocale.Text("install");
                RestoreCustomFooterLayout();
                detail.Text = FormatWelcomeFooter();
                return;
            }
            string normalizedDirectory;
            PreFlightVersionDecision decision;
            try
            {
                // Uses the same defaults as BeginInstall, so both methods accept and reject the
                // same folders.
                string productName = String.IsNullOrEmpty(scopeEnvironment.ProductName) ? Program.ProductName : scopeEnvironment.ProductName;
                Func<string, bool> localDriveProbe = scopeEnvironment.IsSupportedLocalDrive ?? (Func<string, bool>)InstallerWindowsTrust.IsSupportedLocalDrive;
                Func<string, PathProbeStatus> pathProbe = scopeEnvironment.ProbeDirectory ?? InstallerWindowsTrust.ProbeDirectoryStatus;
                normalizedDirectory = NormalizeInstallDirectory(directory.Text, productName, localDriveProbe, pathProbe);
            }
            catch
            {
                primary.Text = InstallerLocale.Text("install");
                RestoreCustomFooterLayout();
                detail.Text = FormatWelcomeFooter();
                return;
            }
            decision = Program.EvaluateInstalledVersion(normalizedDirectory, resolvedDisplayVersion, resolvedTargetBuild, scopeEnvironment);
            // Newer turns the primary button into Open, handled by the third branch of the primary
            // click. Same keeps Install but explains that this version is already present.
            if (decision.Relation == InstalledVersionRelation.Newer)
            {
                customDirectoryVersionHold = decision;
                primary.Text = InstallerLocale.Text("openApp", Program.ProductName);
                detail.Text = InstallerLocale.Text("newerInstalledDetail", Program.ProductName, decision.InstalledDisplayVersion);
                ApplyCustomVersionDetailLayout();
                return;
            }
            if (decision.Relation == InstalledVersionRelation.Same)
            {
                customDirectoryVersionHold = decision;
                primary.Text = InstallerLocale.Text("install");
                detail.Text = InstallerLocale.Text("alreadyLatestDetail", Program.ProductName, decision.InstalledDisplayVersion);
                ApplyCustomVersionDetailLayout();
                return;
            }
            primary.Text = InstallerLocale.Text("install");
            RestoreCustomFooterLayout();
            detail.Text = FormatWelcomeFooter();
        }

        private void ShowVersionHold(PreFlightVersionDecision decision)
        {
            // Leaves busy and custom state behind and reports exit code 0. The decision's folder
            // becomes the one OpenApplication uses.
            busy = downloading = custom = chooseLocationAfterFailure = false;
            progress.Visible = false; settings.Visible = false;
            InstallExitCode = 0;
            if (!String.IsNullOrEmpty(decision.TargetDirectory)) InstallDirectory = decision.TargetDirectory;
            bool newer = decision.Relation == InstalledVersionRelation.Newer;
            banner.Compact = false; banner.Bounds = LayoutBounds(1, 156, 798, 228); banner.Invalidate();
            heading.Bounds = LayoutBounds(100, 377, 600, 38);
            heading.Text = InstallerLocale.Text(newer ? "newerInstalledHeading" : "alreadyLatestHeading");
            detail.Bounds = LayoutBounds(50, 415, 700, 45);
            detail.Text = InstallerLocale.Text(newer ? "newerInstalledDetail" : "alreadyLatestDetail", Program.ProductName, decision.InstalledDisplayVersion);
            detail.Visible = true;
            primary.Bounds = LayoutBounds(240, 470, 320, 46);
            primary.Text = InstallerLocale.Text("openApp", Program.ProductName); primary.Visible = true;
            secondary.Bounds = LayoutBounds(240, 525, 320, 32);
            secondary.Enabled = true;
            secondary.Text = InstallerLocale.Text("reinstallOverwrite");
            // Only a Same hold offers reinstall. A Newer hold leaves Open as the only action.
            secondary.Visible = !newer;
            // If the detail wraps beyond its 45-unit height, the banner shrinks to 100 units and
            // the text gets 165 units of height.
            if (detail.GetPreferredSize(new Size(detail.Width, 0)).Height > detail.Height)
            {
                banner.Compact = true; banner.Bounds = LayoutBounds(1, 156, 798, 100); banner.Invalidate();
                heading.Bounds = LayoutBounds(100, 255, 600, 38);
                detail.Bounds = LayoutBounds(50, 295, 700, 165);
            }
        }

        /// <summary>
        /// One layout for both welcome modes, chosen by custom. It also drops any hold or failure
        /// state, so it serves as the reset back from those views.
        /// </summary>
        private void Welcome()
        {
            versionHold = null;
            customDirectoryVersionHold = null;
            chooseLocationAfterFailure = false;
            detail.Visible = true;
            banner.Compact = custom; banner.Bounds = LayoutBounds(1, 156, 798, custom ? 100 : 228); banner.Invalidate();
            heading.Bounds = LayoutBounds(100, custom ? 255 : 377, 600, 38); heading.Text = InstallerLocale.Text(custom ? "custom" : "welcome");
            settings.Bounds = LayoutBounds(125, 300, 550, 161); settings.Visible = custom;
            primary.Bounds = LayoutBounds(240, custom ? 470 : 437, 320, 46); primary.Text = InstallerLocale.Text("install"); primary.Visible = true;
            secondary.Bounds = LayoutBounds(300, custom ? 522 : 492, 200, 32); secondary.Text = custom ? InstallerLocale.Text("back") : InstallerLocale.Text("custom"); secondary.Visible = true;
            detail.Bounds = LayoutBounds(100, 555, 600, 25);
            detail.Text = FormatWelcomeFooter();
            progress.Visible = false;
            if (custom) RefreshCustomDirectoryVersionState();
        }

        private void BeginInstall(bool automatic = false)
        {
            // Returns at once while busy or after install, so a repeated click or the queued
            // automatic start cannot run the operation twice.
            if (busy || installed) return;
            ClickClock = Stopwatch.StartNew();
            StartTrigger = automatic ? "automatic" : "manual";
            if (locationEdited) Program.RecordOfflineUi("location_edited");
            locationEdited = false;
            string normalizedDirectory;
            try
            {
                string productName = scopeEnvironment != null && !String.IsNullOrEmpty(scopeEnvironment.ProductName) ? scopeEnvironment.ProductName : Program.ProductName;
                Func<string, bool> localDriveProbe = scopeEnvironment != null && scopeEnvironment.IsSupportedLocalDrive != null ? scopeEnvironment.IsSupportedLocalDrive : (Func<string, bool>)InstallerWindowsTrust.IsSupportedLocalDrive;
                Func<string, PathProbeStatus> pathProbe = scopeEnvironment != null && scopeEnvironment.ProbeDirectory != null ? scopeEnvironment.ProbeDirectory : (Func<string, PathProbeStatus>)InstallerWindowsTrust.ProbeDirectoryStatus;
                normalizedDirectory = NormalizeInstallDirectory(directory.Text, productName, localDriveProbe, pathProbe);
            }
            catch (Exception error)
            {
                detail.Text = InstallerLocale.Text("invalidPath") + " [invalid_destination]";
                Program.RecordRejectedSelection(StartTrigger, ClickClock, error);
                InstallExitCode = 1;
                return;
            }
            // The assignment below triggers TextChanged, which clears the approval. It is copied
            // here and restored only when the normalized folder is the approved one.
            string confirmedDirectory = confirmedOverwriteDirectory;
            string confirmedVersion = confirmedOverwriteVersion;
            int confirmedBuild = confirmedOverwriteBuild;
            directory.Text = normalizedDirectory;
            // Retain confirmation only for the exact selected destination. A
            // manual location edit or automatic-to-custom route clears itself.
            if (confirmedDirectory != null && String.Equals(confirmedDirectory, normalizedDirectory, StringComparison.OrdinalIgnoreCase))
            {
                confirmedOverwriteDirectory = confirmedDirectory;
                confirmedOverwriteVersion = confirmedVersion;
                confirmedOverwriteBuild = confirmedBuild;
            }
            InstallDirectory = normalizedDirectory;
            locationEdited = false;
            // The operation reads these fields, so they must be copied from the checkboxes before
            // the worker starts.
            LaunchAfterInstall = launch.Checked; DesktopShortcut = desktop.Checked; AssociateFiles = associate.Checked; PinTaskbar = pin.Checked;
            custom = false;
            versionHold = null;
            customDirectoryVersionHold = null;
            chooseLocationAfterFailure = false;
            detail.Visible = true;
            busy = true; Program.ResetDownload(); settings.Visible = primary.Visible = secondary.Visible = false; banner.Compact = false; banner.Bounds = LayoutBounds(1, 156, 798, 228); banner.Invalidate();
            heading.Bounds = LayoutBounds(100, 377, 600, 46); detail.Bounds = LayoutBounds(100, 472, 600, 48); progress.Bounds = LayoutBounds(160, 444, 480, 10); progress.Visible = true;
            // -1 shows a marquee. Online mode without a known version first reports that it is
            // checking for the latest version.
            Status(InstallerLocale.Text((isOnlineMode && String.IsNullOrEmpty(resolvedDisplayVersion)) ? "checkingLatestVersion" : "preparing"), "", -1);
            // The operation runs off the UI thread. The next view is chosen on the UI thread after
            // it returns. IsBackground keeps the thread from holding the process open after the
            // window closes.
            new Thread(delegate() { try { operation(this); OnUI(delegate { PreFlightVersionDecision hold = versionHold; if (hold != null) ShowVersionHold(hold); else Complete(); }); } catch (Exception error) { OnUI(delegate
            {
                // The exit code is the failure's native code when present, otherwise 1223 if the
                // download was paused, otherwise 1.
                busy = false; progress.Visible = false; InstallPhaseFailure phaseFailure = error as InstallPhaseFailure; InstallExitCode = phaseFailure != null && phaseFailure.NativeCode.HasValue ? phaseFailure.NativeCode.Value : Program.DownloadPaused ? 1223 : 1;
                bool spaceFailure = phaseFailure != null && phaseFailure.Code == "disk_full";
                // Only a disk_full failure that allows another folder switches the buttons to
                // choosing a location. A plain disk_full failure shows a retry message and hides
                // the secondary button.
                chooseLocationAfterFailure = spaceFailure && phaseFailure.CanChooseLocation;
                heading.Bounds = LayoutBounds(100, 377, 600, 38);
                heading.Text = spaceFailure ? phaseFailure.Message : InstallerLocale.Text("incomplete");
                detail.Bounds = LayoutBounds(50, 415, 700, 45);
                primary.Bounds = LayoutBounds(240, chooseLocationAfterFailure ? 437 : 470, 320, 46); secondary.Bounds = LayoutBounds(300, chooseLocationAfterFailure ? 492 : 525, 200, 32);
                detail.Text = spaceFailure ? (chooseLocationAfterFailure ? "" : InstallerLocale.Text("clearSpaceRetry") + " [disk_full]") : InstallFailureDetail(error);
                detail.Visible = !chooseLocationAfterFailure;
                // Long diagnostic text gets the compact banner layout, as in ShowVersionHold.
                if (detail.Visible && detail.GetPreferredSize(new Size(detail.Width, 0)).Height > detail.Height)
                {
                    banner.Compact = true; banner.Bounds = LayoutBounds(1, 156, 798, 100); banner.Invalidate();
                    heading.Bounds = LayoutBounds(100, 255, 600, 38);
                    detail.Bounds = LayoutBounds(50, 295, 700, 165);
                }
                primary.Text = InstallerLocale.Text(chooseLocationAfterFailure ? "chooseAnotherLocation" : Program.DownloadPaused ? "resume" : "retry"); primary.Visible = true;
                secondary.Enabled = true;
                // Expose the feature setup even in automatic mode.
                secondary.Text = InstallerLocale.Text(chooseLocationAfterFailure ? "retry" : "custom"); secondary.Visible = !spaceFailure || chooseLocationAfterFailure;
                Program.RecordOfflineUi("failure_shown");
            }); } }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// A paused download takes precedence over any error. A WebException gets its failure code
        /// plus any HTTP status: if the code were http and the status 503, the tag would read
        /// http:503.
        /// </summary>
        internal static string InstallFailureDetail(Exception error)
        {
            if (Program.DownloadPaused) return InstallerLocale.Text("paused") + " [paused]";
            if (error == null) return InstallerLocale.Text("diskPermission") + " [unknown]";

            WebException web = error as WebException;
            if (web != null)
            {
                string web_code = Program.FailureCode(web);
                HttpWebResponse web_response = web.Response as HttpWebResponse;
                string web_tag = web_response == null ? web_code : web_code + ":" + ((int)web_response.StatusCode).ToString(CultureInfo.InvariantCulture);
                return InstallerLocale.Text("network") + " [" + web_tag + "]";
            }

            InstallPhaseFailure install = error as InstallPhaseFailure;
            string code;
            int? native = null, processCode = null;
            string step = null, reason = null;
            if (install != null)
            {
                code = install.Code ?? "unknown";
                // The child's result dictionary supplies step, reason and numbers. The numbers are
                // used only when they are boxed ints.
                if (install.ChildResult != null)
                {
                    processCode = install.NativeCode;
                    object dictValue;
                    if (install.ChildResult.TryGetValue("step", out dictValue)) step = dictValue as string;
                    if (install.ChildResult.TryGetValue("reason", out dictValue)) reason = dictValue as string;
                    if (install.ChildResult.TryGetValue("native_code", out dictValue) && dictValue is int) native = (int)dictValue;
                    if (install.ChildResult.TryGetValue("process_code", out dictValue) && dictValue is int) processCode = (int)dictValue;
                }
                else if (code == "permission" || code == "uac_cancelled" || code == "launch_failed" || code == "file_io") native = install.NativeCode;
                else processCode = install.NativeCode;
                // Map the child's step/reason to a more specific failure code.
                if ((code == "exit_nonzero" || code == "nsis_failed") && (!String.IsNullOrEmpty(reason) || !String.IsNullOrEmpty(step)))
                {
                    int? stepNative = native;
                    string safeReason = InstallStep.SafeReason(reason, ref stepNative);
                    if (stepNative.HasValue) native = stepNative;
                    string mapped = InstallStep.FailureCode(step, safeReason, processCode, native);
                    if (!String.IsNullOrEmpty(mapped)) code = mapped;
                }
            }
            else
            {
                code = Program.FailureCode(error);
                // An IOException's HResult contributes its low 16 bits. For example, 0x80070070
                // yields 112.
                if (error is System.IO.IOException && (error.HResult & 0xFFFF) > 0) native = error.HResult & 0xFFFF;
            }

            // Each known code picks a message and a tag. uac_cancelled falls back to 1223 when no
            // number survived. Unknown codes end at the fallback tag.
            if (code == "disk_full") return InstallerLocale.Text("clearSpaceRetry") + " [disk_full]";
            if (code == "integrity") return InstallerLocale.Text("invalidPackage") + " [integrity]";
            if (code == "app_running") return InstallerLocale.Text("quitManually") + " [app_running]";
            if (code == "interrupted" || code == "incomplete" || code == "http" || code == "invalid_response" || code == "timeout" || code == "connect" || code == "dns" || code == "tls") return InstallerLocale.Text("network") + " [" + code + "]";
            if (code == "permission") return InstallerLocale.Text("diskPermission") + " [" + FormatTag("permission", native ?? processCode) + "]";
            if (code == "uac_cancelled") return InstallerLocale.Text("diskPermission") + " [" + FormatTag("uac_cancelled", native ?? processCode ?? 1223) + "]";
            if (code == "launch_failed") return InstallerLocale.Text("launchFailed") + " [" + FormatTag("launch_failed", native ?? processCode) + "]";
            if (code == "file_io") return InstallerLocale.Text("diskPermission") + " [" + FormatFileIoTag(step, native, processCode) + "]";
            if (code == "invalid_destination") return InstallerLocale.Text("invalidPath") + " [invalid_destination]";
            if (code == "missing_target") return InstallerLocale.Text("invalidPackage") + " [missing_target]";
            return InstallerLocale.Text("diskPermission") + " [" + FormatFallbackTag(code, step, reason, native, processCode) + "]";
        }

        /// <summary>
        /// permission with 5 gives permission:5. A null number leaves just the code.
        /// </summary>
        private static string FormatTag(string code, int? numeric)
        {
            return code + (numeric.HasValue ? ":" + numeric.Value.ToString(CultureInfo.InvariantCulture) : "");
        }

        // Compact marker for file_io failures: the step name when known, then
        // the native code, or else the process exit code.
        private static string FormatFileIoTag(string step, int? nativeCode, int? processCode)
        {
            string tag = "file_io";
            if (!String.IsNullOrEmpty(step)) tag += ":" + SanitizeToken(step);
            if (nativeCode.HasValue) tag += ":" + nativeCode.Value.ToString(CultureInfo.InvariantCulture);
            else if (processCode.HasValue) tag += ":exit" + processCode.Value.ToString(CultureInfo.InvariantCulture);
            return tag;
        }

        // Final fallback for an unexpected code: build a compact provenance tag
        // from whatever structured fields survived.
        private static string FormatFallbackTag(string code, string step, string reason, int? nativeCode, int? processCode)
        {
            List<string> parts = new List<string>();
            if (!String.IsNullOrEmpty(step)) parts.Add(SanitizeToken(step));
            if (!String.IsNullOrEmpty(reason) && !String.Equals(reason, step, StringComparison.Ordinal)) parts.Add(SanitizeToken(reason));
            if (parts.Count == 0) parts.Add(SanitizeToken(String.IsNullOrEmpty(code) ? "nsis_failed" : code));
            int? numeric = nativeCode.HasValue ? nativeCode : processCode;
            if (numeric.HasValue) parts.Add(numeric.Value.ToString(CultureInfo.InvariantCulture));
            return String.Join(":", parts.ToArray());
        }

        // Keep only bounded, non-sensitive token characters so a stray native
        // message or path can never leak into the fixed UI strings.
        private static string SanitizeToken(string raw)
        {
            if (String.IsNullOrEmpty(raw)) return "unknown";
            List<char> kept = new List<char>(raw.Length);
            for (int i = 0; i < raw.Length && kept.Count < 48; i++)
            {
                char c = raw[i];
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-') kept.Add(c);
            }
            return kept.Count > 0 ? new string(kept.ToArray()) : "unknown";
        }

        /// <summary>
        /// Uses only the text checks: with no drive predicate, the drive and directory probes are
        /// skipped.
        /// </summary>
        internal static string ValidateDirectory(string path) { return NormalizeInstallDirectory(path, Program.ProductName); }

        /// <summary>
        /// Always ends the path in the product folder. D:\Apps becomes D:\Apps\ObnoLin.
        /// D:\Apps\ObnoLin\ keeps its last segment. A drive root D:\ always gets the folder
        /// appended. Any failed check throws an IOException with the localized invalid-path text.
        /// </summary>
        internal static string NormalizeInstallDirectory(string path, string productName, Func<string, bool> isSupportedDrive = null, Func<string, PathProbeStatus> probeDirectory = null)
        {
            // Rejects blank text, quotes, percent signs, control characters, forward slashes,
            // wildcards, redirection characters, relative paths and paths starting with two
            // backslashes.
            if (String.IsNullOrWhiteSpace(path) || path.IndexOfAny(new char[] { '"', '%', '\r', '\n', '\0', '/', '*', '?', '<', '>', '|' }) >= 0 || !Path.IsPathRooted(path) || path.StartsWith(@"\\", StringComparison.Ordinal)) throw new IOException(InstallerLocale.Text("invalidPath"));
            if (String.IsNullOrWhiteSpace(productName) || productName.IndexOfAny(new[] { '\\', '/', '"', '\r', '\n' }) >= 0) throw new IOException(InstallerLocale.Text("invalidPath"));
            string full = Path.GetFullPath(path), root = Path.GetPathRoot(full);
            if (String.IsNullOrEmpty(root)) throw new IOException(InstallerLocale.Text("invalidPath"));
            string selected = full.TrimEnd('\\');
            bool isRoot = String.Equals(selected, root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            if (isRoot) selected = root;
            // Forbidden system folders are rejected, except Program Files and Program Files (x86)
            // themselves on the same drive. Those still get the product folder appended and face
            // the checks below.
            if (!isRoot && InstallerWindowsTrust.IsForbiddenSystemOrRootPath(selected))
            {
                string drive = selected.Substring(0, 3);
                if (!String.Equals(selected, drive + "Program Files", StringComparison.OrdinalIgnoreCase) && !String.Equals(selected, drive + "Program Files (x86)", StringComparison.OrdinalIgnoreCase))
                    throw new IOException(InstallerLocale.Text("invalidPath"));
            }
            string normalized = String.Equals((selected.EndsWith("\\", StringComparison.Ordinal) ? "" : Path.GetFileName(selected)), productName, StringComparison.OrdinalIgnoreCase) ? selected : Path.Combine(selected, productName);
            normalized = Path.GetFullPath(normalized).TrimEnd('\\');
            // The final path must be 4 to 180 characters long and pass the local-path,
            // forbidden-folder and product-channel checks.
            if (normalized.Length < 4 || normalized.Length > 180 || InstallerWindowsTrust.NormalizeLocalPath(normalized) == null || InstallerWindowsTrust.IsForbiddenSystemOrRootPath(normalized) || !InstallerWindowsTrust.MatchesProductChannel(normalized, productName)) throw new IOException(InstallerLocale.Text("invalidPath"));
            // Drive and directory probes run only when a drive predicate is passed. A failed probe
            // is tolerated only when it reports needsChild.
            if (isSupportedDrive != null)
            {
                string safeReason;
                bool needsChild;
                if (!InstallerWindowsTrust.ValidateSafeInstallPath(normalized, productName, isSupportedDrive, probeDirectory ?? InstallerWindowsTrust.ProbeDirectoryStatus, out safeReason, out needsChild) && !needsChild) throw new IOException(InstallerLocale.Text("invalidPath"));
            }
            return normalized;
        }

        /// <summary>
        /// Returns null when the inspection result is 0. Otherwise it returns a tag: a result of 3
        /// gives target_check_3.
        /// </summary>
        internal string CheckInstalledTarget(string executable, string expectedVersion, int expectedBuild)
        {
            int code = InstallerWindowsTrust.InspectInstalledTarget(executable, expectedVersion, expectedBuild);
            return code == 0 ? null : "target_check_" + code;
        }

        /// <summary>
        /// Each call re-enables and relabels the pause button, which a pause click had disabled. A
        /// negative percent shows a marquee. Other values are clamped, so 130 shows 100.
        /// </summary>
        internal void Status(string title, string message, int percent, bool isDownloading = false) { OnUI(delegate { heading.Text = title; detail.Text = message; downloading = isDownloading; secondary.Visible = downloading; secondary.Enabled = true; secondary.Text = InstallerLocale.Text("pause"); if (downloading) secondary.Bounds = LayoutBounds(300, 530, 200, 32); progress.Style = percent < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous; if (percent >= 0) progress.Value = Math.Max(0, Math.Min(100, percent)); }); }

        private void Complete()
        {
            // Clears the holds and the reinstall approval and reports exit code 0. installed makes
            // later clicks open or close instead of starting again.
            busy = false; installed = true; progress.Visible = false; versionHold = null; customDirectoryVersionHold = null; ClearOverwriteConfirmation(); InstallExitCode = 0;
            heading.Bounds = LayoutBounds(100, 377, 600, 38); heading.Text = InstallerLocale.Text("complete");
            // A shortcut warning is considered only when a desktop shortcut was requested.
            string shortcutMessage = DesktopShortcut ? ShortcutCompletionMessage(ShortcutResult) : null;
            bool shortcutFeedback = shortcutMessage != null;
            detail.Bounds = shortcutFeedback ? LayoutBounds(70, 417, 660, 63) : LayoutBounds(100, 419, 600, 32);
            primary.Bounds = LayoutBounds(240, shortcutFeedback ? 485 : 470, 320, 46);
            detail.Text = shortcutMessage ?? InstallerLocale.Text("ready"); primary.Text = InstallerLocale.Text("open"); primary.Visible = true;
            secondary.Bounds = LayoutBounds(300, shortcutFeedback ? 542 : 530, 200, 32);
            secondary.Text = InstallerLocale.Text("close"); secondary.Visible = true;
            // Paints the finished view right away, before the completion page and the launch,
            // which may show a dialog or start processes.
            Update();
            Program.RecordOfflineUi("completion_shown");
            completionPage.Show(installed, "production", InstallerLocale.Language, "3v6DYH44L7SnZjNNnbP6s2-Jy16eBPnz1xq9M5YzhfE", openCompletionPage);
            // A successful launch closes the window, so any shortcut warning appears first as a
            // message box.
            if (LaunchAfterInstall) { if (shortcutFeedback) MessageBox.Show(this, shortcutMessage, heading.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, InstallerLocale.RightToLeft ? MessageBoxOptions.RtlReading : 0); OpenApplication(); }
        }

        // Only a shortcut result that needs feedback produces a message; an
        // available Start Menu entry adds a second line.
        internal static string ShortcutCompletionMessage(ShortcutVerification result)
        {
            if (result == null || !result.NeedsFeedback) return null;
            string message = InstallerLocale.Text("shortcutCompletionRecovery");
            return result.StartMenu == StartMenuShortcut.Available ? message + "\n" + InstallerLocale.Text("shortcutCompletionStart") : message;
        }

        private void OpenApplication(bool clicked = false)
        {
            // One id links the telemetry events for this attempt to the launched process through
            // its --cue-launch argument.
            string demandId = Guid.NewGuid().ToString("D");
            if (clicked) Program.RecordOfflineUi("open_clicked", demandId);
            Program.RecordOfflineUi("launch_requested", demandId);
            try
            {
                string executable = Path.Combine(InstallDirectory, Program.ApplicationExecutable);
                // Launches only a file that exists and passes the product inspection. Anything
                // else becomes a launchFailed error shown in the window.
                if (!File.Exists(executable) || InstallerWindowsTrust.InspectProductExecutable(executable) != 0) throw new IOException(InstallerLocale.Text("launchFailed"));
                if (LaunchApplicationOverride != null)
                {
                    // Test-only seam so the close/failure state can be verified deterministically.
                    if (!LaunchApplicationOverride(executable, "--cue-launch=" + demandId)) throw new IOException(InstallerLocale.Text("launchFailed"));
                }
                else if (!InstallerWindowsTrust.TryLaunchDeElevated(executable, "--cue-launch=" + demandId))
                {
                    ProcessStartInfo start = new ProcessStartInfo(executable, "--cue-launch=" + demandId);
                    start.UseShellExecute = true;
                    using (Process launched = Process.Start(start))
                    {
                        if (launched == null) throw new IOException(InstallerLocale.Text("launchFailed"));
                    }
                }
                // On the custom Newer path, the folder's decision is promoted to versionHold. This
                // keeps FormClosing from cancelling the telemetry attempt when Close runs.
                if (!installed && versionHold == null && customDirectoryVersionHold != null
                    && customDirectoryVersionHold.Relation == InstalledVersionRelation.Newer)
                {
                    versionHold = customDirectoryVersionHold; InstallExitCode = 0;
                }
                Program.RecordOfflineUi("launch_succeeded", demandId);
                Close();
            }
            catch (Exception error) { detail.Text = error.Message; Program.RecordOfflineUi("launch_failed", demandId); }
        }

        /// <summary>
        /// Invoke blocks the calling worker until the UI thread has run the action. Once the window
        /// is disposed, the action is dropped.
        /// </summary>
        private void OnUI(Action action) { if (IsDisposed) return; if (InvokeRequired) Invoke(action); else action(); }
    }
}
