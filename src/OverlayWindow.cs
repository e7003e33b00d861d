namespace VoiceInput.Windows;

using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shapes;
using VoiceInput.Core;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Forms = System.Windows.Forms;
using Wdm = System.Drawing;

/// <summary>
/// Floating overlay: a compact always-visible pill that expands into
/// a slim dark status island while recording or transcribing.
/// </summary>
public partial class OverlayWindow : Window
{
    private const int BarCount = 21;
    private static readonly Color IdleColor = Color.FromRgb(0x9b, 0xd4, 0xff); // accent blue
    private static readonly Color RecordingColor = Color.FromRgb(0xe8, 0x48, 0x48); // recording red
    private static readonly Color BusyColor = Color.FromRgb(0xf0, 0xb0, 0x40); // waiting amber
    private static readonly Color IdlePill = Color.FromArgb(0xeb, 0x14, 0x24, 0x38);
    private static readonly Color HoverPill = Color.FromArgb(0xfa, 0x17, 0x3c, 0x58);
    private static readonly Color ActivePill = Color.FromArgb(0xf2, 0x1b, 0x1e, 0x24);
    private static readonly Color BusyPill = Color.FromArgb(0xf2, 0x2a, 0x22, 0x14);
    private const double MinBarHeight = 3.0;
    private const double BarSpacing = 1.4;
    // Width fraction used for wave-bar placement. Idle bars sit a little
    // inward so they read as a compact status mark rather than a fake
    // text box.
    private const double IdleWaveWidthFraction = 0.80;

    // Width fraction used for wave-bar placement while active.
    private const double ActiveWaveWidthFraction = 0.7;

    // Idle pulse: a slow and restrained breath cycle.
    private const double IdlePulsePeriodSeconds = 2.8;

    // Pill stack and pill host widths for the idle and active states.
    private const double IdleWindowWidth = 168.0;
    private const double ActiveWindowWidth = 214.0;
    private const double IdlePillWidth = 144.0;
    private const double ActivePillWidth = 186.0;

    private float _latestLevel;
    private long _lastLevelTick;
    private TrayState _state = TrayState.Idle;
    private TimeSpan? _lastRenderTime;
    private double _phase;
    private double _idlePulsePhase;
    private bool _pillVisible = true;
    private Color _barCurrent = IdleColor;
    private Color _pillCurrent = IdlePill;
    // Guards the per-frame timer label: only rewrite it when the
    // displayed second actually changes (avoids string churn and redundant
    // TextBlock dirty marks every ~16 ms frame).
    private int _displayedElapsedSeconds = -1;
    private readonly WinEventDelegate _foregroundChanged;
    private IntPtr _foregroundHook;
    private IntPtr _windowHandle;

    /// <summary>
    /// Whether the optional microphone button beside the pill is shown.
    /// </summary>
    private bool _micVisible;
    private global::VoiceInput.Windows.TrayState _micVisualState = global::VoiceInput.Windows.TrayState.Idle;
    private double _micPulsePhase;
    private bool _micPressed;
    private bool _micPointerActive;
    private MicOverlayPlacement.MicPointerPhase _micPointerPhase = MicOverlayPlacement.MicPointerPhase.Press;
    private Point _micGrabOffset;
    private Point _micPointerStartDip;
    private int? _micActiveTouchId;
    private bool _ignoreNextMicMouseDown;

    public event Action<double, double>? PositionCommitted;
    public event Action? MicClicked;
    public event Action? SettingsRequested;
    public event Action? HowToUseRequested;
    public event Action? ExitRequested;

    private readonly Rectangle[] _bars = new Rectangle[BarCount];
    private readonly double[] _heights = new double[BarCount];
    private readonly SolidColorBrush _barBrush = new(IdleColor);

    // Mic callbacks arrive on the capture thread; _latestLevel and
    // _lastLevelTick are only touched under this lock. The render loop
    // samples the freshest value.
    private readonly object _levelLock = new();
    private double _levelSmooth;
    private double _hoverAmount;
    private double _barOpacity;
    private double _transitionBoost;
    private bool _isPointerOver;
    private long _recordingStartedTimestamp;
    private TimeSpan _recordingElapsed;
    // Gap between the island's bottom edge and the bottom of the work area.
    private const double DefaultBottomMargin = 32.0;
    // A saved position is only trusted while at least this much of the widget
    // is on a visible screen; otherwise (e.g. its monitor was unplugged) we
    // fall back to the default bottom-center spot instead of leaving the user
    // stranded.
    private const double MinVisibleWidth = 48.0;
    private const double MinVisibleHeight = 24.0;

