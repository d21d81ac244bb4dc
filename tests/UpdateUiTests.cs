/*
 * Tests the update dialogs by opening each one through Ui.Run, which takes a function that shows
 * the dialog and a callback that gets the open form to read and click. Texts gathers the Text of
 * every control that Ui.All returns, so assertions can look for a label anywhere on the form.
 */
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using ZenneRa;

namespace Tests
{
    public class UpdateUiTests
    {
        private static string[] Texts(Form form)
        {
            return Ui.All(form).Select(control => control.Text).ToArray();
        }

        [Fact]
        public void ConfirmUpdateShowsTheReleaseAndAnswersItsButtons()
        {
            // 5767168 bytes is 5.5 × 1048576, which the dialog shows as 5.5 MB.
            var release = new ProductRelease { version = "1.1.0", size = 5767168 };
            string[] shown = null;
            bool yes = Ui.Run(() => UpdateUi.ConfirmUpdate("Sample", "1.0.0", release, null), form =>
            {
                shown = Texts(form);
                Ui.All(form).OfType<Button>().Single(button => button.Text == "Download and install").PerformClick();
            });
            bool later = Ui.Run(() => UpdateUi.ConfirmUpdate("Sample", "1.0.0", release, null), form => Ui.All(form).OfType<Button>().Single(button => button.Text == "Later").PerformClick());

            Assert.True(yes);
            Assert.False(later);
            Assert.Contains("1.0.0", shown);
            Assert.Contains("1.1.0", shown);
            // Formats 5.5 with the current culture, so the expected text uses the same decimal
            // separator as the dialog.
            Assert.Contains((5.5).ToString("0.0") + " MB download", shown);
        }

        [Fact]
        public void SetStageFromAWorkerThreadChangesTheStatus()
        {
            using (var form = new ProgressForm("Sample", null, "Connecting..."))
            {
                // Calls SetStage from a separate thread once the form is shown, so the status
                // changes from off the UI thread.
                form.Shown += delegate { new Thread(() => form.SetStage("Verifying...")).Start(); };
                string[] shown = null;
                Ui.Run(() => form.ShowDialog(), open =>
                {
                    // Closes the form only after the new status text shows up.
                    if (Texts(open).Contains("Verifying...")) { shown = Texts(open); open.Close(); }
                });
                // The old status must be gone, so the new stage replaces the text and is not added
                // beside it.
                Assert.DoesNotContain("Connecting...", shown);
            }
        }

        [Fact]
        public void ShowNoticeMarksAnErrorInRed()
        {
            Color error = Color.Empty, success = Color.Empty;
            string[] errorTexts = null, successTexts = null;
            // Returns 0 so the call gives Ui.Run a value, as the other dialogs do.
            Ui.Run(() => { UpdateUi.ShowNotice("Sample", null, "Failed", "Disk full", UpdateNoticeKind.Error); return 0; }, form =>
            {
                error = Ui.All(form).OfType<Button>().Single().BackColor; errorTexts = Texts(form); form.Close();
            });
            Ui.Run(() => { UpdateUi.ShowNotice("Sample", null, "Done", "Installed", UpdateNoticeKind.Success); return 0; }, form =>
            {
                success = Ui.All(form).OfType<Button>().Single().BackColor; successTexts = Texts(form); form.Close();
            });

            Assert.Equal(Color.FromArgb(176, 45, 45), error);
            Assert.Contains("The update could not be completed.", errorTexts);
            Assert.Equal(UpdateUi.Green, success);
            Assert.Contains("Software update status", successTexts);
        }

        [Fact]
        public void FormatBytesRules()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Invariant culture fixes the separators in the expected strings; the finally block
            // puts back the caller's culture.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                Assert.Equal("Size unavailable", UpdateUi.FormatBytes(0));
                Assert.Equal("Size unavailable", UpdateUi.FormatBytes(-5));
                // 300 bytes is about 0.29 KB and still shows as 1 KB.
                Assert.Equal("1 KB download", UpdateUi.FormatBytes(300));
                // 1048575 bytes is about 1023.999 KB and shows as 1,023 KB, one byte short of the
                // MB form.
                Assert.Equal("1,023 KB download", UpdateUi.FormatBytes(1048575));
                Assert.Equal("5.5 MB download", UpdateUi.FormatBytes(5767168));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
