/*
 * Drives the update dialogs from the command line. It asks whether to take the offered version,
 * and a refusal shows a postponed notice. Otherwise it shows a progress dialog that a background
 * thread moves through fixed stages, then a success notice. A wrong argument count exits 2, and
 * every other path exits 0. The size is parsed with the invariant culture, so "1048576" reads the
 * same under any locale, and a non-numeric size throws from long.Parse.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace ZenneRa.Example
{
  /// <summary>
  /// Shows the update dialogs in turn: ZenneRa.Example.exe INSTALLED_VERSION OFFERED_VERSION SIZE_IN_BYTES.
  /// </summary>
  internal static class Program
  {
    [STAThread]
    private static int Main(string[] args)
    {
      if (args.Length != 3)
      {
        Console.Error.WriteLine("Usage: ZenneRa.Example.exe INSTALLED_VERSION OFFERED_VERSION SIZE_IN_BYTES");
        return 2;
      }
      Application.EnableVisualStyles();
      const string productName = "Sample App";
      string executable = Application.ExecutablePath;
      ProductRelease release = new ProductRelease { version = args[1], size = long.Parse(args[2], CultureInfo.InvariantCulture) };
      if (!UpdateUi.ConfirmUpdate(productName, args[0], release, executable))
      {
        UpdateUi.ShowNotice(productName, executable, "Update postponed", "Version " + release.version + " will be offered again later.", UpdateNoticeKind.Information);
        return 0;
      }
      using (ProgressForm progress = new ProgressForm(productName, executable, "Connecting..."))
      {
        // The worker reports its stages through SetStage and closes the dialog on the UI thread.
        progress.Shown += delegate
        {
          // The thread starts from Shown, when the dialog's handle already exists, so its later
          // BeginInvoke has a window to post to.
          new Thread(delegate()
          {
            foreach (string stage in new[] { "Downloading the package...", "Verifying the checksum and signature...", "Preparing the installation..." })
            {
              progress.SetStage(stage);
              Thread.Sleep(1200);
            }
            // Close is posted to the UI thread rather than called from the worker, and closing is
            // what lets ShowDialog return so the success notice follows.
            progress.BeginInvoke(new Action(progress.Close));
          }) { IsBackground = true }.Start();
        };
        progress.ShowDialog();
      }
      UpdateUi.ShowNotice(productName, executable, "Update installed", "Version " + release.version + " is ready to use.", UpdateNoticeKind.Success);
      return 0;
    }
  }
}