    private const int GwlExStyle = -20;
    private const long WsExNoActivate = 0x08000000;
    private const long WsExToolWindow = 0x00000080;
    private const uint EventSystemForeground = 0x0003;
    private const uint WineventOutOfContext = 0x0000;
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoActivate = 0x0010;
    private const uint SwpShowWindow = 0x0040;
    private static readonly IntPtr HwndTopmost = new(-1);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(
        IntPtr hWnd, IntPtr hWndInsertAfter,
        int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    private static extern IntPtr SetWinEventHook(
        uint eventMin, uint eventMax, IntPtr eventHookModule,
        WinEventDelegate callback, uint processId, uint threadId,
        uint flags);

    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(IntPtr hook);

    private delegate void WinEventDelegate(
        IntPtr hook, uint eventType, IntPtr hwnd,
        int objectId, int childId, uint eventThread, uint eventTime);

    public OverlayWindow()
    {
        // The delegate is kept in a field so the garbage collector cannot reclaim it while the
        // native WinEvent hook still holds a pointer to it; a lambda passed inline could be
        // collected and the callback would then crash.
        _foregroundChanged = OnForegroundWindowChanged;
        InitializeComponent();
        for (int i = 0; i < BarCount; i++)
        {
            var r = new Rectangle
            {
                Fill = _barBrush,
                RadiusX = 1.0,
                RadiusY = 1.0,
                Height = MinBarHeight,
            };
            _bars[i] = r;
            BarCanvas.Children.Add(r);
        }

        var menu = new ContextMenu();
        var helpItem = new MenuItem { Header = "How to use Typewave" };
        helpItem.Click += (_, _) => HowToUseRequested?.Invoke();
        var settingsItem = new MenuItem { Header = "Settings" };
        settingsItem.Click += (_, _) => SettingsRequested?.Invoke();
        var exitItem = new MenuItem { Header = "Exit" };
        exitItem.Click += (_, _) => ExitRequested?.Invoke();
        menu.Items.Add(helpItem);
        menu.Items.Add(settingsItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(exitItem);
        ContextMenu = menu;

        Loaded += (_, _) =>
        {
            ApplyStatusChrome();
            LayoutBars();
        };
        SizeChanged += (_, _) => LayoutBars();
        BarCanvas.SizeChanged += (_, _) => LayoutBars();
        SourceInitialized += (_, _) =>
        {
            InitializeWindowBehavior();
        };
        MouseEnter += OnMouseEnterOverlay;
        MouseLeave += OnMouseLeaveOverlay;
        MouseLeftButtonDown += OnShellMouseLeftButtonDown;
        MicHost.PreviewMouseLeftButtonDown += OnMicPreviewMouseLeftButtonDown;
        MicHost.MouseLeftButtonUp += OnMicMouseLeftButtonUp;
        MicHost.MouseMove += OnMicMouseMove;
        MicHost.LostMouseCapture += OnMicLostMouseCapture;
        MicHost.TouchDown += OnMicTouchDown;
        MicHost.TouchUp += OnMicTouchUp;
        MicHost.TouchMove += OnMicTouchMove;
        MicHost.LostTouchCapture += OnMicLostTouchCapture;
        CompositionTarget.Rendering += OnRender;
        Closed += (_, _) =>
        {
            CompositionTarget.Rendering -= OnRender;
            if (_foregroundHook != IntPtr.Zero)
            {
                UnhookWinEvent(_foregroundHook);
                _foregroundHook = IntPtr.Zero;
            }
        };
    }

    private void OnMouseEnterOverlay(object sender, MouseEventArgs e)
    {
        _isPointerOver = true;
    }

    private void OnMouseLeaveOverlay(object sender, MouseEventArgs e)
    {
        _isPointerOver = false;
    }

    /// <summary>
    /// Legacy streaming preview entry point; intentionally does nothing.
    /// </summary>
    public void SetInterimPreview(string text)
    {
    }

    public void SetState(TrayState state)
    {
        // Entering Recording from another state starts a new timer; re-sending Recording while
        // already recording keeps the running clock.
        if (state == TrayState.Recording && _state != TrayState.Recording)
        {
            _recordingStartedTimestamp = Stopwatch.GetTimestamp();
            _recordingElapsed = TimeSpan.Zero;
            // -1 never equals a real second count, so the next UpdateTimerText call always
            // rewrites the label.
            _displayedElapsedSeconds = -1;
        }
        else if (_state == TrayState.Recording && state != TrayState.Recording)
        {
            // Leaving Recording freezes the elapsed time so Busy can keep the final duration. The
            // timestamp is cleared so CurrentRecordingElapsed returns the frozen value.
            _recordingElapsed = CurrentRecordingElapsed();
            _recordingStartedTimestamp = 0;
            _displayedElapsedSeconds = -1;
        }

        // Idle discards any frozen duration, so the next session starts at 0:00.
        if (state == TrayState.Idle)
        {
            _recordingStartedTimestamp = 0;
            _recordingElapsed = TimeSpan.Zero;
            _displayedElapsedSeconds = -1;
        }

        if (_state != state)
        {
            _transitionBoost = 1.0;
        }

        _state = state;
        ApplyStatusChrome();
        UpdateTimerText();
        // A state change pushes the overlay back to the top in case another window rose above it.
        KeepAboveForegroundApp();
    }

    // State-aware status chrome for the pill.
    private void ApplyStatusChrome()
    {
        var expanded = _state != TrayState.Idle;
        if (_state == TrayState.Recording)
        {
            StatusLabel.Text = "Listening";
            RecDot.Visibility = Visibility.Visible;
            BusyDots.Visibility = Visibility.Collapsed;
            BarCanvas.Visibility = Visibility.Visible;
            TimerText.Visibility = Visibility.Visible;
            StatusCluster.Visibility = Visibility.Visible;
        }
        else if (_state == TrayState.Busy)
        {
            StatusLabel.Text = "Writing";
            RecDot.Visibility = Visibility.Collapsed;
            BusyDots.Visibility = Visibility.Visible;
            BarCanvas.Visibility = Visibility.Collapsed;
            TimerText.Visibility = Visibility.Collapsed;
            StatusCluster.Visibility = Visibility.Visible;
        }
        else
        {
            // Idle pill: resting bars + optional mic button beside (see MicHost).
            StatusLabel.Text = "";
            RecDot.Visibility = Visibility.Collapsed;
            BusyDots.Visibility = Visibility.Collapsed;
            BarCanvas.Visibility = Visibility.Visible;
            TimerText.Visibility = Visibility.Collapsed;
            StatusCluster.Visibility = Visibility.Collapsed;
        }
        LayoutBars();

        // Expand/contract the window to match current content.
        AnimateShellWidth(expanded);
    }

    /// <summary>
    /// Restore the compact idle pill and -- unlike the Rendering loop's
    /// idle branch, which eases toward its targets over several frames --
    /// snap the bar brush/pill colors and bar heights there explicitly.
    /// Anything that stamped recording red/amber or active magnitudes
    /// before must not persist into a fresh idle state.
    /// </summary>
    public void ResetToIdleLayout()
    {
        // Stop any running width/left animations so they cannot fight the
        // snaps below.
        BeginAnimation(WidthProperty, null);
        // Without clearing, an animation keeps holding the property and would override the local
        // values set below.
        BeginAnimation(LeftProperty, null);
        PillHost.BeginAnimation(WidthProperty, null);
        PillStack.BeginAnimation(WidthProperty, null);
        PillHost.Width = IdlePillWidth;
        PillStack.Width = IdleWindowWidth;

        // SetState runs before the color snaps so its ApplyStatusChrome cannot start anything that
        // the snaps below then lose.
        SetState(TrayState.Idle);
        ApplyShellMetrics(snap: true);

        _barCurrent = IdleColor;
        _pillCurrent = IdlePill;
        _barBrush.Color = IdleColor;
        PillBrush.Color = IdlePill;
        _hoverAmount = 0.0;
        _levelSmooth = 0.0;
        for (var i = 0; i < BarCount; i++)
        {
            _heights[i] = MinBarHeight;
            _bars[i].Height = MinBarHeight;
        }
    }

    /// <summary>
    /// Shell layout before the overlay becomes visible: an active entry snaps
    /// the shell to its expanded size, then <see cref="SetState"/> applies
    /// the state.
    /// </summary>
    public void PrepareForShow(global::VoiceInput.Windows.TrayState state)
    {
        // A pill-less overlay, or an idle entry, keeps its current metrics; SetState below then
        // handles the normal path.
        if (state != global::VoiceInput.Windows.TrayState.Idle && _pillVisible)
        {
            var width = MicOverlayPlacement.ShellWidth(_micVisible, pillVisible: true, expanded: true);
            // Preserve the user's current pill anchor rather than snapping
            // back to the default placement.
            var left = MicOverlayPlacement.WindowLeftFromPillAnchor(PillAnchorLeft, _micVisible, pillVisible: true);
            var work = CurrentMonitorWorkArea();
            // Clamping keeps an 8 DIP margin from the monitor edges only when the work area is
            // wider than the shell plus both margins; otherwise Math.Clamp would get min > max,
            // which throws.
            if (work.Width > width + 16)
            {
                left = Math.Clamp(left, work.Left + 8, work.Right - width - 8);
            }

            BeginAnimation(WidthProperty, null);
            BeginAnimation(LeftProperty, null);
            PillHost.BeginAnimation(WidthProperty, null);
            PillStack.BeginAnimation(WidthProperty, null);
            Width = width;
            PillHost.Width = ActivePillWidth;
            PillStack.Width = ActiveWindowWidth;
            Left = left;
            Height = MicOverlayPlacement.ShellHeight(_micVisible, pillVisible: true);
        }

        SetState(state);
    }

    /// <summary>
    /// Animate the real layout box rather than only the hit-test host, keeping
    /// the window's width and left edge in step with the pill.
    /// </summary>
    private void AnimateShellWidth(bool expanded)
    {
        if (!_pillVisible)
        {
            ApplyShellMetrics(snap: true);
            return;
        }
        var targetWidth = MicOverlayPlacement.ShellWidth(_micVisible, true, expanded);
        var targetPillHostWidth = expanded ? ActivePillWidth : IdlePillWidth;
        // Already at the target sizes within half a DIP, so no animation starts; this avoids
        // restarting a 220 ms animation on repeated same-state calls.
        if (Math.Abs(Width - targetWidth) < 0.5
            && Math.Abs(PillHost.Width - targetPillHostWidth) < 0.5)
        {
            return;
        }

        var duration = TimeSpan.FromMilliseconds(220);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // The pill anchor is read before the animations begin, while Left still reflects the
        // current layout.
        var anchor = PillAnchorLeft;
        var left = MicOverlayPlacement.WindowLeftFromPillAnchor(anchor, _micVisible, pillVisible: true);
        var work = CurrentMonitorWorkArea();
        if (work.Width > targetWidth + 16)
        {
            left = Math.Clamp(left, work.Left + 8, work.Right - targetWidth - 8);
        }
        var targetContentHostWidth = expanded ? ActiveWindowWidth : IdleWindowWidth;

        // Animate layout width and left together in both directions so the
        // box stays aligned with the pill anchor.
        BeginAnimation(WidthProperty, new DoubleAnimation(targetWidth, duration) { EasingFunction = ease });
        BeginAnimation(LeftProperty, new DoubleAnimation(left, duration) { EasingFunction = ease });
        PillHost.BeginAnimation(WidthProperty, new DoubleAnimation(targetPillHostWidth, duration) { EasingFunction = ease });
        PillStack.BeginAnimation(WidthProperty, new DoubleAnimation(targetContentHostWidth, duration) { EasingFunction = ease });
        Height = MicOverlayPlacement.ShellHeight(_micVisible, pillVisible: true);
    }

    /// <summary>
    /// The work area of the monitor holding the window, in DIPs. WorkingArea
    /// already excludes the taskbar.
    /// </summary>
    private Rect CurrentMonitorWorkArea()
    {
        try
        {
            var hwnd = _windowHandle != IntPtr.Zero
                ? _windowHandle
                : new WindowInteropHelper(this).Handle;
            // Before the window has a handle, the screen is chosen from the window's top-left
            // point. Left and Top are DIPs treated as device pixels here, which is only
            // approximate.
            var bestScreen = hwnd != IntPtr.Zero
                ? Forms.Screen.FromHandle(hwnd)
                : Forms.Screen.FromPoint(new Wdm.Point(
                    (int)Math.Round(Left),
                    (int)Math.Round(Top)));
            var work = bestScreen.WorkingArea;
            var source = PresentationSource.FromVisual(this);
            var transform = source?.CompositionTarget?.TransformFromDevice;
            if (transform is not null)
            {
                var dipTopLeft = transform.Value.Transform(new Point(work.Left, work.Top));
                var dipBottomRight = transform.Value.Transform(new Point(work.Right, work.Bottom));
                return new Rect(dipTopLeft, dipBottomRight);
            }
            // Fallback when there is no composition target: device pixels are scaled by 96/DPI
            // into DIPs.
            var dpi = VisualTreeHelper.GetDpi(this);
            return new Rect(
                work.Left * 96.0 / dpi.PixelsPerInchX,
                work.Top * 96.0 / dpi.PixelsPerInchY,
                work.Width * 96.0 / dpi.PixelsPerInchX,
                work.Height * 96.0 / dpi.PixelsPerInchY);
        }
        catch
        {
            // Any failure returns Rect.Empty, whose Width is negative infinity, so callers' width
            // checks skip the clamp.
            return Rect.Empty;
        }
    }

    public void ReassertTopmostAfterFocusChange()
    {
        // Deferred to ApplicationIdle so the newly foregrounded app finishes its own z-order
        // changes first; reasserting immediately could be overridden by that app.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.ApplicationIdle,
            new Action(KeepAboveForegroundApp));
    }

    /// <summary>
    /// Called from the mic thread. Producer stores ONLY the coalesced scalar
    /// under the lock; the render loop smooths it.
    /// </summary>
    public void PushLevel(float rms)
    {
        // Meter levels are small; boost them and clamp to 0..1.
        var boosted = Math.Clamp(rms * 4f, 0f, 1f);
        lock (_levelLock)
        {
            _latestLevel = boosted;
            // TickCount64 is a monotonic millisecond count and does not wrap, so the 250 ms
            // freshness check in OnRender is safe to subtract.
            _lastLevelTick = Environment.TickCount64;
        }
    }

    /// <summary>
    /// Place the window so its pill's left edge sits at <paramref name="x"/>.
    /// </summary>
    public void PlaceAt(double x, double y)
    {
        CancelMoveDemo();
        Left = MicOverlayPlacement.WindowLeftFromPillAnchor(x, _micVisible, _pillVisible);
        Top = y;
    }

    public double PillAnchorLeft => MicOverlayPlacement.PillAnchorFromWindowLeft(
        Left,
        _micVisible,
        _pillVisible);

    public void ShowMoveHint(bool visible)
    {
        MoveHint.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // 84 DIP makes room below the pill for the move hint; without the hint, the height comes
        // from the current mic and pill layout.
        Height = visible ? 84.0 : MicOverlayPlacement.ShellHeight(_micVisible, _pillVisible);
    }

    public void CancelMoveDemo()
    {
        BeginAnimation(LeftProperty, null);
        BeginAnimation(TopProperty, null);
        ShowMoveHint(false);
    }

    public void SetMicVisible(bool visible)
    {
        if (_micVisible == visible)
        {
            return;
        }

        // Toggling mic visibility changes the window width; preserve the
        // visible pill anchor.
        var visualLeft = PillAnchorLeft;
        var currentTop = Top;
        _micVisible = visible;
        ApplyChromeLayout();
        PlaceAt(visualLeft, currentTop);
    }

    /// <summary>Show or hide the status pill; when hidden only the mic button remains.</summary>
    public void SetPillContentVisible(bool visible)
    {
        if (_pillVisible == visible)
        {
            return;
        }

        var visualLeft = PillAnchorLeft;
        var currentTop = Top;
        _pillVisible = visible;
        ApplyChromeLayout();
        PlaceAt(visualLeft, currentTop);
    }

    public void SetMicState(global::VoiceInput.Windows.TrayState state)
    {
        _micVisualState = state;
        UpdateMicVisuals();
        MicHost.ToolTip = state switch
        {
            global::VoiceInput.Windows.TrayState.Recording => "Click to stop recording and transcribe",
            global::VoiceInput.Windows.TrayState.Busy => "Click to cancel transcription",
            _ => "Click to start recording",
        };
    }

    private void ApplyChromeLayout()
    {
        MicHost.Visibility = _micVisible ? Visibility.Visible : Visibility.Collapsed;
        PillStack.Visibility = _pillVisible ? Visibility.Visible : Visibility.Collapsed;
        var horizontalMargin = MicOverlayPlacement.PillOverlapMargin(
            _micVisible,
            _pillVisible);
        PillStack.Margin = new Thickness(horizontalMargin, 0, 0, 0);
        ApplyShellMetrics(snap: true);
        UpdateMicVisuals();
    }

    private void ApplyShellMetrics(bool snap)
    {
        var expanded = _pillVisible && _state != TrayState.Idle;
        var width = MicOverlayPlacement.ShellWidth(_micVisible, _pillVisible, expanded);
        var height = MicOverlayPlacement.ShellHeight(_micVisible, _pillVisible);
        if (snap)
        {
            BeginAnimation(WidthProperty, null);
            BeginAnimation(HeightProperty, null);
            // A finished width animation still holds PillStack.Width, so it is cleared before the
            // widths below are set.
            PillStack.BeginAnimation(WidthProperty, null);
            // Width is kept at least 1 DIP, since the placement helper may report 0 when nothing
            // is shown.
            Width = Math.Max(width, 1);
            Height = height;
            if (_pillVisible)
            {
                var pillHostW = expanded ? ActivePillWidth : IdlePillWidth;
                var contentHostW = expanded ? ActiveWindowWidth : IdleWindowWidth;
                PillHost.BeginAnimation(WidthProperty, null);
                PillHost.Width = pillHostW;
                PillStack.Width = contentHostW;
            }
            else
            {
                // NaN lets the hidden stack size to its content instead of keeping a fixed width.
                PillStack.Width = double.NaN;
            }
        }
    }

    private void OnShellMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses the mic button handles, or any press while a mic drag or tap is in progress,
        // must not also start a window drag.
        if (e.Handled || _micPointerActive)
        {
            return;
        }

        try
        {
            CancelMoveDemo();
            var leftBefore = Left;
            var topBefore = Top;
            // DragMove blocks until the button is released, so the position comparison after it
            // sees the final spot.
            DragMove();
            // Persist the visible pill anchor, which differs from the window
            // origin when the mic is shown.
            if (Math.Abs(Left - leftBefore) >= 0.5 || Math.Abs(Top - topBefore) >= 0.5)
            {
                PositionCommitted?.Invoke(PillAnchorLeft, Top);
            }
        }
        catch
        {
            // DragMove throws when the left button is no longer pressed: ignore.
        }

        e.Handled = true;
    }

