/*
 * Checks that a second start is refused while the named startup mutex is held. Main runs on its
 * own STA thread, shows a message box and returns exit code 2, and the test closes the box from
 * outside so that Main can return.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

namespace PeldeNor.Tests
{
    public class StartTests
    {
        [Test]
        public void SecondInstanceIsRefusedWithExitCodeTwo()
        {
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            // Holding the mutex here acts as the first instance. It is released only after the
            // second thread has ended.
            using (Mutex first = new Mutex(true, "Local\\ai.obnolin.BootstrapDownload"))
            {
                int exitCode = -1;
                // Main is private and static, so it is called by reflection, and its int result is
                // the exit code.
                Thread second = new Thread(() => exitCode = (int)main.Invoke(null, null));
                second.SetApartmentState(ApartmentState.STA);
                second.Start();
                string shown = null;
                // Main shows its refusal in a message box; the test reads and closes it.
                for (int wait = 0; wait < 200 && shown == null; wait++)
                {
                    Thread.Sleep(50);
                    foreach (Form form in Application.OpenForms)
                    {
                        // The form belongs to the other thread, so its title is read through
                        // Invoke and it is closed through BeginInvoke.
                        shown = (string)form.Invoke((Func<string>)(() => form.Text));
                        form.BeginInvoke((Action)form.Close);
                        break;
                    }
                }
                Assert.That(second.Join(10000), Is.True);
                Assert.That(exitCode, Is.EqualTo(2));
                Assert.That(shown, Does.StartWith("ObnoLin"), "the refusal message box");
                first.ReleaseMutex();
            }
        }
    }
}
