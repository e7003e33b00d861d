/*
 * Shows a usage card beside the dictation overlay. Callers push figures through UpdateStats;
 * ShowNear then places the window on the first side of the overlay that fits in the monitor's work
 * area and fades it in. HidePopup fades the card out before hiding it. Once the native window
 * exists, its extended style is changed so it does not take focus when clicked and stays out of
 * the taskbar and Alt+Tab, and it is made topmost. Placement converts between WPF
 * device-independent units and physical pixels, because the monitor lookup goes through WinForms
 * screens.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using VoiceInput.Core;

namespace VoiceInput.Windows;

public partial class WeeklyStatsPopup : Window
{
    /// <summary>
    /// This handle stays zero until SourceInitialized fires and InitializeWindowBehavior reads it.
    /// </summary>
    private nint _windowHandle;
    /// <summary>
    /// Passing -1 as SetWindowPos's insert-after argument places the window in the topmost z-order
    /// band.
    /// </summary>
    private readonly static nint HwndTopmost = new(-1);
    private const int GwlExStyle = -20;
    private const long WsExNoActivate = 0x08000000;
    private const long WsExToolWindow = 0x00000080;
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoActivate = 0x0010;
    private const uint SwpShowWindow = 0x0040;

    public event Action? ShareRequested;

    public WeeklyStatsPopup()
    {
        InitializeComponent();
        // The window starts fully transparent so the first Show does not flash before FadeIn runs.
        Opacity = 0;
        ShareButton.Click += (_, _) => ShareRequested?.Invoke();
        // The native handle exists only from SourceInitialized onward, so the style changes wait
        // for that event.
        SourceInitialized += (_, _) => InitializeWindowBehavior();
    }

    public void UpdateStats(int totalWords, int minutesSaved, bool isLocalFallback)
    {
        // Exactly 1 takes the singular; any other value uses N0 grouping, e.g. 12345 gives "12,345
        // words" under an en-US culture.
        WordsCount.Text = totalWords == 1 ? "1 word" : $"{totalWords:N0} words";
        TimeSaved.Text = UsageTimeFormat.FormatMinutesSaved(minutesSaved);
    }

    /// <summary>
    /// Shows the card adjacent to the dictation overlay, positioned in order of preference:
    /// right, left, below, above; clamped to the work area of the monitor holding the overlay.
    /// </summary>
    public void ShowNear(double overlayX, double overlayY, double overlayWidth, double overlayHeight)
    {
        // Show is called only when the card is hidden, so repeated calls just reposition it and
        // fade it in again.
        if (!IsVisible)
        {
            Show();
        }
        // Size off the real rendered dimensions so content edits can't skew the placement.
        UpdateLayout();
        PlaceNearOverlay(overlayX, overlayY, overlayWidth, overlayHeight);
        // FadeIn always starts from 0, so calling ShowNear on a card that is already visible
        // briefly blanks it.
        FadeIn();
    }

    public void HidePopup() => FadeOut(() => Hide());

    private void PlaceNearOverlay(double overlayX, double overlayY, double overlayWidth, double overlayHeight)
    {
        // The larger of rendered and declared width is used, and height has a floor of 100, so a
        // not-yet-measured window still reserves space.
        var width = Math.Max(ActualWidth, Width);
        var height = Math.Max(ActualHeight, 100d);
        // The monitor is chosen by the overlay's center point.
        var bounds = WorkAreaNear(overlayX + overlayWidth / 2, overlayY + overlayHeight / 2);
        const double gap = 8d;
        // This centers the card vertically on the overlay; for example, overlay y=500 and height
        // 40 with a card height of 200 gives 420, so both centers sit at 520.
        var verticalCenter = overlayY - (height - overlayHeight) / 2;
        var horizontalCenter = overlayX + (overlayWidth - width) / 2;
        var candidates = new[]
        {
            (overlayX + overlayWidth + gap, verticalCenter),  // right
            (overlayX - width - gap, verticalCenter),         // left
            (horizontalCenter, overlayY + overlayHeight + gap), // below
            (horizontalCenter, overlayY - height - gap)        // above
        };
        foreach (var candidate in candidates)
        {
            // A candidate is accepted only when the whole card fits inside the work area with a
            // 12-unit margin on every side.
            if (candidate.Item1 >= bounds.Left + 12 && candidate.Item2 >= bounds.Top + 12 && candidate.Item1 + width <= bounds.Right - 12 && candidate.Item2 + height <= bounds.Bottom - 12)
            {
                Left = candidate.Item1;
                Top = candidate.Item2;
                return;
            }
        }
        // If no side fits, the card goes right of the overlay and top-aligned with it, pushed
        // inside the margins.
        Left = Clamp(overlayX + overlayWidth + gap, bounds.Left + 12, bounds.Right - width - 12);
        Top = Clamp(overlayY, bounds.Top + 12, bounds.Bottom - height - 12);
    }

    private Rect WorkAreaNear(double x, double y)
    {
        try
        {
            // Screen.FromPoint takes physical pixels, so the center is converted first; the pixel
            // working area is then mapped back to WPF units.
            var rect = System.Windows.Forms.Screen.FromPoint(ToPixels(x, y)).WorkingArea;
            var transform = PresentationSource.FromVisual(this)?.CompositionTarget;
            if (transform != null)
            {
                var topLeft = transform.TransformFromDevice.Transform(new Point(rect.Left, rect.Top));
                var bottomRight = transform.TransformFromDevice.Transform(new Point(rect.Right, rect.Bottom));
                return new Rect(topLeft, bottomRight);
            }
            var dpi = VisualTreeHelper.GetDpi(this);
            // Without a presentation source, the code divides by DPI over 96 instead; at 144 DPI,
            // a 2880-pixel-wide area becomes 1920 units.
            return new Rect(rect.Left * 96 / dpi.PixelsPerInchX, rect.Top * 96 / dpi.PixelsPerInchY, rect.Width * 96 / dpi.PixelsPerInchX, rect.Height * 96 / dpi.PixelsPerInchY);
        }
        catch
        {
            // Any failure falls back to the primary monitor's work area.
            return SystemParameters.WorkArea;
        }
    }

    private System.Drawing.Point ToPixels(double x, double y)
    {
        var transform = PresentationSource.FromVisual(this)?.CompositionTarget;
        if (transform != null)
        {
            var point = transform.TransformToDevice.Transform(new Point(x, y));
            return new System.Drawing.Point((int)Math.Round(point.X), (int)Math.Round(point.Y));
        }
        var dpi = VisualTreeHelper.GetDpi(this);
        // This is the inverse scaling; at 144 DPI, x=100 becomes 150 pixels.
        return new System.Drawing.Point((int)Math.Round(x * dpi.PixelsPerInchX / 96), (int)Math.Round(y * dpi.PixelsPerInchY / 96));
    }

    /// <summary>
    /// Math.Clamp throws when max is below min, which happens when the card is larger than the
    /// area. Returning min keeps the card's left or top edge inside the margin.
    /// </summary>
    private static double Clamp(double value, double min, double max) => max < min ? min : Math.Clamp(value, min, max);

    private void FadeIn()
    {
        var animation = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(180),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        // Starting this animation replaces any opacity animation still running.
        BeginAnimation(OpacityProperty, animation);
    }

    private void FadeOut(Action onComplete)
    {
        var animation = new DoubleAnimation
        {
            From = Opacity,
            To = 0,
            Duration = TimeSpan.FromMilliseconds(120),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
        };
        animation.Completed += (_, _) => onComplete();
        BeginAnimation(OpacityProperty, animation);
    }

    private void InitializeWindowBehavior()
    {
        _windowHandle = new WindowInteropHelper(this).Handle;
        var exStyle = GetWindowLongPtr(_windowHandle, GwlExStyle).ToInt64();
        // The new bits are OR-ed into the existing extended style so other style flags are kept.
        exStyle |= WsExNoActivate | WsExToolWindow;
        SetWindowLongPtr(_windowHandle, GwlExStyle, new IntPtr(exStyle));
        // These flags change only the z-order and show the window, with no move, resize or
        // activation.
        SetWindowPos(_windowHandle, HwndTopmost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate | SwpShowWindow);
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint hWnd, int nIndex);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint hWnd, int nIndex, nint dwNewLong);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int width, int height, uint flags);
}
