using VoiceInput.Core;

namespace VoiceInput.Windows;

/// <summary>
/// Opens the practice tour and tells TrayContext about it: Active is the open guide (TrayContext
/// asks it which recording may start and hands it the transcript), OverlayHost parks the overlay
/// in the guide when it opens, and OverlayCelebrate lets the overlay go at the last step.
/// </summary>
internal static class ShortcutGuideForm
{
    public static PracticeGuideWindow? Active { get; private set; }

    public static Action<PracticeGuideWindow>? OverlayHost { get; set; }

    public static Action<PracticeGuideWindow>? OverlayCelebrate { get; set; }

    /// <summary>
    /// Opens the guide, or brings an open one to the front. False when the window cannot be
    /// made, so the caller keeps the first-use hint instead.
    /// </summary>
    public static bool ShowForHotkey(HotkeyBinding dictate, HotkeyBinding translate)
    {
        if (Active != null)
        {
            Active.Activate();
            return true;
        }

        PracticeGuideWindow window;
        try
        {
            window = new PracticeGuideWindow(dictate, translate);
            // Closing ends the tour: from then on recordings are ordinary ones again. It is cleared
            // on Closing, ahead of TrayContext's handler, which asks whether a guide is still open.
            window.Closing += (_, _) =>
            {
                if (Active == window)
                {
                    Active = null;
                }
            };
            Active = window;
            window.Show();
        }
        catch (Exception ex)
        {
            Active = null;
            AppErrorLog.Write("PracticeGuide", ex);
            return false;
        }

        OverlayHost?.Invoke(window);
        return true;
    }
}
