/*
 * Shows a text result in a topmost, non-activating floating card placed beside an overlay
 * rectangle that the caller passes in. ShowResult sets the text, shows the window and forces
 * layout so its size is known, then picks a placement and fades in. The card can be dragged by its
 * handle or its background and is then clamped to the nearest screen's work area; screens are
 * found by converting WPF units to device pixels and back. Copy puts the text on the clipboard and
 * hides the card, and dismiss only hides it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace VoiceInput.Windows;

public partial class ResultWindow : Window
{
    /// <summary>
    /// Win32 values for the extended-style index and the window flags used in
    /// InitializeWindowBehavior.
    /// </summary>
    private const int GwlExStyle = -20;
    private const long WsExNoActivate = 0x08000000L;
    private const long WsExToolWindow = 0x00000080L;
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoActivate = 0x0010;
    private const uint SwpShowWindow = 0x0040;
    /// <summary>
    /// Passing -1 as the insert-after handle puts the window in the topmost band.
    /// </summary>
    private static readonly IntPtr HwndTopmost = new(-1);

    /// <summary>
    /// Keeps the last shown text for copying, apart from whatever the text box now holds.
    /// </summary>
    private string _currentText = string.Empty;
    private IntPtr _windowHandle;

    public ResultWindow()
    {
        InitializeComponent();
        // Starts transparent so the first Show does not appear before FadeIn runs.
        Opacity = 0;
        CopyButton.Click += OnCopyClicked;
        DismissButton.Click += OnDismissClicked;
        DragHandle.MouseLeftButtonDown += OnDragHandlePressed;
        ResultCard.MouseLeftButtonDown += OnCardPressed;
        // A window handle exists only from SourceInitialized on, so the styles cannot be set in
        // the constructor.
        SourceInitialized += (_, _) => InitializeWindowBehavior();
        Loaded += (_, _) =>
        {
            ResultText.IsReadOnly = true;
            ResultText.Cursor = Cursors.IBeam;
        };
    }

    public void ShowResult(string text, double overlayX, double overlayY, double overlayWidth, double overlayHeight = 58)
    {
        // Blank text is ignored, and the window stays as it was.
        if (string.IsNullOrWhiteSpace(text)) return;

        _currentText = text;
        ResultText.Text = text;

        if (!IsVisible)
            Show();

        // Forces layout so ActualWidth and ActualHeight fit the new text before PlaceOnScreen
        // measures them.
        UpdateLayout();
        PlaceOnScreen(overlayX, overlayY, overlayWidth, overlayHeight);
        FadeIn();
    }

    public void HideResult()
    {
        // Hide runs only when the 150 ms fade completes.
        FadeOut(() => Hide());
    }

    private void OnDragHandlePressed(object sender, MouseButtonEventArgs e)
    {
        TryDragMove();
        e.Handled = true;
    }

    private void OnCardPressed(object sender, MouseButtonEventArgs e)
    {
        // Presses that start in the text box, a button or a scroll bar are left to those controls,
        // so selecting text or clicking Copy starts no drag.
        if (e.OriginalSource is DependencyObject source &&
            (FindAncestor<TextBox>(source) is not null ||
             FindAncestor<Button>(source) is not null ||
             FindAncestor<System.Windows.Controls.Primitives.ScrollBar>(source) is not null))
        {
            return;
        }

        TryDragMove();
    }

    private static T? FindAncestor<T>(DependencyObject? element)
        where T : DependencyObject
    {
        while (element is not null and not T)
        {
            // Non-visual elements, such as text content elements, have only a logical parent, so
            // the walk switches trees on them.
            element = element is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        }

        return element as T;
    }

    private void TryDragMove()
    {
        try
        {
            // DragMove returns once the button is released, and the clamp then pulls the window
            // back inside the work area.
            DragMove();
            ClampToWorkArea();
        }
        catch
        {
            // Ignore when there is no active primary button state to continue dragging.
        }
    }

    private void PlaceOnScreen(double overlayX, double overlayY, double overlayWidth, double overlayHeight)
    {
        // Width may be set before any measuring has happened, and the height is taken as at least
        // 96.
        var width = Math.Max(ActualWidth, Width);
        var height = Math.Max(ActualHeight, 96);
        var workArea = WorkAreaNear(overlayX + overlayWidth / 2, overlayY + overlayHeight / 2);
        const double gap = 12;

        // Tried in order, right, left, below and above, and the first that fits inside the work
        // area with a 12 margin wins. With the overlay at X 1700, width 200, on a 1920-wide area
        // and a 360-wide window, right (1912) fails and left (1328) fits.
        var placements = new[]
        {
            (X: overlayX + overlayWidth + gap, Y: overlayY),
            (X: overlayX - width - gap, Y: overlayY),
            (X: overlayX, Y: overlayY + overlayHeight + gap),
            (X: overlayX, Y: overlayY - height - gap)
        };

        foreach (var placement in placements)
        {
            if (placement.X >= workArea.Left + 12 && placement.Y >= workArea.Top + 12 &&
                placement.X + width <= workArea.Right - 12 && placement.Y + height <= workArea.Bottom - 12)
            {
                Left = placement.X;
                Top = placement.Y;
                return;
            }
        }

        // When nothing fits, the window goes to the right and is clamped.
        Left = Clamp(overlayX + overlayWidth + gap, workArea.Left + 12, workArea.Right - width - 12);
        Top = Clamp(overlayY, workArea.Top + 12, workArea.Bottom - height - 12);
    }

    private void ClampToWorkArea()
    {
        var width = Math.Max(ActualWidth, Width);
        var height = Math.Max(ActualHeight, 96);
        var workArea = WorkAreaNear(Left + width / 2, Top + height / 2);
        Left = Clamp(Left, workArea.Left + 8, workArea.Right - width - 8);
        Top = Clamp(Top, workArea.Top + 8, workArea.Bottom - height - 8);
    }

    private Rect WorkAreaNear(double x, double y)
    {
        try
        {
            // Screen.FromPoint and WorkingArea use device pixels, so the point is converted in and
            // the area converted back.
            var workingArea = System.Windows.Forms.Screen.FromPoint(ToPixels(x, y)).WorkingArea;
            var transform = PresentationSource.FromVisual(this)?.CompositionTarget;
            if (transform is not null)
            {
                var topLeft = transform.TransformFromDevice.Transform(new Point(workingArea.Left, workingArea.Top));
                var bottomRight = transform.TransformFromDevice.Transform(new Point(workingArea.Right, workingArea.Bottom));
                return new Rect(topLeft, bottomRight);
            }

            // Used before a presentation source exists; at 144 DPI, 1920 pixels become 1280 units.
            var dpi = VisualTreeHelper.GetDpi(this);
            return new Rect(
                workingArea.Left * 96 / dpi.PixelsPerInchX,
                workingArea.Top * 96 / dpi.PixelsPerInchY,
                workingArea.Width * 96 / dpi.PixelsPerInchX,
                workingArea.Height * 96 / dpi.PixelsPerInchY);
        }
        catch
        {
            // Any failure falls back to the primary work area.
            return SystemParameters.WorkArea;
        }
    }

    private System.Drawing.Point ToPixels(double x, double y)
    {
        var transform = PresentationSource.FromVisual(this)?.CompositionTarget;
        if (transform is not null)
        {
            var point = transform.TransformToDevice.Transform(new Point(x, y));
            return new System.Drawing.Point((int)Math.Round(point.X), (int)Math.Round(point.Y));
        }

        var dpi = VisualTreeHelper.GetDpi(this);
        return new System.Drawing.Point(
            (int)Math.Round(x * dpi.PixelsPerInchX / 96),
            (int)Math.Round(y * dpi.PixelsPerInchY / 96));
    }

    /// <summary>
    /// When the window is bigger than the work area, max falls below min and Math.Clamp would
    /// throw, so min wins and the left or top edge stays visible.
    /// </summary>
    private static double Clamp(double value, double min, double max) => max < min ? min : Math.Clamp(value, min, max);

    private void OnCopyClicked(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_currentText)) return;
        try
        {
            // Hides only after a successful copy; on failure the card stays so the copy can be
            // tried again.
            Clipboard.SetText(_currentText);
        }
        catch
        {
            // Clipboard operations can fail when another app holds exclusive ownership.
            return;
        }

        HideResult();
    }

    private void OnDismissClicked(object sender, RoutedEventArgs e)
    {
        HideResult();
    }

    private void FadeIn()
    {
        var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        BeginAnimation(OpacityProperty, fade);
    }

    private void FadeOut(Action onComplete)
    {
        // Starts from the current opacity, so a fade-out during a fade-in does not jump back to
        // full.
        var fade = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(150))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
        };
        fade.Completed += (_, _) => onComplete();
        BeginAnimation(OpacityProperty, fade);
    }

    private void InitializeWindowBehavior()
    {
        _windowHandle = new WindowInteropHelper(this).Handle;
        var exStyle = GetWindowLongPtr(_windowHandle, GwlExStyle).ToInt64();
        // No-activate keeps focus in the other application when the card is shown or clicked, and
        // tool-window keeps it off the taskbar.
        exStyle |= WsExNoActivate | WsExToolWindow;
        SetWindowLongPtr(_windowHandle, GwlExStyle, new IntPtr(exStyle));
        // With no move and no size, this call only raises the window into the topmost band and
        // shows it.
        SetWindowPos(
            _windowHandle,
            HwndTopmost,
            0,
            0,
            0,
            0,
            SwpNoMove | SwpNoSize | SwpNoActivate | SwpShowWindow);
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowPos(
        IntPtr hWnd,
        IntPtr hWndInsertAfter,
        int x,
        int y,
        int width,
        int height,
        uint flags);

}
