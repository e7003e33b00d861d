/*
 * Drives a small always-on-top floating window that shows the tray state, animates a pulse ring
 * while recording and turns pointer input into either a click or a drag. Mouse drags are handed to
 * the window's modal DragMove, while touch drags move the window directly. Both report positions
 * through PositionChanged while moving and PositionCommitted on release. _isPressed and
 * _isDragging are shared by every pointer handler and are reset together, so a drag never ends in
 * a click. PlaceLeftOf lets a caller pin the window beside an overlay, clamped to the screen's
 * work area.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using VoiceInput.Core;

namespace VoiceInput.Windows;

public partial class MicrophoneButton : Window
{
    /// <summary>
    /// _state selects the colours, the tooltip and the pulse animation; only SetState changes it.
    /// </summary>
    private TrayState _state = TrayState.Idle;
    private bool _isHovering;
    private bool _isPressed;
    private IntPtr _windowHandle;
    private TimeSpan? _lastRenderTime;
    private double _phase;
    private bool _isDragging;
    /// <summary>
    /// _grabOffset is where the pointer pressed inside the window, and _dragPointerDip is that same
    /// point on screen in device-independent units; pointer moves are measured against the latter.
    /// </summary>
    private Point _grabOffset;
    private Point _dragPointerDip;
    /// <summary>
    /// The touch id being tracked. Only the first finger down drives press and drag, and other
    /// fingers are ignored until it lifts.
    /// </summary>
    private int? _activeTouchId;

    private static readonly Color IdleBackground = Color.FromArgb(235, 20, 36, 56);
    private static readonly Color HoverBackground = Color.FromArgb(250, 23, 60, 88);
    private static readonly Color RecordingBackground = Color.FromArgb(242, 27, 30, 36);
    private static readonly Color BusyBackground = Color.FromArgb(242, 42, 34, 20);

    private static readonly Color IdleIcon = Color.FromRgb(155, 212, 255);
    private static readonly Color RecordingIcon = Color.FromRgb(232, 72, 72);
    private static readonly Color BusyIcon = Color.FromRgb(240, 176, 64);

    #region Win32 interop

    /// <summary>
    /// Extended-style index and flags for no-activate and tool-window behaviour, plus the topmost
    /// insert-after handle and the SetWindowPos flags used by InitializeWindowBehavior and
    /// KeepTopmost.
    /// </summary>
    private const int GwlExStyle = -20;
    private const long WsExNoActivate = 0x08000000L;
    private const long WsExToolWindow = 0x00000080L;
    private static readonly IntPtr HwndTopmost = new IntPtr(-1);
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoActivate = 0x0010;
    private const uint SwpShowWindow = 0x0040;

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
        int x, int y, int width, int height, uint flags);

    #endregion

    public event Action? Clicked;

    /// <summary>Raised continuously while dragging (for live overlay following).</summary>
    public event Action<double, double>? PositionChanged;

    /// <summary>Raised on drag release.</summary>
    public event Action<double, double>? PositionCommitted;

    public bool IsUserDragging => _isDragging;

    public MicrophoneButton()
    {
        InitializeComponent();
        MouseEnter += (_, _) => { _isHovering = true; UpdateVisuals(); };
        MouseLeave += OnMouseLeaveButton;
        MouseLeftButtonDown += OnMouseDown;
        MouseLeftButtonUp += OnMouseUp;
        MouseMove += OnMouseMove;
        TouchDown += OnTouchDown;
        TouchUp += OnTouchUp;
        TouchMove += OnTouchMove;
        // The native handle exists only from SourceInitialized on, so the window styles are set
        // then.
        SourceInitialized += (_, _) => InitializeWindowBehavior();
        CompositionTarget.Rendering += OnRender;
        // Rendering is a static event, so the handler is removed on close; this stops frames
        // reaching a closed window and lets the window be collected.
        Closed += (_, _) => CompositionTarget.Rendering -= OnRender;
        UpdateTooltip();
    }

    private void OnMouseLeaveButton(object sender, System.Windows.Input.MouseEventArgs e)
    {
        _isHovering = false;
        if (!_isPressed && !IsMouseCaptured) UpdateVisuals();
        else UpdateVisuals();
    }

    private void OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _isPressed = true;
        _isDragging = false;
        _grabOffset = e.GetPosition(this);
        // PointToScreen yields device pixels. Converting to DIPs keeps the threshold comparison in
        // the same units as the system drag distances.
        _dragPointerDip = ScreenDeviceToDip(PointToScreen(_grabOffset));
        CaptureMouse();
        UpdateVisuals();
        e.Handled = true;
    }

    private void OnMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!_isPressed || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
        if (_isDragging) return; // DragMove already in progress; the modal loop owns input

        var pointerNow = ScreenDeviceToDip(PointToScreen(e.GetPosition(this)));
        var deltaX = pointerNow.X - _dragPointerDip.X;
        var deltaY = pointerNow.Y - _dragPointerDip.Y;

        // Movement smaller than the system drag distance keeps the press a possible click.
        if (!MicOverlayPlacement.ExceedsDragThreshold(
                deltaX, deltaY,
                SystemParameters.MinimumHorizontalDragDistance,
                SystemParameters.MinimumVerticalDragDistance))
        {
            e.Handled = true;
            return;
        }

        // DragMove owns the pointer until mouse-up; OnMouseUp must not also
        // release capture or raise a click.
        _isDragging = true;
        LocationChanged += OnDragLocationChanged;
        // DragMove runs a modal loop and returns only when the button is released, so everything
        // after it handles the end of the drag. Errors from it are swallowed, and the interaction
        // still ends.
        try { DragMove(); } catch { } finally { LocationChanged -= OnDragLocationChanged; }

        PositionCommitted?.Invoke(Left, Top);
        EndPointerInteraction(fireClick: false);
        e.Handled = true;
    }

    private void OnMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A release with no press recorded is swallowed, for example a mouse-up arriving after
        // DragMove has already ended the interaction.
        if (!_isPressed)
        {
            e.Handled = true;
            return;
        }

        if (_isDragging)
        {
            // The drag is finished in OnMouseMove once DragMove returns; never raise a click here.
            e.Handled = true;
            return;
        }

        EndPointerInteraction(fireClick: true);
        e.Handled = true;
    }

    private void OnTouchDown(object? sender, System.Windows.Input.TouchEventArgs e)
    {
        if (_activeTouchId is not null) return;
        _isPressed = true;
        _isDragging = false;
        _activeTouchId = e.TouchDevice.Id;
        _grabOffset = e.GetTouchPoint(this).Position;
        _dragPointerDip = ScreenDeviceToDip(PointToScreen(_grabOffset));
        CaptureTouch(e.TouchDevice);
        UpdateVisuals();
        e.Handled = true;
    }

    private void OnTouchMove(object? sender, System.Windows.Input.TouchEventArgs e)
    {
        if (!_isPressed || _activeTouchId != e.TouchDevice.Id) return;

        var pointerNow = ScreenDeviceToDip(PointToScreen(e.GetTouchPoint(this).Position));
        var deltaX = pointerNow.X - _dragPointerDip.X;
        var deltaY = pointerNow.Y - _dragPointerDip.Y;

        // Once a touch drag has started it stays a drag, so later small moves still move the
        // window.
        if (!_isDragging
            && !MicOverlayPlacement.ExceedsDragThreshold(
                deltaX, deltaY,
                SystemParameters.MinimumHorizontalDragDistance,
                SystemParameters.MinimumVerticalDragDistance))
        {
            e.Handled = true;
            return;
        }

        _isDragging = true;
        // The window's top-left is placed so that the grabbed point stays under the finger.
        var (newLeft, newTop) = MicOverlayPlacement.WindowTopLeftForPointer(
            pointerNow.X, pointerNow.Y, _grabOffset.X, _grabOffset.Y);
        Left = newLeft;
        Top = newTop;
        PositionChanged?.Invoke(Left, Top);
        e.Handled = true;
    }

    private void OnTouchUp(object? sender, System.Windows.Input.TouchEventArgs e)
    {
        if (!_isPressed || _activeTouchId != e.TouchDevice.Id)
        {
            e.Handled = true;
            return;
        }

        // The drag flag is read before the reset so the release can choose between committing a
        // position and raising a click.
        var wasDragging = _isDragging;
        try { ReleaseTouchCapture(e.TouchDevice); } catch { }
        _activeTouchId = null;
        _isPressed = false;
        _isDragging = false;
        UpdateVisuals();

        if (wasDragging)
            PositionCommitted?.Invoke(Left, Top);
        else
            Clicked?.Invoke();
        e.Handled = true;
    }

    private void OnDragLocationChanged(object? sender, EventArgs e)
    {
        PositionChanged?.Invoke(Left, Top);
    }

    /// <summary>
    /// Shared end of a mouse press: resets both flags, releases capture if it is still held, and
    /// raises Clicked only for a release that was not a drag.
    /// </summary>
    private void EndPointerInteraction(bool fireClick)
    {
        _isPressed = false;
        _isDragging = false;
        if (IsMouseCaptured) ReleaseMouseCapture();
        UpdateVisuals();
        if (fireClick) Clicked?.Invoke();
    }

    /// <summary>
    /// Maps device pixels to DIPs with the window's DPI transform; at 150% scaling, device point
    /// (300, 150) becomes (200, 100). Without a presentation source, the point is returned
    /// unchanged.
    /// </summary>
    private Point ScreenDeviceToDip(Point screenDevice)
    {
        var presentation = PresentationSource.FromVisual(this)?.CompositionTarget;
        return presentation?.TransformFromDevice.Transform(screenDevice) ?? screenDevice;
    }

    public void SetState(TrayState state)
    {
        _state = state;
        UpdateVisuals();
        UpdateTooltip();
    }

    private void UpdateTooltip()
    {
        var tooltip = _state switch
        {
            TrayState.Recording => "Click to stop recording and transcribe",
            TrayState.Busy => "Click to cancel transcription",
            _ => "Click to start recording",
        };
        ToolTip = tooltip;
    }

    private void UpdateVisuals()
    {
        // The update is queued on the dispatcher, so it reads _state, _isHovering and _isPressed
        // when it runs, not when it was requested.
        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
        {
            // Hover and press only tint the idle background; the recording and busy colours apply
            // regardless of the pointer.
            var targetBg = _state switch
            {
                TrayState.Recording => RecordingBackground,
                TrayState.Busy => BusyBackground,
                _ => _isHovering || _isPressed ? HoverBackground : IdleBackground,
            };
            var targetIcon = _state switch
            {
                TrayState.Recording => RecordingIcon,
                TrayState.Busy => BusyIcon,
                _ => IdleIcon,
            };

            var duration = TimeSpan.FromMilliseconds(200);
            var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
            AnimateColor(BackgroundBrush, targetBg, duration, ease);
            AnimateColor(IconBrush, targetIcon, duration, ease);

            if (_state == TrayState.Recording)
                PulseRingBrush.Color = RecordingIcon;

            // The pressed shrink to 95% applies only in the idle state and scales about the point
            // (25, 25).
            if (_isPressed && _state == TrayState.Idle)
            {
                var scale = new ScaleTransform(0.95, 0.95, 25, 25);
                ButtonBackground.RenderTransform = scale;
                MicrophoneIcon.RenderTransform = scale;
            }
            else
            {
                ButtonBackground.RenderTransform = null;
                MicrophoneIcon.RenderTransform = null;
            }
        }));
    }

    private void AnimateColor(SolidColorBrush brush, Color targetColor, TimeSpan duration, IEasingFunction ease)
    {
        // With no From value, each animation starts from the brush's current animated colour, so
        // rapid state changes blend instead of jumping.
        var animation = new ColorAnimation(targetColor, duration) { EasingFunction = ease };
        brush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
    }

    private void OnRender(object? sender, EventArgs e)
    {
        var now = ((RenderingEventArgs)e).RenderingTime;
        // dt falls back to 0.016 s on the first frame, after gaps over 0.25 s and for non-positive
        // steps, so a stall does not make the pulse jump.
        var dt = _lastRenderTime is { } t ? (now - t).TotalSeconds : 0.016;
        _lastRenderTime = now;
        if (dt <= 0 || dt > 0.25) dt = 0.016;

        if (_state == TrayState.Recording)
        {
            // Phase advances two units a second and the sine has a period of 2, so one pulse takes
            // a second. At phase 0.5, reached after 0.25 s, wave is 1, giving opacity 0.7 and
            // scale 1.15.
            _phase += dt * 2;
            var wave = 0.5 + 0.5 * Math.Sin(_phase * Math.PI);
            PulseRing.Opacity = 0.3 + 0.4 * wave;
            var scale = 1.0 + 0.15 * wave;
            PulseRing.RenderTransform = new ScaleTransform(scale, scale, 22, 22);
        }
        else
        {
            // Outside recording the ring is hidden and the phase is reset, so each recording
            // starts its pulse from the same point.
            PulseRing.Opacity = 0;
            _phase = 0;
        }
    }

    public void PlaceLeftOf(double overlayLeft, double overlayTop, double overlayHeight)
    {
        // Never fight an in-flight user drag (avoids jumps and flicker).
        if (_isDragging) return;
        // Non-finite input is ignored, and an overlay at exactly (0, 0) is treated as not yet
        // placed.
        if (double.IsNaN(overlayLeft) || double.IsNaN(overlayTop) || double.IsNaN(overlayHeight)
            || double.IsInfinity(overlayLeft) || double.IsInfinity(overlayTop)
            || double.IsInfinity(overlayHeight)
            || (overlayLeft == 0 && overlayTop == 0))
            return;

        var width = Width;
        var height = Height;
        // Without a set size the clamp below cannot be computed, so the window does not move.
        if (double.IsNaN(width) || width == 0 || double.IsNaN(height) || height == 0) return;

        var (newLeft, newTop) = MicOverlayPlacement.MicFromOverlay(
            overlayLeft, overlayTop, overlayHeight, width, height);

        try
        {
            var handle = _windowHandle != IntPtr.Zero ? _windowHandle : new WindowInteropHelper(this).Handle;
            if (handle != IntPtr.Zero)
            {
                // The work area comes in device pixels and is converted to DIPs before clamping
                // with a 4 DIP margin. For a work area ending at 1920 DIPs and a width of 50, Left
                // is capped at 1866.
                var workArea = System.Windows.Forms.Screen.FromHandle(handle).WorkingArea;
                var presentation = PresentationSource.FromVisual(this)?.CompositionTarget;
                if (presentation != null)
                {
                    var workAreaMin = presentation.TransformFromDevice.Transform(
                        new Point(workArea.Left, workArea.Top));
                    var workAreaMax = presentation.TransformFromDevice.Transform(
                        new Point(workArea.Right, workArea.Bottom));
                    newLeft = Math.Max(workAreaMin.X + 4, Math.Min(newLeft, workAreaMax.X - width - 4));
                    newTop = Math.Max(workAreaMin.Y + 4, Math.Min(newTop, workAreaMax.Y - height - 4));
                }
            }
        }
        catch { }

        // If any lookup above fails, the unclamped position is used.
        Left = newLeft;
        Top = newTop;
    }

    private void InitializeWindowBehavior()
    {
        _windowHandle = new WindowInteropHelper(this).Handle;
        var exStyle = GetWindowLongPtr(_windowHandle, GwlExStyle).ToInt64();
        // No-activate keeps clicks on the button from taking focus from the foreground window.
        // Tool-window keeps the window off the taskbar and out of Alt+Tab.
        exStyle |= WsExNoActivate | WsExToolWindow;
        SetWindowLongPtr(_windowHandle, GwlExStyle, new IntPtr(exStyle));
        KeepTopmost();
    }

    public void KeepTopmost()
    {
        if (_windowHandle == IntPtr.Zero) return;
        // Reasserts topmost without moving, resizing or activating the window. The show flag is
        // added only when the window is visible, so a hidden window stays hidden.
        SetWindowPos(_windowHandle, HwndTopmost, 0, 0, 0, 0,
            SwpNoSize | SwpNoMove | SwpNoActivate | (IsVisible ? SwpShowWindow : 0));
    }
}
