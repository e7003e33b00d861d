/*
 * Shows live transcription text in a small caption window placed above a microphone overlay, kept
 * inside the monitor's work area. ShowSession resets the text state, shows the window, positions
 * it and fades it in. SetInterim and AppendFinal update the shared _committed and _interim state
 * and redraw through RenderCaption, while FollowOverlay moves the window as the overlay moves.
 * HideAndClear ends the session and hides the window after a fade-out. Win32 calls make the window
 * non-activating, click-through and topmost, and those calls wait until the native handle exists.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using VoiceInput.Core;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfSolidBrush = System.Windows.Media.SolidColorBrush;
using DrawingPoint = System.Drawing.Point;

namespace VoiceInput.Windows;

public partial class LiveCaptionWindow : Window
{
    /// <summary>
    /// Passing this handle value as the insert-after argument of SetWindowPos places the window in
    /// the topmost z-order band.
    /// </summary>
    private static readonly IntPtr HwndTopmost = new(-1);
    private const double PreferredWidth = 360;
    private const double GapAboveOverlay = 10;
    private const double ScreenMargin = 10;
    /// <summary>
    /// Longer captions keep only their tail, so the newest words stay visible.
    /// </summary>
    private const int MaxDisplayChars = 420;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowPos(
        IntPtr hWnd,
        IntPtr hWndInsertAfter,
        int x,
        int y,
        int width,
        int height,
        uint flags);

    /// <summary>
    /// Finalized text for the current session, joined by single spaces; ShowSession and
    /// HideAndClear both clear it.
    /// </summary>
    private readonly System.Text.StringBuilder _committed = new();
    private string _interim = "";
    private IntPtr _windowHandle;
    /// <summary>
    /// True from ShowSession until HideAndClear; text updates outside that span are dropped, and
    /// the fade-out callback checks it so a session restarted mid-fade stays shown.
    /// </summary>
    private bool _sessionActive;

    private const int GwlExStyle = -20;
    /// <summary>
    /// InitializeWindowBehavior ORs these extended styles together: the window never takes focus,
    /// is a tool window, and lets mouse input pass through to whatever lies beneath.
    /// </summary>
    private const long WsExNoActivate = 0x08000000;
    private const long WsExToolWindow = 0x00000080;
    private const long WsExTransparent = 0x00000020;
    /// <summary>
    /// Combined in ReassertTopmost so SetWindowPos changes only the z-order, without moving,
    /// resizing or activating the window.
    /// </summary>
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoActivate = 0x0010;
    private const uint SwpShowWindow = 0x0040;

    public LiveCaptionWindow()
    {
        InitializeComponent();
        // Starts fully transparent; FadeIn animates Opacity to 1 once the window has been placed.
        Opacity = 0;
        Width = PreferredWidth;

        // The native handle exists only after SourceInitialized, so the style change and the first
        // topmost call are deferred to that point.
        SourceInitialized += (_, _) => InitializeWindowBehavior();
    }

    public bool IsSessionVisible => _sessionActive && IsVisible;

    public void ShowSession(double overlayX, double overlayY, double overlayWidth, double overlayHeight)
    {
        _sessionActive = true;
        _committed.Clear();
        _interim = "";
        // Placeholder stays until interim or final text arrives, in the same dim color
        // RenderCaption uses for the empty state.
        CaptionText.Text = "Listening...";
        CaptionText.Foreground = new WpfSolidBrush(WpfColor.FromRgb(0xB8, 0xD4, 0xC8));

        if (!IsVisible)
            Show();

        // Forcing layout first makes ActualWidth and ActualHeight match the current text;
        // otherwise placement falls back to default sizes.
        UpdateLayout();
        PlaceAboveOverlay(overlayX, overlayY, overlayWidth, overlayHeight);
        FadeIn();
        // Re-applied after every show and text change so the window returns to the top of the
        // topmost band.
        ReassertTopmost();
    }

    public void SetInterim(string? text)
    {
        if (!_sessionActive) return;
        // Each call replaces the previous partial text rather than adding to it; null becomes
        // empty, which RenderCaption treats as having no interim.
        _interim = (text ?? "").Trim();
        RenderCaption();
        ReassertTopmost();
    }

    public void AppendFinal(string? text)
    {
        if (!_sessionActive) return;
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0) return;

        // A space is added only when the committed text doesn't already end in whitespace, so
        // "hello" followed by "world" becomes "hello world" with no doubled space.
        if (_committed.Length > 0 && !char.IsWhiteSpace(_committed[^1]))
            _committed.Append(' ');
        _committed.Append(trimmed);
        // The final text supersedes the pending partial, which is cleared so the same words don't
        // show twice.
        _interim = "";
        RenderCaption();
        ReassertTopmost();
    }

    public void FollowOverlay(double overlayX, double overlayY, double overlayWidth, double overlayHeight)
    {
        // Ignored when no session is showing, so overlay moves after HideAndClear don't drag the
        // hidden window.
        if (!IsSessionVisible) return;
        UpdateLayout();
        PlaceAboveOverlay(overlayX, overlayY, overlayWidth, overlayHeight);
    }

    public void HideAndClear()
    {
        _sessionActive = false;
        _committed.Clear();
        _interim = "";
        CaptionText.Text = "";
        // Hide runs only when the fade finishes, and only if no new session began during it.
        FadeOut(() =>
        {
            if (!_sessionActive) Hide();
        });
    }

    private void RenderCaption()
    {
        var committed = _committed.ToString().Trim();
        string display;
        WpfColor foreground;

        // Four cases: with no text the placeholder shows; committed text alone, or committed plus
        // interim, uses the brightest color; interim alone uses a middle shade. Committed "hello"
        // with interim "wor" displays "hello wor".
        if (committed.Length == 0 && _interim.Length == 0)
        {
            display = "Listening...";
            foreground = WpfColor.FromRgb(0xB8, 0xD4, 0xC8);
        }
        else if (_interim.Length == 0)
        {
            display = committed;
            foreground = WpfColor.FromRgb(0xE8, 0xFF, 0xF4);
        }
        else if (committed.Length == 0)
        {
            display = _interim;
            foreground = WpfColor.FromRgb(0xC8, 0xF0, 0xDC);
        }
        else
        {
            display = committed + " " + _interim;
            foreground = WpfColor.FromRgb(0xE8, 0xFF, 0xF4);
        }

        // A 500-character display keeps its last 419 characters behind "...", giving 422
        // characters in total.
        if (display.Length > MaxDisplayChars)
            display = "..." + display[^(MaxDisplayChars - 1)..];

        CaptionText.Text = display;
        CaptionText.Foreground = new WpfSolidBrush(foreground);
        // The window is remeasured so a following placement uses the new size.
        UpdateLayout();
    }

    private void PlaceAboveOverlay(double overlayX, double overlayY, double overlayWidth, double overlayHeight)
    {
        // Before the first layout pass the actual sizes may be 0, so the defaults of 360 by 48 are
        // used, with floors of 200 and 40.
        var width = Math.Max(ActualWidth > 1 ? ActualWidth : PreferredWidth, 200);
        var height = Math.Max(ActualHeight > 1 ? ActualHeight : 48, 40);
        // The work area comes from the monitor containing the overlay's left edge at its vertical
        // centre.
        var area = WorkAreaNear(overlayX, overlayY + overlayHeight / 2.0);

        // The left position is clamped again when it is assigned to Left.
        var left = MicOverlayPlacement.LiveCaptionLeft(
            overlayX, width, area.Left, area.Right, ScreenMargin);

        var above = overlayY - height - GapAboveOverlay;
        var below = overlayY + overlayHeight + GapAboveOverlay;

        double top;
        // Above the overlay is preferred. With overlayY 30, height 48 and area top 0, above is 30
        // - 48 - 10 = -28, which is less than 10, so the position below the overlay is tried next.
        if (above >= area.Top + ScreenMargin)
        {
            top = above;
        }
        else if (below + height <= area.Bottom - ScreenMargin)
        {
            top = below;
        }
        else
        {
            // If neither side fits, the window stays as near the above position as the work area
            // allows.
            top = Clamp(above, area.Top + ScreenMargin, area.Bottom - height - ScreenMargin);
        }

        Left = Clamp(left, area.Left + ScreenMargin, area.Right - width - ScreenMargin);
        Top = top;
    }

    /// <summary>
    /// Returns the work area in WPF device-independent units, using the composition target's
    /// transform when present and DPI scaling otherwise; any exception yields the primary work area
    /// from SystemParameters.
    /// </summary>
    private WpfRect WorkAreaNear(double x, double y)
    {
        try
        {
            // Screen.FromPoint takes physical pixels, so the WPF point is converted first.
            var screen = Screen.FromPoint(ToPixels(x, y));
            var source = PresentationSource.FromVisual(this);
            var compositionTarget = source?.CompositionTarget;
            if (compositionTarget != null)
            {
                var topLeft = compositionTarget.TransformFromDevice.Transform(
                    new WpfPoint(screen.WorkingArea.Left, screen.WorkingArea.Top));
                var bottomRight = compositionTarget.TransformFromDevice.Transform(
                    new WpfPoint(screen.WorkingArea.Right, screen.WorkingArea.Bottom));
                return new WpfRect(topLeft, bottomRight);
            }

            // Without a composition target, pixels are scaled by 96/DPI; at 144 DPI, a
            // 1920-pixel-wide area becomes 1280 units.
            var dpiInfo = VisualTreeHelper.GetDpi(this);
            return new WpfRect(
                screen.WorkingArea.Left * 96.0 / dpiInfo.PixelsPerInchX,
                screen.WorkingArea.Top * 96.0 / dpiInfo.PixelsPerInchY,
                screen.WorkingArea.Width * 96.0 / dpiInfo.PixelsPerInchX,
                screen.WorkingArea.Height * 96.0 / dpiInfo.PixelsPerInchY);
        }
        catch
        {
            return SystemParameters.WorkArea;
        }
    }

    /// <summary>
    /// Converts WPF units to device pixels, rounding each axis; at 144 DPI, 100 units become 150
    /// pixels.
    /// </summary>
    private DrawingPoint ToPixels(double x, double y)
    {
        var componentTarget = PresentationSource.FromVisual(this)?.CompositionTarget;
        if (componentTarget != null)
        {
            var pixels = componentTarget.TransformToDevice.Transform(new WpfPoint(x, y));
            return new DrawingPoint((int)Math.Round(pixels.X), (int)Math.Round(pixels.Y));
        }

        var dpiInfo = VisualTreeHelper.GetDpi(this);
        return new DrawingPoint(
            (int)Math.Round(x * dpiInfo.PixelsPerInchX / 96.0),
            (int)Math.Round(y * dpiInfo.PixelsPerInchY / 96.0));
    }

    /// <summary>
    /// When the window is larger than the area minus its margins, max falls below min and
    /// Math.Clamp would throw; returning min pins the window to the left or top margin.
    /// </summary>
    private static double Clamp(double value, double min, double max) =>
        max < min ? min : Math.Clamp(value, min, max);

    private void FadeIn()
    {
        var animation = new System.Windows.Media.Animation.DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(160),
            EasingFunction = new System.Windows.Media.Animation.QuadraticEase
            {
                EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
            }
        };
        // Starting a new animation on Opacity replaces any fade still running.
        BeginAnimation(UIElement.OpacityProperty, animation);
    }

    private void FadeOut(Action onComplete)
    {
        var animation = new System.Windows.Media.Animation.DoubleAnimation
        {
            From = Opacity,
            To = 0,
            Duration = TimeSpan.FromMilliseconds(120),
            EasingFunction = new System.Windows.Media.Animation.QuadraticEase
            {
                EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn
            }
        };
        animation.Completed += (_, _) => onComplete();
        BeginAnimation(UIElement.OpacityProperty, animation);
    }

    private void InitializeWindowBehavior()
    {
        _windowHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // The existing extended style is read and ORed so the flags already set are preserved.
        var style = GetWindowLongPtr(_windowHandle, GwlExStyle).ToInt64();
        style |= WsExNoActivate | WsExToolWindow | WsExTransparent;
        SetWindowLongPtr(_windowHandle, GwlExStyle, new IntPtr(style));
        ReassertTopmost();
    }

    private void ReassertTopmost()
    {
        // Before SourceInitialized the handle is zero and the call is skipped;
        // InitializeWindowBehavior repeats it once the handle exists.
        if (_windowHandle == IntPtr.Zero)
            return;

        SetWindowPos(
            _windowHandle,
            HwndTopmost,
            0,
            0,
            0,
            0,
            SwpNoMove | SwpNoSize | SwpNoActivate | SwpShowWindow);
    }
}
