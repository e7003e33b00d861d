namespace VoiceInput.Core;

/// <summary>
/// Geometry of the floating shell (OverlayWindow.xaml): an optional 50 DIP mic button on the left
/// and the pill column beside it, 168 DIP wide idle and 214 DIP expanded. The saved position is the
/// pill anchor, the left edge of the pill column, so the pill stays put when the mic or the pill
/// is shown or hidden, and the mic stays put when the pill hides.
/// </summary>
public static class MicOverlayPlacement
{
    public const double MicSize = 50.0;
    public const double IdlePillColumnWidth = 168.0;
    public const double ExpandedPillColumnWidth = 214.0;
    /// <summary>The pill column: 8 DIP top margin, 34 DIP pill, room below for its shadow.</summary>
    public const double PillShellHeight = 58.0;
    /// <summary>
    /// The pill column pads the pill by 12 DIP each side when idle; pulling the column 8 DIP over
    /// the mic leaves a 4 DIP gap between the mic and the pill.
    /// </summary>
    public const double MicPillOverlap = 8.0;
    /// <summary>Gap between a separate mic button window and the overlay's left edge.</summary>
    public const double MicOverlayGap = 8.0;

    /// <summary>A press becomes a drag once it has moved past the system drag distance.</summary>
    public enum MicPointerPhase
    {
        Press,
        Drag,
    }

    /// <summary>
    /// Examples: mic and idle pill 50 - 8 + 168 = 210; mic alone 50; expanded pill alone 214;
    /// nothing shown 0.
    /// </summary>
    public static double ShellWidth(bool micVisible, bool pillVisible, bool expanded)
    {
        var width = 0.0;
        if (micVisible)
            width += MicSize;
        if (pillVisible)
            width += (expanded ? ExpandedPillColumnWidth : IdlePillColumnWidth)
                     + PillOverlapMargin(micVisible, pillVisible);
        return width;
    }

    public static double ShellHeight(bool micVisible, bool pillVisible)
        => pillVisible ? PillShellHeight : micVisible ? MicSize : 0.0;

    /// <summary>Left margin of the pill column: -8 when it sits beside the mic, else 0.</summary>
    public static double PillOverlapMargin(bool micVisible, bool pillVisible)
        => micVisible && pillVisible ? -MicPillOverlap : 0.0;

    /// <summary>
    /// With the mic shown the pill column starts 50 - 8 = 42 DIP right of the window's left edge,
    /// whether or not the pill is shown, so an anchor of 500 puts the window at 458.
    /// </summary>
    public static double WindowLeftFromPillAnchor(double anchorLeft, bool micVisible, bool pillVisible)
        => anchorLeft - AnchorOffset(micVisible);

    public static double PillAnchorFromWindowLeft(double windowLeft, bool micVisible, bool pillVisible)
        => windowLeft + AnchorOffset(micVisible);

    public static bool FloatingShellShouldBeVisible(bool micVisible, bool pillVisible)
        => micVisible || pillVisible;

    /// <summary>Like WPF's own drag start: a move beyond either system distance.</summary>
    public static bool ExceedsDragThreshold(double deltaX, double deltaY, double minHorizontal, double minVertical)
        => Math.Abs(deltaX) > minHorizontal || Math.Abs(deltaY) > minVertical;

    /// <summary>A press turns into a drag past the threshold; a drag never turns back.</summary>
    public static MicPointerPhase AdvanceMicPointerPhase(
        MicPointerPhase phase,
        double deltaX,
        double deltaY,
        double minHorizontal,
        double minVertical)
        => phase == MicPointerPhase.Drag || ExceedsDragThreshold(deltaX, deltaY, minHorizontal, minVertical)
            ? MicPointerPhase.Drag
            : MicPointerPhase.Press;

    /// <summary>Only a press that never became a drag is a click.</summary>
    public static bool IsMicTapCommit(MicPointerPhase phase) => phase == MicPointerPhase.Press;

    /// <summary>Keeps the grabbed point under the pointer: pointer (300, 200), grab (10, 20) gives (290, 180).</summary>
    public static (double Left, double Top) WindowTopLeftForPointer(
        double pointerX,
        double pointerY,
        double grabOffsetX,
        double grabOffsetY)
        => (pointerX - grabOffsetX, pointerY - grabOffsetY);

    /// <summary>
    /// The separate mic button sits left of the overlay, centred on it vertically: overlay at
    /// (400, 300), 58 high, and a 50 by 50 button give (342, 304).
    /// </summary>
    public static (double Left, double Top) MicFromOverlay(
        double overlayLeft,
        double overlayTop,
        double overlayHeight,
        double width,
        double height)
        => (overlayLeft - width - MicOverlayGap, overlayTop + (overlayHeight - height) / 2.0);

    /// <summary>
    /// The Live caption lines up with the pill's left edge, kept <paramref name="margin"/> inside
    /// the work area; in an area narrower than the caption it starts at the left margin.
    /// </summary>
    public static double LiveCaptionLeft(
        double overlayLeft,
        double width,
        double areaLeft,
        double areaRight,
        double margin)
    {
        var min = areaLeft + margin;
        var max = areaRight - width - margin;
        return max < min ? min : Math.Clamp(overlayLeft, min, max);
    }

    private static double AnchorOffset(bool micVisible)
        => micVisible ? MicSize - MicPillOverlap : 0.0;
}
