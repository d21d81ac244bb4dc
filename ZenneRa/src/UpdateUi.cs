/*
 * Builds the WinForms dialogs for a software update flow: a confirmation dialog, an outcome notice
 * and a progress window. The confirmation dialog compares the installed and available versions and
 * shows the download size. The notice is coloured by its kind, and the progress window cannot be
 * closed by the user and shows a marquee bar. The static helper class holds the shared palette,
 * the fixed-size form setup, an icon-and-title header and right-aligned button rows, and all three
 * forms are assembled from these. ConfirmUpdate and ShowNotice each build one form, show it
 * modally and dispose it. ProgressForm's owner shows it and calls SetStage to change its status
 * text.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ZenneRa
{
  internal static class UpdateUi
  {
    /// <summary>
    /// Shared palette for all three forms: Ink for body text, Muted for secondary text, Green for
    /// install and success, Blue for product names and informational notices.
    /// </summary>
    internal static readonly Color Blue = Color.FromArgb(24, 100, 214);
    internal static readonly Color Green = Color.FromArgb(13, 133, 97);
    internal static readonly Color Ink = Color.FromArgb(32, 39, 48);
    internal static readonly Color Muted = Color.FromArgb(93, 104, 116);
    internal static readonly Color Background = Color.FromArgb(248, 250, 253);

    /// <summary>
    /// Returns true only when the dialog closes with OK, which comes from the install button.
    /// Later, Escape and the window's close box all yield Cancel, so they return false.
    /// </summary>
    internal static bool ConfirmUpdate(string productName, string currentVersion, ProductRelease release, string executable)
    {
      using (UpdateAvailableForm form = new UpdateAvailableForm(productName, currentVersion, release, executable))
        return form.ShowDialog() == DialogResult.OK;
    }

    /// <summary>
    /// Blocks until the user dismisses the notice, and the result is ignored. The using block
    /// disposes the form and its controls once ShowDialog returns.
    /// </summary>
    internal static void ShowNotice(string productName, string executable, string heading, string message, UpdateNoticeKind kind)
    {
      using (UpdateNoticeForm form = new UpdateNoticeForm(productName, executable, heading, message, kind))
        form.ShowDialog();
    }

    /// <summary>
    /// Falls back to a clone of the stock application icon when the path is blank or missing, or
    /// when extraction returns null or throws. Because of the clone, every result is a separate
    /// icon the caller may dispose without touching the shared system icon.
    /// </summary>
    internal static Icon ProductIcon(string executable)
    {
      try
      {
        if (!string.IsNullOrWhiteSpace(executable) && File.Exists(executable))
        {
          Icon icon = Icon.ExtractAssociatedIcon(executable);
          if (icon != null) return icon;
        }
      }
      catch { }
      return (Icon)SystemIcons.Application.Clone();
    }

    /// <summary>
    /// Borderless flat button, 164x38. Because it docks Fill, the button stretches to its ActionRow
    /// cell, and that cell's width is read from the button's Width when ActionRow runs.
    /// </summary>
    internal static Button PrimaryButton(string text, Color color)
    {
      return new Button { Text = text, AutoSize = false, Size = new Size(164, 38), BackColor = color, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, UseVisualStyleBackColor = false, Margin = Padding.Empty, Dock = DockStyle.Fill, FlatAppearance = { BorderSize = 0 } };
    }

    /// <summary>
    /// Four columns: a spacer that absorbs all spare width, the secondary button, a 12-pixel gap,
    /// then the primary button. This pushes both buttons to the right edge with the primary one
    /// rightmost. Resizing a button after this call no longer changes its column.
    /// </summary>
    internal static TableLayoutPanel ActionRow(Button primary, Button secondary)
    {
      return new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, Padding = new Padding(0, 3, 0, 3), Margin = Padding.Empty,
        ColumnStyles = { new ColumnStyle(SizeType.Percent, 100F), new ColumnStyle(SizeType.Absolute, secondary.Width), new ColumnStyle(SizeType.Absolute, 12F), new ColumnStyle(SizeType.Absolute, primary.Width) },
        RowStyles = { new RowStyle(SizeType.Percent, 100F) }, Controls = { { secondary, 1, 0 }, { primary, 3, 0 } } };
    }

    /// <summary>
    /// Single-button form of the row: the spacer plus one column exactly as wide as the button.
    /// </summary>
    internal static TableLayoutPanel ActionRow(Button primary)
    {
      return new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(0, 3, 0, 3), Margin = Padding.Empty,
        ColumnStyles = { new ColumnStyle(SizeType.Percent, 100F), new ColumnStyle(SizeType.Absolute, primary.Width) },
        RowStyles = { new RowStyle(SizeType.Percent, 100F) }, Controls = { { primary, 1, 0 } } };
    }

    internal static Button SecondaryButton(string text)
    {
      // Starts from the primary style, then narrows the button to 104 pixels and gives it a white
      // face, dark text and a thin grey border, so it reads as the lesser choice.
      Button button = PrimaryButton(text, Color.White);
      button.Size = new Size(104, 38); button.ForeColor = Ink; button.FlatAppearance.BorderSize = 1; button.FlatAppearance.BorderColor = Color.FromArgb(190, 198, 208);
      return button;
    }

    /// <summary>
    /// Zero or negative sizes give a fixed message. From 1,048,576 bytes the value is shown in MB
    /// with one decimal, so 1,572,864 gives "1.5 MB download". Below that, integer division by 1024
    /// floors to at least 1: 500 bytes gives "1 KB" and 1536 gives "1 KB".
    /// </summary>
    internal static string FormatBytes(long value)
    {
      if (value <= 0) return "Size unavailable";
      if (value >= 1048576) return (value / 1048576.0).ToString("0.0") + " MB download";
      return Math.Max(1L, value / 1024).ToString("N0") + " KB download";
    }

    internal static TableLayoutPanel Header(string productName, string executable, string heading, string description)
    {
      // An 86-pixel icon column beside a text column that takes the rest of the width.
      TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Color.White, ColumnStyles = { new ColumnStyle(SizeType.Absolute, 86F), new ColumnStyle(SizeType.Percent, 100F) } };
      Icon icon = ProductIcon(executable);
      PictureBox image = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.CenterImage, Image = icon.ToBitmap(), Margin = new Padding(4, 8, 8, 8) };
      // ToBitmap yields a separate bitmap, so the icon can be disposed at once. This is allowed
      // because ProductIcon always hands back an icon the caller owns.
      icon.Dispose();

      TableLayoutPanel text = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Margin = Padding.Empty };
      // Heading, product name and description rows: 38 and 27 pixels, then the remainder.
      text.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
      text.RowStyles.Add(new RowStyle(SizeType.Absolute, 27F));
      text.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
      text.Controls.Add(new Label { Text = heading, Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 17F), ForeColor = Ink, TextAlign = ContentAlignment.BottomLeft }, 0, 0);
      text.Controls.Add(new Label { Text = productName, Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 10F), ForeColor = Blue, TextAlign = ContentAlignment.MiddleLeft }, 0, 1);
      text.Controls.Add(new Label { Text = description, Dock = DockStyle.Fill, ForeColor = Muted, TextAlign = ContentAlignment.TopLeft }, 0, 2);

      root.Controls.Add(image, 0, 0);
      root.Controls.Add(text, 1, 0);
      return root;
    }

    internal static void ConfigureForm(Form form, string productName, string executable, Size size)
    {
      form.Text = productName + " update";
      form.ClientSize = size;
      // Form.Size includes the title bar and borders, so it is read after ClientSize is set.
      // Pinning both limits to it makes the window a fixed size.
      form.MinimumSize = form.MaximumSize = form.Size;
      form.FormBorderStyle = FormBorderStyle.FixedDialog;
      form.MaximizeBox = false;
      form.MinimizeBox = false;
      form.StartPosition = FormStartPosition.CenterScreen;
      form.AutoScaleMode = AutoScaleMode.Dpi;
      form.Font = new Font("Segoe UI", 9.5F);
      form.BackColor = Background;
      form.ForeColor = Ink;
      // Each configured form gets its own icon from ProductIcon.
      form.Icon = ProductIcon(executable);
    }
  }

  internal sealed class UpdateAvailableForm : Form
  {
    /// <summary>
    /// Confirmation dialog. It is 590x410 with rows for the header (112), a white version card
    /// (120), the explanatory text (the remainder) and the buttons (44).
    /// </summary>
    internal UpdateAvailableForm(string productName, string currentVersion, ProductRelease release, string executable)
    {
      UpdateUi.ConfigureForm(this, productName, executable, new Size(590, 410));
      TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, Padding = new Padding(24, 18, 24, 18) };
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 112F));
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 120F));
      layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
      layout.Controls.Add(UpdateUi.Header(productName, executable, "Update available", "A newer signed version is ready to install."), 0, 0);

      TableLayoutPanel versions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, BackColor = Color.White, Padding = new Padding(18, 13, 18, 12), Margin = new Padding(0, 10, 0, 8) };
      versions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F)); versions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
      // Card rows: captions (24), version numbers (34), and the download size under the available
      // version.
      versions.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F)); versions.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F)); versions.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
      versions.Controls.Add(VersionLabel("INSTALLED VERSION"), 0, 0);
      versions.Controls.Add(VersionLabel("AVAILABLE VERSION"), 1, 0);
      versions.Controls.Add(new Label { Text = currentVersion, Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 14F), ForeColor = UpdateUi.Muted }, 0, 1);
      versions.Controls.Add(new Label { Text = release.version, Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 14F), ForeColor = UpdateUi.Green }, 1, 1);
      versions.Controls.Add(new Label { Text = UpdateUi.FormatBytes(release.size), Dock = DockStyle.Fill, ForeColor = UpdateUi.Muted }, 1, 2);
      layout.Controls.Add(versions, 0, 1);
      layout.Controls.Add(new Label { Text = productName + " will download the update, verify its SHA-256 checksum and digital signature, then close and restart the application to complete installation.", Dock = DockStyle.Fill, AutoSize = false, ForeColor = UpdateUi.Ink, Padding = new Padding(2, 12, 2, 0) }, 0, 2);
      Button install = UpdateUi.PrimaryButton("Download and install", UpdateUi.Green);
      install.DialogResult = DialogResult.OK;
      Button cancel = UpdateUi.SecondaryButton("Later");
      cancel.DialogResult = DialogResult.Cancel;
      layout.Controls.Add(UpdateUi.ActionRow(install, cancel), 0, 3);
      Controls.Add(layout);
      // Enter triggers install (OK) and Escape triggers Later (Cancel).
      AcceptButton = install; CancelButton = cancel;
    }

    private static Label VersionLabel(string text)
    {
      // Small muted caption used above each version number.
      return new Label { Text = text, Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 8.5F), ForeColor = UpdateUi.Muted };
    }
  }

  /// <summary>
  /// Outcome kind. It selects the notice's button colour, and Error also changes the header's
  /// description.
  /// </summary>
  internal enum UpdateNoticeKind
  {
    Information,
    Success,
    Warning,
    Error
  }

  internal sealed class UpdateNoticeForm : Form
  {
    internal UpdateNoticeForm(string productName, string executable, string heading, string message, UpdateNoticeKind kind)
    {
      UpdateUi.ConfigureForm(this, productName, executable, new Size(540, 300));
      // Error is red, Success green and Warning amber. Information, or any other value, falls
      // through to blue.
      Color accent = kind == UpdateNoticeKind.Error ? Color.FromArgb(176, 45, 45) : kind == UpdateNoticeKind.Success ? UpdateUi.Green : kind == UpdateNoticeKind.Warning ? Color.FromArgb(173, 100, 0) : UpdateUi.Blue;
      // Every kind other than Error shares the generic description.
      string description = kind == UpdateNoticeKind.Error ? "The update could not be completed." : "Software update status";
      TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(24, 18, 24, 18) };
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 104F));
      layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
      layout.Controls.Add(UpdateUi.Header(productName, executable, heading, description), 0, 0);
      layout.Controls.Add(new Label { Text = message, Dock = DockStyle.Fill, AutoSize = false, ForeColor = UpdateUi.Ink, Padding = new Padding(8, 18, 8, 8) }, 0, 1);
      Button close = UpdateUi.PrimaryButton("Close", accent);
      // Narrowed before ActionRow is built so that its column is 110 pixels wide rather than 164.
      close.Size = new Size(110, 38);
      close.DialogResult = DialogResult.OK;
      layout.Controls.Add(UpdateUi.ActionRow(close), 0, 2);
      Controls.Add(layout);
      // Close serves both Enter and Escape, so either one dismisses the notice with OK.
      AcceptButton = close; CancelButton = close;
    }
  }

  /// <summary>
  /// Progress window for the download. It has a fixed header, a status line its owner rewrites and
  /// an indeterminate bar.
  /// </summary>
  internal sealed class ProgressForm : Form
  {
    private readonly Label status = new Label();
    private readonly ProgressBar progress = new ProgressBar();
    internal ProgressForm(string productName, string executable, string message)
    {
      UpdateUi.ConfigureForm(this, productName, executable, new Size(540, 235));
      // Without the control box there is no title-bar close button, so only the owner can end the
      // window.
      ControlBox = false;
      TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(24, 18, 24, 20) };
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 100F));
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
      layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
      layout.Controls.Add(UpdateUi.Header(productName, executable, "Downloading update", "Keep this window open while the package is verified."), 0, 0);
      status.Text = message; status.Dock = DockStyle.Fill; status.ForeColor = UpdateUi.Ink; status.TextAlign = ContentAlignment.BottomLeft;
      layout.Controls.Add(status, 0, 1);
      // Marquee style shows activity without a percentage, since no progress amount is ever set.
      progress.Dock = DockStyle.Top; progress.Height = 22; progress.Style = ProgressBarStyle.Marquee; progress.MarqueeAnimationSpeed = 25;
      layout.Controls.Add(progress, 0, 2);
      Controls.Add(layout);
    }

    /// <summary>
    /// Can be called from any thread. Off the UI thread it posts itself through BeginInvoke and
    /// returns without waiting, so the label changes later on the UI thread. On the UI thread it
    /// sets the text directly.
    /// </summary>
    internal void SetStage(string value)
    {
      if (InvokeRequired) { BeginInvoke(new Action<string>(SetStage), value); return; }
      status.Text = value;
    }
  }
}
