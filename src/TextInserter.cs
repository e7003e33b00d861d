using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Automation;
using VoiceInput.Core;

namespace VoiceInput.Windows;

/// <summary>
/// Types text and single keys into whatever window has the keyboard focus, through SendInput, so
/// the target program sees ordinary key events and no clipboard is touched.
/// </summary>
internal static class TextInserter
{
    private const uint InputKeyboard = 1;
    private const uint KeyEventKeyUp = 0x0002;
    private const uint KeyEventUnicode = 0x0004;
    private const ushort VkReturn = 0x0D;
    private const ushort VkShift = 0x10;
    private const ushort VkEscape = 0x1B;

    /// <summary>
    /// Characters sent in one SendInput call before a short pause. Chat boxes and games drop keys
    /// when hundreds arrive at once; 32 characters with 5 ms between them types a 300-character
    /// transcript in about 50 ms of pauses.
    /// </summary>
    private const int CharactersPerBatch = 32;
    private const int BatchPauseMs = 5;

    /// <summary>
    /// Class names (compared case-insensitively, by prefix, so "RICHEDIT50W" counts) of controls
    /// that take text when the caret check misses them: consoles and Windows Terminal draw their
    /// own cursor instead of a Win32 caret.
    /// </summary>
    private static readonly string[] EditableClassPrefixes =
        ["Edit", "RichEdit", "Scintilla", "ConsoleWindowClass", "CASCADIA_HOSTING_WINDOW_CLASS"];

    /// <summary>
    /// Types the text as Unicode key events. Every mode types: Typing (also named Type) is the only
    /// mode the settings keep, so the mode is taken for the callers' sake and not read. A line
    /// break becomes Shift+Enter, which starts a new line in editors and chat boxes alike, where a
    /// plain Enter would send the message before the text is complete.
    /// </summary>
    public static async Task InsertAsync(string text, InsertMode mode)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
        var batch = new List<Input>(CharactersPerBatch * 2);
        var characters = 0;
        foreach (var ch in normalized)
        {
            if (ch == '\n')
            {
                batch.Add(Key(VkShift, keyUp: false));
                batch.Add(Key(VkReturn, keyUp: false));
                batch.Add(Key(VkReturn, keyUp: true));
                batch.Add(Key(VkShift, keyUp: true));
            }
            else
            {
                // A character outside the BMP arrives as two UTF-16 units; each is sent as its own
                // Unicode event and the target joins the surrogate pair.
                batch.Add(Unicode(ch, keyUp: false));
                batch.Add(Unicode(ch, keyUp: true));
            }

            characters++;
            if (characters % CharactersPerBatch == 0)
            {
                Send(batch);
                batch.Clear();
                await Task.Delay(BatchPauseMs);
            }
        }

        if (batch.Count > 0)
        {
            Send(batch);
        }
    }

    public static void SendEnterKey() => SendKeyPress(VkReturn);

    public static void SendEscapeKey() => SendKeyPress(VkEscape);

    /// <summary>
    /// True when the focused element of the foreground window takes text. Three signs, cheapest
    /// first: the GUI thread shows a caret, the focused control is a known edit class, or UI
    /// Automation reports an editable focused element (browsers and Electron apps show no Win32
    /// caret). When false the caller shows the result window instead of typing into nothing.
    /// </summary>
    public static bool HasEditableTextFocus()
    {
        var foreground = GetForegroundWindow();
        if (foreground == 0)
        {
            return false;
        }

        var threadId = GetWindowThreadProcessId(foreground, out var processId);
        var info = new GuiThreadInfo { Size = Marshal.SizeOf<GuiThreadInfo>() };
        if (GetGUIThreadInfo(threadId, ref info))
        {
            if (info.Caret != 0)
            {
                return true;
            }

            var focus = info.Focus != 0 ? info.Focus : foreground;
            var className = new StringBuilder(256);
            if (GetClassName(focus, className, className.Capacity) > 0)
            {
                var name = className.ToString();
                if (EditableClassPrefixes.Any(prefix => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }
        }

        // UI Automation asked from this process about one of its own windows waits on the very
        // thread that is asking, so our own windows are judged by caret and class alone.
        if (processId == (uint)Environment.ProcessId)
        {
            return false;
        }

        // Run off the UI thread with a time limit: a hung target would otherwise freeze dictation.
        // The limit stays under the low-level keyboard hook's timeout (about 300 ms), because the
        // hotkey hook runs on this thread and Windows drops a hook that keeps timing out.
        var query = Task.Run(IsFocusedElementEditable);
        return query.Wait(TimeSpan.FromMilliseconds(250)) && query.Result;
    }

    private static bool IsFocusedElementEditable()
    {
        try
        {
            var element = AutomationElement.FocusedElement;
            if (element == null)
            {
                return false;
            }

            // A value that can be set is the surest sign; a page or document that is only read
            // also reports ControlType.Document, so Document alone is not enough.
            if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern))
            {
                return !((ValuePattern)pattern).Current.IsReadOnly;
            }

            return element.Current.ControlType == ControlType.Edit;
        }
        catch (Exception)
        {
            // The element can vanish between the calls (ElementNotAvailableException) or its
            // provider can fail; either way there is no field to type into.
            return false;
        }
    }

    private static void SendKeyPress(ushort virtualKey)
    {
        Send([Key(virtualKey, keyUp: false), Key(virtualKey, keyUp: true)]);
    }

    private static void Send(List<Input> inputs)
    {
        var array = inputs.ToArray();
        var sent = SendInput((uint)array.Length, array, Marshal.SizeOf<Input>());
        // Fewer events than asked means input was blocked, e.g. by UIPI when the target runs
        // elevated; the caller logs the exception.
        if (sent != array.Length)
        {
            throw new InvalidOperationException(
                $"SendInput sent {sent} of {array.Length} key events (error {Marshal.GetLastWin32Error()}).");
        }
    }

    /// <summary>
    /// The scan code goes with the virtual key because games such as World of Warcraft read scan
    /// codes and ignore a key event without one.
    /// </summary>
    private static Input Key(ushort virtualKey, bool keyUp) => new()
    {
        Type = InputKeyboard,
        Data = new InputData
        {
            Keyboard = new KeyboardInput
            {
                VirtualKey = virtualKey,
                ScanCode = (ushort)MapVirtualKey(virtualKey, 0),
                Flags = keyUp ? KeyEventKeyUp : 0,
            },
        },
    };

    private static Input Unicode(char ch, bool keyUp) => new()
    {
        Type = InputKeyboard,
        Data = new InputData
        {
            Keyboard = new KeyboardInput
            {
                ScanCode = ch,
                Flags = KeyEventUnicode | (keyUp ? KeyEventKeyUp : 0),
            },
        },
    };

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputData Data;
    }

    /// <summary>
    /// The mouse member is the largest of the union, so it sets the size SendInput checks against
    /// cbSize even though only keyboard events are sent.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct InputData
    {
        [FieldOffset(0)]
        public MouseInput Mouse;
        [FieldOffset(0)]
        public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int Dx;
        public int Dy;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct GuiThreadInfo
    {
        public int Size;
        public uint Flags;
        public nint Active;
        public nint Focus;
        public nint Capture;
        public nint MenuOwner;
        public nint MoveSize;
        public nint Caret;
        public int CaretLeft;
        public int CaretTop;
        public int CaretRight;
        public int CaretBottom;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint code, uint mapType);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetGUIThreadInfo(uint threadId, ref GuiThreadInfo info);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hWnd, StringBuilder className, int maxCount);
}
