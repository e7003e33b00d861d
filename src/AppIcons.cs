namespace VoiceInput.Windows;

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using WinFormsApp = System.Windows.Forms.Application;

internal static class AppIcons
{
    /// <summary>
    /// Only the idle state uses the executable's icon; recording and busy always use the drawn
    /// glyph in their state colour.
    /// </summary>
    public static Icon Idle() => Brand();
    public static Icon Recording() => Draw(Color.FromArgb(232, 72, 72));
    public static Icon Busy() => Draw(Color.FromArgb(240, 176, 64));

    /// <summary>Use the executable's own icon when available.</summary>
    public static Icon Brand()
    {
        try
        {
            var icon = Icon.ExtractAssociatedIcon(WinFormsApp.ExecutablePath);
            if (icon is not null)
            {
                return icon;
            }
        }
        catch
        {
            // Fall through to the generated mic glyph if the assembly has no icon.
        }

        return Draw(Color.FromArgb(30, 91, 69));
    }

    private static Icon Draw(Color color)
    {
        // Draws a 32x32 mic glyph: capsule body, stand arc below it, stem and base bar.
        using var bitmap = new Bitmap(32, 32);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var brush = new SolidBrush(color);
            graphics.FillRectangle(brush, 12, 3, 8, 14);
            using var pen = new Pen(color, 2.5f);
            graphics.DrawArc(pen, 8, 10, 16, 14, 0, 180);
            graphics.FillRectangle(brush, 15, 20, 2, 4);
            graphics.FillRectangle(brush, 11, 25, 10, 3);
        }
        // GetHicon creates an unmanaged icon handle that Icon.FromHandle does not take ownership
        // of. Clone copies it into an icon that owns and frees its copy, and the original is
        // destroyed here, so no call leaves a handle outstanding.
        var handle = bitmap.GetHicon();
        try
        {
            return (Icon)Icon.FromHandle(handle).Clone();
        }
        finally
        {
            DestroyIcon(handle);
        }
    }

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint handle);
}
