using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace VoiceInput.Windows;

/// <summary>
/// Direct XInput polling as a fallback when Windows.Gaming.Input doesn't
/// surface Xbox/PowerA/third-party controllers. XInput is the wire protocol
/// most non-Sony controllers speak — including PowerA wireless adapter
/// controllers that show up as plain XInput devices, no Steam Input or vendor
/// software required.
///
/// Loads xinput1_4.dll first (Windows 8+) and falls back to xinput9_1_0.dll
/// (Windows 7) if that's missing. P/Invoke is hand-written rather than going
/// through SharpDX/Vortice to keep the dependency footprint small.
/// </summary>
internal static class XInputReader
{
    /// <summary>
    /// Synthetic indices for buttons we want to listen on, even though they're
    /// triggers (analog 0–255) in the XInput spec. Treated as digital past a
    /// 30 dead-zone, which is the same threshold Xbox itself uses for trigger
    /// "press" detection.
    /// </summary>
    public const int IndexDpadUp = 0;
    /// <summary>
    /// Indices double as positions in the caller's bool array, so ButtonCount must stay one past
    /// the highest index; 10 and 11 are never written and stay false.
    /// </summary>
    public const int IndexDpadDown = 1;
    public const int IndexDpadLeft = 2;
    public const int IndexDpadRight = 3;
    public const int IndexStart = 4;
    public const int IndexBack = 5;
    public const int IndexLeftThumb = 6;
    public const int IndexRightThumb = 7;
    public const int IndexLB = 8;
    public const int IndexRB = 9;
    public const int IndexA = 12;
    public const int IndexB = 13;
    public const int IndexX = 14;
    public const int IndexY = 15;
    public const int IndexLT = 16;
    public const int IndexRT = 17;
    public const int ButtonCount = 18;

    /// <summary>
    /// Compared with &gt;=, so a trigger reading of exactly 30 already counts as pressed.
    /// </summary>
    private const byte TriggerThreshold = 30;

    private const ushort MaskDpadUp       = 0x0001;
    private const ushort MaskDpadDown     = 0x0002;
    private const ushort MaskDpadLeft     = 0x0004;
    private const ushort MaskDpadRight    = 0x0008;
    private const ushort MaskStart        = 0x0010;
    private const ushort MaskBack         = 0x0020;
    private const ushort MaskLeftThumb    = 0x0040;
    private const ushort MaskRightThumb   = 0x0080;
    private const ushort MaskLB           = 0x0100;
    private const ushort MaskRB           = 0x0200;
    /// <summary>
    /// The mask bits skip 0x0400 and 0x0800 just as the indices skip 10 and 11, so each face button
    /// keeps the same offset from its bit position.
    /// </summary>
    private const ushort MaskA            = 0x1000;
    private const ushort MaskB            = 0x2000;
    private const ushort MaskX            = 0x4000;
    private const ushort MaskY            = 0x8000;

    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    private static extern uint XInputGetState14(uint dwUserIndex, out XINPUT_STATE pState);

    [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")]
    private static extern uint XInputGetState910(uint dwUserIndex, out XINPUT_STATE pState);

    /// <summary>
    /// Pack = 1 with these exact field types gives a 12-byte gamepad and a 16-byte state;
    /// reordering or retyping any field breaks the native layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct XINPUT_GAMEPAD
    {
        public ushort wButtons;
        public byte bLeftTrigger;
        public byte bRightTrigger;
        public short sThumbLX;
        public short sThumbLY;
        public short sThumbRX;
        public short sThumbRY;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct XINPUT_STATE
    {
        public uint dwPacketNumber;
        public XINPUT_GAMEPAD Gamepad;
    }

    /// <summary>
    /// Reads the current pressed-state of a controller. Returns false if the
    /// controller is disconnected or XInput is unavailable on this machine.
    /// </summary>
    public static bool TryGetButtons(uint userIndex, bool[] destination)
    {
        if (destination.Length < ButtonCount)
        {
            throw new ArgumentException("destination too small", nameof(destination));
        }

        // Clearing first means a failed read leaves every slot released rather than holding stale
        // presses from the previous poll.
        for (var i = 0; i < ButtonCount; i++) destination[i] = false;
        // A disconnected or unavailable controller returns false with an all-false array, so
        // callers can treat both as no input.
        if (!TryGetState(userIndex, out var state)) return false;

        var mask = state.Gamepad.wButtons;

        destination[IndexDpadUp]    = (mask & MaskDpadUp)    != 0;
        destination[IndexDpadDown]  = (mask & MaskDpadDown)  != 0;
        destination[IndexDpadLeft]  = (mask & MaskDpadLeft)  != 0;
        destination[IndexDpadRight] = (mask & MaskDpadRight) != 0;
        destination[IndexStart]     = (mask & MaskStart)     != 0;
        destination[IndexBack]      = (mask & MaskBack)      != 0;
        destination[IndexLeftThumb] = (mask & MaskLeftThumb) != 0;
        destination[IndexRightThumb]= (mask & MaskRightThumb)!= 0;
        destination[IndexLB]        = (mask & MaskLB)        != 0;
        destination[IndexRB]        = (mask & MaskRB)        != 0;
        destination[IndexA]         = (mask & MaskA)         != 0;
        destination[IndexB]         = (mask & MaskB)         != 0;
        destination[IndexX]         = (mask & MaskX)         != 0;
        destination[IndexY]         = (mask & MaskY)         != 0;

        // Triggers are analog (0–255) — treat past the standard "press"
        // threshold as a digital press so users can bind to LT/RT alongside
        // the digital face buttons.
        destination[IndexLT] = state.Gamepad.bLeftTrigger  >= TriggerThreshold;
        destination[IndexRT] = state.Gamepad.bRightTrigger >= TriggerThreshold;
        return true;
    }

    public static bool IsConnected(uint userIndex)
    {
        return TryGetState(userIndex, out _);
    }

    public static IReadOnlyList<uint> ListConnectedUsers()
    {
        var users = new List<uint>();
        // XInput exposes only user slots 0 to 3, so four probes cover every controller it can
        // report.
        for (uint i = 0; i < 4; i++) if (IsConnected(i)) users.Add(i);
        return users;
    }

    public static string LabelForIndex(int index)
    {
        return index switch
        {
            IndexDpadUp    => "D-pad Up",
            IndexDpadDown  => "D-pad Down",
            IndexDpadLeft  => "D-pad Left",
            IndexDpadRight => "D-pad Right",
            IndexStart     => "Start",
            IndexBack      => "Back",
            IndexLeftThumb => "Left Stick",
            IndexRightThumb=> "Right Stick",
            IndexLB        => "LB",
            IndexRB        => "RB",
            IndexA         => "A",
            IndexB         => "B",
            IndexX         => "X",
            IndexY         => "Y",
            IndexLT        => "LT",
            IndexRT        => "RT",
            _              => "Button " + index,
        };
    }

    private static bool TryGetState(uint userIndex, out XINPUT_STATE state)
    {
        try
        {
            // Only a zero result means the state was read; any nonzero code is reported as not
            // connected.
            return XInputGetState14(userIndex, out state) == 0;
        }
        catch (DllNotFoundException)
        {
            try
            {
                return XInputGetState910(userIndex, out state) == 0;
            }
            catch (DllNotFoundException)
            {
                state = default;
                return false;
            }
        }
        catch
        {
            state = default;
            return false;
        }
    }
}