    private void OnMicPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // This swallows the mouse press that Windows promotes from a touch already handled in
        // OnMicTouchDown.
        if (_ignoreNextMicMouseDown)
        {
            _ignoreNextMicMouseDown = false;
            e.Handled = true;
            return;
        }

        if (!_micVisible || e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        BeginMicPointer(e.GetPosition(MicHost), fromTouch: false);
        MicHost.CaptureMouse();
        e.Handled = true;
    }

    private void OnMicMouseMove(object sender, MouseEventArgs e)
    {
        // Touch-driven gestures are tracked through touch events only; mouse moves are ignored
        // while a touch id is held.
        if (!_micPointerActive || _micActiveTouchId is not null || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        TrackMicPointer(ScreenDeviceToDip(MicHost.PointToScreen(e.GetPosition(MicHost))));
    }

    private void OnMicMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_micPointerActive || _micActiveTouchId is not null)
        {
            return;
        }

        EndMicPointer(commitTap: true);
        e.Handled = true;
    }

    private void OnMicLostMouseCapture(object sender, MouseEventArgs e)
    {
        if (_micPointerActive && _micActiveTouchId is null)
        {
            // Losing capture, for example to another window or a modal dialog, ends the gesture
            // without firing a click.
            EndMicPointer(commitTap: false);
        }
    }

    private void OnMicTouchDown(object sender, TouchEventArgs e)
    {
        if (!_micVisible || _micActiveTouchId is not null)
        {
            return;
        }

        // Touch also synthesizes a mouse press. Suppress its paired PreviewMouseDown
        // so the drag and tap are tracked once, not both as independent pointers.
        _ignoreNextMicMouseDown = true;
        BeginMicPointer(e.GetTouchPoint(MicHost).Position, fromTouch: true);
        _micActiveTouchId = e.TouchDevice.Id;
        MicHost.CaptureTouch(e.TouchDevice);
        e.Handled = true;
    }

    private void OnMicTouchMove(object sender, TouchEventArgs e)
    {
        if (!_micPointerActive || _micActiveTouchId != e.TouchDevice.Id)
        {
            return;
        }

        TrackMicPointer(ScreenDeviceToDip(MicHost.PointToScreen(e.GetTouchPoint(MicHost).Position)));
        e.Handled = true;
    }

    private void OnMicTouchUp(object sender, TouchEventArgs e)
    {
        if (!_micPointerActive || _micActiveTouchId != e.TouchDevice.Id)
        {
            return;
        }

        try
        {
            MicHost.ReleaseTouchCapture(e.TouchDevice);
        }
        catch
        {
            // A lost touch capture has already released ownership.
        }

        EndMicPointer(commitTap: true);
        e.Handled = true;
    }

    private void OnMicLostTouchCapture(object sender, TouchEventArgs e)
    {
        if (_micPointerActive && _micActiveTouchId == e.TouchDevice.Id)
        {
            EndMicPointer(commitTap: false);
        }
    }

    private void BeginMicPointer(Point grabInMic, bool fromTouch)
    {
        CancelMoveDemo();
        _micPointerActive = true;
        _micPointerPhase = MicOverlayPlacement.MicPointerPhase.Press;
        _micPressed = true;
        // The grab offset is the press point in window DIPs, so the window keeps the same spot
        // under the pointer while dragged.
        _micGrabOffset = MicHost.TranslatePoint(grabInMic, this);
        _micPointerStartDip = ScreenDeviceToDip(MicHost.PointToScreen(grabInMic));
        if (!fromTouch)
        {
            _micActiveTouchId = null;
        }
        UpdateMicVisuals();
    }

    private void TrackMicPointer(Point pointerDip)
    {
        var dragDelta = pointerDip - _micPointerStartDip;
        _micPointerPhase = MicOverlayPlacement.AdvanceMicPointerPhase(
            _micPointerPhase,
            dragDelta.X,
            dragDelta.Y,
            SystemParameters.MinimumHorizontalDragDistance,
            SystemParameters.MinimumVerticalDragDistance);
        // Until the helper promotes the gesture to Drag past the system drag thresholds, the
        // window does not move, so small jitters during a tap stay a tap.
        if (_micPointerPhase != MicOverlayPlacement.MicPointerPhase.Drag)
        {
            return;
        }

        var placed = MicOverlayPlacement.WindowTopLeftForPointer(
            pointerDip.X,
            pointerDip.Y,
            _micGrabOffset.X,
            _micGrabOffset.Y);
        Left = placed.Left;
        Top = placed.Top;
    }

    private void EndMicPointer(bool commitTap)
    {
        if (!_micPointerActive)
        {
            return;
        }

        // The phase is captured before the reset below, because both the drag and tap decisions
        // depend on it.
        var phase = _micPointerPhase;
        var dragged = phase == MicOverlayPlacement.MicPointerPhase.Drag;
        _micPointerActive = false;
        _micPointerPhase = MicOverlayPlacement.MicPointerPhase.Press;
        _micPressed = false;
        _micActiveTouchId = null;
        // Releasing capture raises LostMouseCapture, which re-enters this method;
        // _micPointerActive is already false by then, so the re-entry returns early.
        if (MicHost.IsMouseCaptured)
        {
            MicHost.ReleaseMouseCapture();
        }
        UpdateMicVisuals();

        // A drag commits the new position and never counts as a click.
        if (dragged)
        {
            PositionCommitted?.Invoke(PillAnchorLeft, Top);
        }
        else if (commitTap && MicOverlayPlacement.IsMicTapCommit(phase))
        {
            MicClicked?.Invoke();
        }
    }

    private Point ScreenDeviceToDip(Point screenDevice)
    {
        var source = PresentationSource.FromVisual(this);
        var transform = source?.CompositionTarget?.TransformFromDevice;
        return transform is null ? screenDevice : transform.Value.Transform(screenDevice);
    }

    private void UpdateMicVisuals()
    {
        // Brushes are null if this runs before InitializeComponent has finished.
        if (MicBackgroundBrush is null || MicIconBrush is null)
        {
            return;
        }

        var darkFill = Color.FromArgb(0xeb, 0x14, 0x24, 0x38);
        var hoverFill = Color.FromArgb(0xfa, 0x17, 0x3c, 0x58);
        var baseFill = _micVisualState switch
        {
            TrayState.Recording => Color.FromArgb(0xf2, 0x1b, 0x1e, 0x24),
            TrayState.Busy => Color.FromArgb(0xf2, 0x2a, 0x22, 0x14),
            _ => _micPressed ? hoverFill : darkFill,
        };
        var iconColor = _micVisualState switch
        {
            TrayState.Recording => Color.FromRgb(0xe8, 0x48, 0x48),
            TrayState.Busy => Color.FromRgb(0xf0, 0xb0, 0x40),
            _ => Color.FromRgb(0x9b, 0xd4, 0xff),
        };

        // Pressing an idle mic recolors it instantly for immediate feedback; all other changes
        // fade over 200 ms.
        var fillDuration = _micPressed && _micVisualState == TrayState.Idle
            ? TimeSpan.Zero
            : TimeSpan.FromMilliseconds(200);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        MicBackgroundBrush.BeginAnimation(SolidColorBrush.ColorProperty,
            new ColorAnimation(baseFill, fillDuration) { EasingFunction = ease });
        MicIconBrush.BeginAnimation(SolidColorBrush.ColorProperty,
            new ColorAnimation(iconColor, fillDuration) { EasingFunction = ease });
        if (_micVisualState == TrayState.Recording)
        {
            MicPulseRingBrush.Color = Color.FromRgb(0xe8, 0x48, 0x48);
        }

        if (_micPressed && _micVisualState == TrayState.Idle)
        {
            // Scales to 95% around (25,25), the center of the 50×50 button.
            var press = new ScaleTransform(0.95, 0.95, 25.0, 25.0);
            MicButtonBackground.RenderTransform = press;
            MicIcon.RenderTransform = press;
        }
        else
        {
            MicButtonBackground.RenderTransform = null;
            MicIcon.RenderTransform = null;
        }
    }

    /// <summary>
    /// Center the overlay horizontally near the bottom of the primary work area.
    /// </summary>
    public void PlaceBottomCenter()
    {
        CancelMoveDemo();
        var work = SystemParameters.WorkArea;
        var size = CurrentSize();
        Left = Math.Round(work.Left + ((work.Width - size.width) / 2.0));
        Top = Math.Round(work.Bottom - size.height - DefaultBottomMargin);
    }

    /// <summary>
    /// Use a previously saved <paramref name="x"/>/<paramref name="y"/> position if,
    /// and only if, it still has a visible margin of the widget on some monitor's
    /// work area (so a multi-monitor setup that unplugged one doesn't strand the
    /// widget off-screen). Otherwise fall back to the default bottom-center-of-
    /// primary-monitor spot. Returns true if the saved position was used,
    /// false if it fell back to the default.
    /// </summary>
    public bool PlaceSavedOrDefault(double x, double y)
    {
        if (IsMeaningfullyOnScreen(x, y))
        {
            PlaceAt(x, y);
            return true;
        }
        PlaceBottomCenter();
        return false;
    }

    public bool IsMeaningfullyOnScreen(double left, double top)
    {
        var areas = AllWorkAreasInDips();
        if (areas.Count == 0)
        {
            // If monitors cannot be enumerated, the saved spot is accepted rather than moved.
            return true; // can't check => don't second-guess the saved spot
        }
        var size = CurrentSize();
        var width = size.width;
        var height = size.height;
        // The saved x is a pill anchor, not a window left, so it is converted with the current mic
        // and pill layout before testing.
        var logicalLeft = MicOverlayPlacement.WindowLeftFromPillAnchor(
            left,
            _micVisible,
            _pillVisible);
        var rect = new Rect(logicalLeft, top, width, height);
        foreach (var work in areas)
        {
            var overlap = Rect.Intersect(rect, work);
            if (!overlap.IsEmpty
                && overlap.Width >= Math.Min(MinVisibleWidth, width)
                && overlap.Height >= Math.Min(MinVisibleHeight, height))
            {
                return true;
            }
        }
        return false;
    }

    private (double width, double height) CurrentSize()
    {
        // Falls back to the rendered size, then to the XAML defaults of 168 by 58, for when Width
        // or Height is unset or zero.
        var w = (!double.IsNaN(Width) && Width > 0) ? Width
            : (ActualWidth > 0 ? ActualWidth : IdleWindowWidth);
        var h = (!double.IsNaN(Height) && Height > 0) ? Height
            : (ActualHeight > 0 ? ActualHeight : 58.0);
        return (w, h);
    }

    private List<Rect> AllWorkAreasInDips()
    {
        var result = new List<Rect>();
        try
        {
            Matrix toDips;
            var source2 = PresentationSource.FromVisual(this);
            if (source2?.CompositionTarget is { } c)
            {
                toDips = c.TransformFromDevice;
            }
            else
            {
                // Fallback when there is no presentation source yet: derive the
                // scale from the primary screen's physical vs. logical size.
                var bounds = Forms.Screen.PrimaryScreen?.Bounds;
                // Example: a 2880 px wide primary screen reported as 1920 DIP gives a scale of
                // 1.5, so device pixels are divided by 1.5.
                double scaleX = bounds is { Width: > 0 } b && SystemParameters.PrimaryScreenWidth > 0
                    ? b.Width / SystemParameters.PrimaryScreenWidth : 1.0;
                double scaleY = bounds is { Height: > 0 } h && SystemParameters.PrimaryScreenHeight > 0
                    ? h.Height / SystemParameters.PrimaryScreenHeight : 1.0;
                toDips = new Matrix(1.0 / scaleX, 0, 0, 1.0 / scaleY, 0, 0);
            }

            // WorkingArea already excludes the Windows taskbar.
            foreach (var screen in Forms.Screen.AllScreens)
            {
                var wa = screen.WorkingArea;
                var topLeft = toDips.Transform(new Point(wa.Left, wa.Top));
                var bottomRight = toDips.Transform(new Point(wa.Right, wa.Bottom));
                result.Add(new Rect(topLeft, bottomRight));
            }
        }
        catch
        {
            // Fall through: empty list => IsMeaningfullyOnScreen() trusts
            // the saved position without verification in this rare scenario.
            result.Clear();
        }
        return result;
    }

    private void OnRender(object? sender, EventArgs e)
    {
        var now = ((RenderingEventArgs)e).RenderingTime;
        // The first frame has no previous time, so it assumes one 60 Hz frame.
        var dt = (_lastRenderTime is { } last ? now - last : TimeSpan.FromMilliseconds(16)).TotalSeconds;
        _lastRenderTime = now;
        // Clamps stalls, such as a paused render loop or a dragged window, and non-positive deltas
        // to one frame, so eased values do not jump in a single step.
        if (dt <= 0 || dt > 0.25)
        {
            dt = 0.016;
        }
        if (_micVisible && _micVisualState == global::VoiceInput.Windows.TrayState.Recording)
        {
            _micPulsePhase += dt * 2.0;
            // Pulses once per second (the phase advances 2 per second and is multiplied by π); the
            // ring's opacity runs from 0.30 to 0.70 and its scale from 1.0 to 1.15.
            var recordingPulse = 0.5 + (0.5 * Math.Sin(_micPulsePhase * Math.PI));
            MicPulseRing.Opacity = 0.30 + (0.40 * recordingPulse);
            var pulseScale = 1.0 + (0.15 * recordingPulse);
            // Scaling is centered at (22,22), the middle of the 44×44 ring.
            MicPulseRing.RenderTransform = new ScaleTransform(
                pulseScale,
                pulseScale,
                22.0,
                22.0);
        }
        else if (MicPulseRing is not null)
        {
            MicPulseRing.Opacity = 0;
            _micPulsePhase = 0;
        }

        float fresh;
        long lastTick;
        lock (_levelLock)
        {
            fresh = _latestLevel;
            lastTick = _lastLevelTick;
        }

        // Treat the level as live only while recording and recently refreshed.
        var levelTarget = Environment.TickCount64 - lastTick < 250 && _state == TrayState.Recording ? fresh : 0f;

        // Smooth the level toward the latest reading.
        _levelSmooth += (levelTarget - _levelSmooth) * (1.0 - Math.Exp(-dt * 20.0));

        // Animate the colors independently from the level: hover adds a
        // wakeup without changing state.
        var hoverTarget = _isPointerOver ? 1.0 : 0.0;
        var hoverEase = 1.0 - Math.Exp(-dt * 13.0);
        _hoverAmount += (hoverTarget - _hoverAmount) * hoverEase;
        var speed = _state switch
        {
            TrayState.Recording => 3.4,  // keeps the wave in motion
            TrayState.Busy => 2.4,       // calm holding pattern
            _ => 0.0,                    // frozen at rest
        };

        var barTarget = _state switch
        {
            TrayState.Recording => RecordingColor,
            TrayState.Busy => BusyColor,
            _ => IdleColor,
        };
        var pillTarget = _state switch
        {
            TrayState.Recording => ActivePill,
            TrayState.Busy => BusyPill,
            _ => IdlePill,
        };
        // Hover tints the target pill color rather than the current one, so hovering still passes
        // through the same color easing.
        var pillColor = Lerp(pillTarget, HoverPill, _hoverAmount);

        // The boost starts at 1 on each state change and decays by about e^-5 per second, briefly
        // raising the color ease rate from 8 toward 30 so state colors switch quickly and then
        // settle.
        _transitionBoost *= Math.Exp(-dt * 5.0);
        var colorEase = 1.0 - Math.Exp(-dt * (8.0 + (_transitionBoost * 22.0)));
        _barCurrent = Lerp(_barCurrent, barTarget, colorEase);
        _pillCurrent = Lerp(_pillCurrent, pillColor, colorEase);
        _barBrush.Color = _barCurrent;
        PillBrush.Color = _pillCurrent;

        SettingsGlyph.Opacity = _hoverAmount;
        TimerText.Opacity = (1.0 - _hoverAmount) * (_state == TrayState.Idle ? 0.62 : 0.90);
        StatusLabel.Opacity = 0.94;
        UpdateTimerText();
        UpdateBusyDots();
        if (_state == TrayState.Recording)
        {
            // Pulse the red dot while recording.
            RecDot.Opacity = 0.55 + 0.45 * (0.5 + 0.5 * Math.Sin(_phase * 6));
        }

        _phase += dt * speed;
        // The phase is wrapped at 2π so it stays small during long idle periods; one full breath
        // takes IdlePulsePeriodSeconds.
        _idlePulsePhase = (_idlePulsePhase + dt * (2.0 * Math.PI / IdlePulsePeriodSeconds)) % (2.0 * Math.PI);
        // Runs from 0 to 1 and back, starting at 0, so the idle opacity breathes between 0.42 and
        // 0.56.
        var idlePulseRaw = 0.5 - (0.5 * Math.Cos(_idlePulsePhase));
        var idleRestingOpacity = 0.42 + (idlePulseRaw * 0.14);
        // Hover lifts idle bars toward 0.84 opacity; any active state draws them fully opaque.
        var barsOpacityTarget = _state == TrayState.Idle
            ? idleRestingOpacity + (_hoverAmount * (0.84 - idleRestingOpacity))
            : 1.0;
        _barOpacity += (barsOpacityTarget - _barOpacity) * colorEase;
        // Idle pulse glow: a gentle presence pass only.
        var idlePlateYIntensity = 0.08 + (idlePulseRaw * 0.08);
        WaveformGlow.Opacity = _state == TrayState.Idle
            ? idlePlateYIntensity + (_hoverAmount * (0.2 - idlePlateYIntensity))
            : 0.0;

        var canvasWidth = BarCanvas.ActualWidth;
        var canvasHeight = BarCanvas.ActualHeight;
        // Before layout, or while the canvas is collapsed during Busy, there is nowhere to draw
        // bars, so the height update is skipped; color and opacity easing above still run.
        if (canvasWidth < 10 || canvasHeight < 10)
        {
            return;
        }

        for (var i = 0; i < BarCount; i++)
        {
            // Symmetric envelope plus a per-bar phase offset so adjacent bars
            // do not rise and fall together.
            var n = i / (double)(BarCount - 1);
            var shape = 0.3 + (ActiveWaveWidthFraction
                * Math.Pow(Math.Sin(Math.PI * n), BarSpacing));
            double target = _state switch
            {
                // Height scales with the smoothed speech level and is
                // clamped to the usable canvas height.
                TrayState.Recording => MinBarHeight + ((canvasHeight - MinBarHeight) * shape * Math.Min(1.0, _levelSmooth * 1.7)
                    * (0.88 + (0.24 * Math.Sin((_phase * 2.0) + (i * 0.85))))), // subtle bar-to-bar motion on top
                TrayState.Busy => MinBarHeight,
                _ => MinBarHeight,
            };

            // Per-bar inertia.
            var barEase = 1.0 - Math.Exp(-dt * 16.0);
            _heights[i] += (target - _heights[i]) * barEase;

            var h = Math.Max(MinBarHeight, _heights[i]);
            var bar = _bars[i];
            bar.Height = h;
            bar.Opacity = _barOpacity;
            // Bars are vertically centered, so they grow up and down from the canvas midline.
            Canvas.SetTop(bar, (canvasHeight - h) / 2.0);
        }
    }

    private void UpdateBusyDots()
    {
        if (_state != TrayState.Busy)
        {
            return;
        }
        PulseDot(BusyDot0, 0.0);
        // Offsets about 2.1 rad apart, roughly a third of a cycle, make the three dots rise in
        // turn.
        PulseDot(BusyDot1, 2.1);
        PulseDot(BusyDot2, 4.2);
    }

    private void PulseDot(Ellipse dot, double offset)
    {
        // p runs from 0 to 1; each dot fades from 0.28 to full opacity and lifts up to 3.2 DIP at
        // its peak.
        var p = 0.5 + (0.5 * Math.Sin((_phase * 5.2) - offset));
        dot.Opacity = 0.28 + (0.72 * p);
        dot.RenderTransformOrigin = new Point(0.5, 0.5);
        dot.RenderTransform = new System.Windows.Media.TranslateTransform(0, -3.2 * p);
    }

    private void LayoutBars()
    {
        var width = BarCanvas.ActualWidth;
        if (width < 10)
        {
            return;
        }

        // Pixel-snap the side inset at the current monitor DPI so the wave
        // stays centered in the pill.
        var dpi = VisualTreeHelper.GetDpi(this);
        var waveFraction = _state == TrayState.Idle
            ? IdleWaveWidthFraction
            : ActiveWaveWidthFraction;
        // The canvas width is rounded to device pixels, the inset is halved and rounded again,
        // then converted back to DIPs, so both side insets land on whole device pixels. For
        // example, at 150% scale on a 100 DIP canvas with fraction 0.8, the result is 150 px wide,
        // the inset 15 px, and side = 10 DIP.
        var sideDevice = Math.Round(Math.Round(width * dpi.DpiScaleX) * (1.0 - waveFraction) / 2.0);
        var side = sideDevice / dpi.DpiScaleX;
        var waveWidth = Math.Max(0.0, width - (2.0 * side));
        // The gap scales with the wave's share of the canvas, so a narrower wave also has tighter
        // gaps.
        var pitch = BarSpacing * waveWidth / width;
        var barWidth = Math.Max(
            1.0,
            (waveWidth - ((BarCount - 1) * pitch)) / BarCount);
        for (var i = 0; i < BarCount; i++)
        {
            var bar = _bars[i];
            bar.Width = barWidth;
            // Radius equals half the width, so each bar has fully rounded ends.
            bar.RadiusX = barWidth / 2.0;
            bar.RadiusY = barWidth / 2.0;
            Canvas.SetLeft(bar, side + (i * (barWidth + pitch)));
        }
    }

    private TimeSpan CurrentRecordingElapsed()
    {
        // A timestamp of zero means no live recording; the frozen value is returned instead.
        if (_recordingStartedTimestamp == 0)
        {
            return _recordingElapsed;
        }

        var elapsed = Stopwatch.GetElapsedTime(_recordingStartedTimestamp);
        // The displayed time stops at the session maximum even if the state is still Recording
        // past it.
        return elapsed > RecordingLimits.MaxSessionDuration
            ? RecordingLimits.MaxSessionDuration
            : elapsed;
    }

    private void UpdateTimerText()
    {
        var elapsed = _state == TrayState.Recording
            ? CurrentRecordingElapsed()
            : _recordingElapsed;
        // Truncates toward zero; for example, 125.9 s shows as 2:05.
        var seconds = Math.Max(0, (int)elapsed.TotalSeconds);
        if (seconds == _displayedElapsedSeconds)
        {
            return;
        }

        _displayedElapsedSeconds = seconds;
        var minutes = seconds / 60;
        var remainingSeconds = seconds % 60;
        TimerText.Text = $"{minutes}:{remainingSeconds:00}";
    }

    private static Color Lerp(Color a, Color b, double t)
    {
        // The progress value t is clamped so a large eased step can never overshoot and wrap a
        // byte channel.
        t = Math.Clamp(t, 0.0, 1.0);
        return Color.FromArgb(
            (byte)(a.A + (b.A - a.A) * t),
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));
    }

    // ----- native window behavior: an undecorated, non-activating tool
    // window kept topmost, re-asserted on foreground-window changes -----

    private void InitializeWindowBehavior()
    {
        _windowHandle = new WindowInteropHelper(this).Handle;
        var exStyle = GetWindowLongPtr(_windowHandle, GwlExStyle).ToInt64();
        // WS_EX_NOACTIVATE keeps clicks on the overlay from stealing focus from the app receiving
        // dictated text; WS_EX_TOOLWINDOW keeps it out of Alt+Tab.
        exStyle |= WsExNoActivate | WsExToolWindow;
        SetWindowLongPtr(_windowHandle, GwlExStyle, new IntPtr(exStyle));

        KeepAboveForegroundApp();

        // Hook with process and thread ids of zero listens to foreground changes across all
        // processes; out-of-context delivery posts the callback to this UI thread's message loop,
        // so it runs on the dispatcher thread.
        _foregroundHook = SetWinEventHook(
            EventSystemForeground,
            EventSystemForeground,
            IntPtr.Zero,
            _foregroundChanged,
            0,
            0,
            WineventOutOfContext);
    }

    private void OnForegroundWindowChanged(
        IntPtr hook, uint eventType, IntPtr hwnd,
        int objectId, int childId, uint eventThread, uint eventTime)
    {
        // Our own window becoming foreground is ignored, as is any event that arrives before the
        // handle exists.
        if (_windowHandle == IntPtr.Zero || hwnd == _windowHandle)
        {
            return;
        }
        ReassertTopmostAfterFocusChange();
    }

    private void KeepAboveForegroundApp()
    {
        if (_windowHandle == IntPtr.Zero)
        {
            return;
        }

        // Only z-order changes here: size, position and activation are left alone, and
        // SwpShowWindow is added only while visible so a hidden overlay is never shown by this
        // call.
        SetWindowPos(
            _windowHandle,
            HwndTopmost,
            0, 0, 0, 0,
            SwpNoSize | SwpNoMove | SwpNoActivate | (IsVisible ? SwpShowWindow : 0));
    }
}
