/*
 * Builds a fixed-size, centered dialog announcing an update. It shows the target version as a
 * title, a line naming the running version, and the release notes as read-only text. Its two
 * buttons carry OK (update) and Cancel (later) as their DialogResult, so a modal show returns the
 * user's choice.
 */
using System.Drawing;
using System.Windows.Forms;
using Velopack;
using VoiceInput.Core;

namespace VoiceInput.Windows;

internal sealed class UpdateAvailableForm : Form
{
    public UpdateAvailableForm(UpdateInfo update)
    {
        // The target version string feeds both the title and the notes formatter, so they always
        // agree.
        var version = update.TargetFullRelease.Version.ToString();
        Text = "Typewave update";
        Icon = AppIcons.Brand();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(500, 330);

        var title = new Label
        {
            Text = $"Typewave {version} is available",
            Font = new Font(SystemFonts.MessageBoxFont?.FontFamily ?? SystemFonts.DefaultFont.FontFamily, 16F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(24, 23)
        };

        var message = new Label
        {
            Text = $"You're currently using {AppVersion.Display}. Typewave will download the update, restart, and reopen automatically.",
            AutoSize = true,
            MaximumSize = new Size(450, 0),
            ForeColor = SystemColors.GrayText,
            Location = new Point(26, 65)
        };

        var notes = new TextBox
        {
            Text = ReleaseNotesFormatter.ForDisplay(update.TargetFullRelease.NotesMarkdown, version),
            Multiline = true,
            ReadOnly = true,
            WordWrap = true,
            ScrollBars = ScrollBars.Vertical,
            Location = new Point(27, 112),
            Size = new Size(446, 144),
            BackColor = SystemColors.Window
        };

        var update_button = new Button
        {
            Text = "Update and restart",
            DialogResult = DialogResult.OK,
            MinimumSize = new Size(135, 34),
            Location = new Point(338, 276)
        };
        var later_button = new Button
        {
            Text = "Later",
            DialogResult = DialogResult.Cancel,
            MinimumSize = new Size(88, 34),
            Location = new Point(240, 276)
        };
        // Enter triggers Update and restart, and Escape triggers Later.
        AcceptButton = update_button;
        CancelButton = later_button;
        Controls.AddRange(new Control[] { title, message, notes, update_button, later_button });
    }
}
