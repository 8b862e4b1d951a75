/*
 * Checks that the main form's Exit handler hides the tray icon and ends the UI thread, then calls
 * A_ProcessTests.KillFentaDex.
 */
using System;
using System.Windows.Forms;
using Xunit;

namespace Security.Tests
{
    /// <summary>Runs last: Exit ends the program's message loop.</summary>
    public class Z_ExitTests
    {
        [Fact]
        public void ExitHidesTheTrayIconAndEndsTheProgram()
        {
            UiHarness ui = UiHarness.Instance;
            NotifyIcon icon = Env.Get<NotifyIcon>(ui.Form, "notifyIcon_Authentication");
            // BeginInvoke queues the handler and returns at once, so this thread can Join the UI
            // thread.
            ui.Form.BeginInvoke(new Action(() => Env.Call(ui.Form, "Exit_ToolStripMenuItem_Click", null, EventArgs.Empty)));
            Assert.True(ui.UiThread.Join(TimeSpan.FromSeconds(30)));
            Assert.False(icon.Visible);
            A_ProcessTests.KillFentaDex();
        }
    }
}
