using System.Runtime.InteropServices;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace VoiceInput.Windows;

/// <summary>
/// A small non-activating window shown near the floating mic that teaches
/// the dictation shortcut.
/// </summary>
internal sealed class FirstUseHintForm : WinForms.Form
{
    public event Action? Dismissed;

    public FirstUseHintForm(string dictationLabel)
    {
        Text = "Peltevel";
        FormBorderStyle = WinForms.FormBorderStyle.None;
        ShowInTaskbar = false;
        StartPosition = WinForms.FormStartPosition.Manual;
        TopMost = true;
        AutoScaleMode = WinForms.AutoScaleMode.Dpi;
        ClientSize = new Drawing.Size(328, 126);
        BackColor = Drawing.Color.White;
        Padding = new WinForms.Padding(1);
        Paint += (_, e) =>
        {
            // 1px frame so the light window reads against a light page behind it.
            using var pen = new Drawing.Pen(Drawing.Color.FromArgb(40, 0, 0, 0));
            // Width - 1 and Height - 1 keep the right and bottom edges of the frame inside the
            // client area.
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        };
        var titleLabel = new WinForms.Label
        {
            Text = "Try it now",
            Font = new Drawing.Font(Drawing.SystemFonts.MessageBoxFont?.FontFamily ?? Drawing.SystemFonts.DefaultFont.FontFamily, 11, Drawing.FontStyle.Bold),
            AutoSize = true,
            Location = new Drawing.Point(16, 14)
        };
        var bodyLabel = new WinForms.Label
        {
            Text = $"Click in a text field, then press {dictationLabel} and speak.",
            AutoSize = true,
            MaximumSize = new Drawing.Size(296, 0),
            ForeColor = Drawing.SystemColors.GrayText,
            Location = new Drawing.Point(16, 42)
        };
        var okButton = new WinForms.Button
        {
            Text = "Got it",
            Size = new Drawing.Size(80, 28),
            Location = new Drawing.Point(232, 86)
        };
        // Dismissed is raised only by the button, not by other ways the window closes.
        okButton.Click += (_, _) => { Dismissed?.Invoke(); Close(); };
        Controls.AddRange([titleLabel, bodyLabel, okButton]);
    }

    /// <summary>
    /// Showing without activation keeps focus in the text field the user is about to dictate into.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    protected override WinForms.CreateParams CreateParams
    {
        get
        {
            var createParams = base.CreateParams;
            // TOPMOST | TOOLWINDOW | NOACTIVATE
            createParams.ExStyle |= 0x00000008 | 0x00000080 | 0x08000000;
            return createParams;
        }
    }

    /// <summary>Places the hint below the floating mic, aligned with its right
    /// edge, within the working area of the primary screen.</summary>
    public void PlaceNear(double overlayLeft, double overlayTop, double overlayWidth, double overlayHeight)
    {
        // With no primary screen, a fixed 1280×720 area is assumed.
        var area = WinForms.Screen.PrimaryScreen?.WorkingArea ?? new Drawing.Rectangle(0, 0, 1280, 720);
        // Clamp keeps a 12px margin from both side edges; if the window is wider than the area,
        // Clamp throws because min exceeds max.
        var left = (int)Math.Clamp(overlayLeft + overlayWidth - Width,
            area.Left + 12, area.Right - Width - 12);
        var below = (int)(overlayTop + overlayHeight + 10);
        // Prefer below the mic; fall back to above it near a bottom edge.
        var top = below + Height <= area.Bottom - 8
            ? below
            : (int)Math.Max(area.Top + 8, overlayTop - Height - 10);
        Location = new Drawing.Point(left, top);
    }
}
