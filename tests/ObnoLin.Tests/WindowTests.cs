/*
 * Drives InstallerWindow and its helpers without a real install. The window takes the install work
 * as a delegate, so tests feed it exceptions to reach each failure view, and a callback stands in
 * for opening the completion page. Private controls and BeginInstall are reached by reflection,
 * and Pump runs the message loop until the window's busy flag clears. The locale and shortcut
 * helpers are checked as plain functions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

namespace PeldeNor.Tests
{
    public class WindowTests
    {
        private static T Field<T>(InstallerWindow window, string name)
        {
            // Reads a private instance field of the window by name. A wrong name fails with a null
            // reference.
            return (T)typeof(InstallerWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
        }

        // Pumps the window's messages until the worker thread of the current run has reported back.
        private static void Pump(InstallerWindow window)
        {
            Thread.Sleep(50);
            // Up to 400 rounds of 25 ms, about ten seconds. The final DoEvents lets updates posted
            // as busy clears run before the assertions.
            for (int wait = 0; wait < 400 && Field<bool>(window, "busy"); wait++) { Application.DoEvents(); Thread.Sleep(25); }
            Application.DoEvents();
        }

        [Test]
        public void FailureViewsOfferAnotherLocationThenRetryAndOpenTheCompletionPageOnce()
        {
            // Each run throws the next queued failure and succeeds once the queue is empty: disk
            // full, then a bad package, then success.
            var failures = new Queue<Exception>(new Exception[] {
                new InstallPhaseFailure("Not enough space.", "disk_full", 112, null, null, true),
                new InvalidDataException("Installer SHA-256 mismatch.") });
            var opened = new List<Uri>();
            using (InstallerWindow window = new InstallerWindow(delegate { if (failures.Count > 0) throw failures.Dequeue(); }, openCompletionPage: opened.Add))
            {
                window.Show();
                TextBox directory = Field<TextBox>(window, "directory");
                directory.Text = @"\tmp\Apps";
                Field<CheckBox>(window, "launch").Checked = false;
                Button primary = Field<Button>(window, "primary"), secondary = Field<Button>(window, "secondary");
                typeof(InstallerWindow).GetMethod("BeginInstall", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, new object[] { false });
                Pump(window);
                // The disk_full failure offers another location as the main button and retry as
                // the second, and its number 112 becomes the window's exit code.
                Assert.That(primary.Text, Is.EqualTo(InstallerLocale.Text("chooseAnotherLocation")));
                Assert.That(secondary.Text, Is.EqualTo(InstallerLocale.Text("retry")));
                Assert.That(window.InstallExitCode, Is.EqualTo(112));
                // Mono gives the chosen folder back with '/', which the folder check refuses, so it
                // is entered again in the Windows form before each retry.
                directory.Text = @"\tmp\Apps";
                secondary.PerformClick();
                Pump(window);
                Assert.That(primary.Text, Is.EqualTo(InstallerLocale.Text("retry")), "after the second run");
                // An integrity failure shows the invalid-package text with its code in brackets,
                // and retry moves to the main button.
                Assert.That(Field<Label>(window, "detail").Text, Is.EqualTo(InstallerLocale.Text("invalidPackage") + " [integrity]"));
                Assert.That(opened, Is.Empty);
                directory.Text = @"\tmp\Apps";
                primary.PerformClick();
                Pump(window);
                // Success sets exit code 0 and opens exactly one page, on the app host, with the
                // interface language in its query.
                Assert.That(window.InstallExitCode, Is.EqualTo(0));
                Assert.That(opened.Count, Is.EqualTo(1));
                Assert.That(opened[0].Host, Is.EqualTo("app.example"));
                Assert.That(opened[0].Query, Does.Contain("lang=" + InstallerLocale.Language));
            }
        }

        [Test]
        public void CompletionPageOpensOnlyWhenInstalledAndOncePerWindow()
        {
            var opened = new List<Uri>();
            var page = new InstallCompletionPage();
            // A run that did not install opens nothing. The staging environment moves the page to
            // the staging host, and a second Show on the same instance opens nothing more.
            page.Show(false, "production", "en", "key", opened.Add);
            Assert.That(opened, Is.Empty);
            page.Show(true, "staging", "he", "key", opened.Add);
            page.Show(true, "staging", "he", "key", opened.Add);
            Assert.That(opened.Count, Is.EqualTo(1));
            Assert.That(opened[0].Host, Is.EqualTo("staging.app.example"));
        }

        [Test]
        public void ShortcutWarningOnlyForAMissingOrUnverifiedShortcut()
        {
            string recovery = InstallerLocale.Text("shortcutCompletionRecovery");
            // No verification, a verified shortcut, and an unverified one whose prior state is
            // unknown all give no message.
            Assert.That(InstallerWindow.ShortcutCompletionMessage(null), Is.Null);
            Assert.That(InstallerWindow.ShortcutCompletionMessage(new ShortcutVerification(ShortcutOutcome.Created, ShortcutReason.Verified)), Is.Null);
            Assert.That(InstallerWindow.ShortcutCompletionMessage(new ShortcutVerification(ShortcutOutcome.Unverified, ShortcutReason.PriorStateUnavailable)), Is.Null);
            // A shortcut missing both before and after create gives the recovery text. With a
            // Start menu shortcut available, a second line points to it.
            Assert.That(InstallerWindow.ShortcutCompletionMessage(ShortcutVerification.Classify("create", ShortcutProbe.Missing, ShortcutProbe.Missing)), Is.EqualTo(recovery));
            Assert.That(InstallerWindow.ShortcutCompletionMessage(new ShortcutVerification(ShortcutOutcome.Missing, ShortcutReason.Verified, StartMenuShortcut.Available)),
                Is.EqualTo(recovery + "\n" + InstallerLocale.Text("shortcutCompletionStart")));
        }

        [Test]
        public void LanguageFollowsTheUiCultureAndArabicAndHebrewRunRightToLeft()
        {
            CultureInfo previous = Thread.CurrentThread.CurrentUICulture;
            // The UI culture is set per thread and restored in finally, so later tests keep their
            // culture.
            try
            {
                // Each row is a culture, the expected language and the right-to-left flag. Hong
                // Kong Chinese maps to zh-TW.
                foreach (var culture in new[] { new[] { "ar-SA", "ar", "True" }, new[] { "he-IL", "he", "True" }, new[] { "zh-HK", "zh-TW", "False" }, new[] { "en-US", "en", "False" } })
                {
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture[0]);
                    Assert.That(InstallerLocale.Language, Is.EqualTo(culture[1]));
                    Assert.That(InstallerLocale.RightToLeft.ToString(), Is.EqualTo(culture[2]), culture[0]);
                }
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("he-IL");
                // A window built under Hebrew turns right-to-left on.
                using (InstallerWindow window = new InstallerWindow(delegate { }))
                    Assert.That(window.RightToLeft, Is.EqualTo(RightToLeft.Yes));
            }
            finally { Thread.CurrentThread.CurrentUICulture = previous; }
        }
    }
}
