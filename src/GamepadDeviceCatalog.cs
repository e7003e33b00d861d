/*
 * Builds the hardware list of connected game controllers by merging three sources: XInput user
 * slots, HID devices matched as Nintendo pads, and Windows.Gaming.Input raw game controllers, the
 * last only when no XInput pad is present. Every entry is a GamepadDeviceInfo whose Id prefix
 * ("xinput:", "hid:", "raw:") names its source, and one shared case-insensitive set drops any id
 * already added. The HID and raw passes run on worker tasks with wall-clock caps, so a slow or
 * failing device stack gives a shorter list rather than a hang. Labels come from a vendor/product
 * table, Windows display names and text heuristics, and the finished list is sorted by label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HidSharp;
using VoiceInput.Core;

namespace VoiceInput.Windows;

/// <summary>Connected gamepads for the settings hardware list.</summary>
internal static class GamepadDeviceCatalog
{
    /// <summary>
    /// Compared against ids read from HID devices and parsed from instance paths; the two Joy-Con
    /// product ids are the only ones whose label depends on a probed side.
    /// </summary>
    private const int XboxVendorId = 0x045E;
    private const int NintendoVendorId = 0x057E;
    private const int JoyConLeftPid = 0x2006;
    private const int JoyConRightPid = 0x2007;
    private const int ProControllerPid = 0x2009;

    /// <summary>
    /// Captures two four-digit hex groups after "VID" and "PID", each optionally followed by "_" or
    /// "&amp;"; for "HID\VID_1234&amp;PID_ABCD" group 1 is "1234" and group 2 is "ABCD". The lazy
    /// gap allows other text between them.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex VidPidRegex =
        new(@"VID[_&]?([0-9A-Fa-f]{4}).*?PID[_&]?([0-9A-Fa-f]{4})", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Returns a fresh list on each call; failures inside the HID and raw passes are swallowed, so
    /// those passes can only shorten the result.
    /// </summary>
    public static IReadOnlyList<GamepadDeviceInfo> ListConnected()
    {
        var list = new List<GamepadDeviceInfo>();
        // Shared by all three passes, so an id added by an earlier pass is skipped when a later
        // pass reports it again; comparison ignores case.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // XInput users first; numbered when more than one is connected.
        var xinputSlots = XInputReader.ListConnectedUsers();
        foreach (var slot in xinputSlots)
        {
            var id = "xinput:" + slot;
            if (seen.Add(id))
            {
                var name = "Xbox Controller";
                // The suffix uses the XInput slot number, not a running count: with users 0 and 2
                // connected the names are "Xbox Controller #1" and "Xbox Controller #3". A lone
                // pad gets no suffix.
                if (xinputSlots.Count > 1)
                {
                    name += " #" + (slot + 1);
                }

                // ProductId stays 0 because the slot list carries no product id.
                list.Add(new GamepadDeviceInfo
                {
                    Id = id,
                    DisplayName = name,
                    Backend = GamepadDeviceBackend.XInput,
                    VendorId = XboxVendorId,
                    ProductId = 0,
                });
            }
        }

        // Gates the raw pass further down.
        var xboxNativePresent = xinputSlots.Count > 0;

        try
        {
            List<GamepadDeviceInfo>? windows = null;

            // HID enumeration can stall; bound it so the settings list cannot hang.
            var windowsTask = Task.Run(EnumerateNintendoHidDevices);
            // Blocks this thread for up to 1.2 s; when the worker finishes in time, Result
            // rethrows any worker exception, which the surrounding catch absorbs.
            if (windowsTask.Wait(TimeSpan.FromMilliseconds(1200)))
            {
                windows = windowsTask.Result;
            }
            else
            {
                // On timeout the worker keeps running and its result is dropped for this call; the
                // continuation observes a later fault so it does not surface as an unobserved task
                // exception.
                _ = windowsTask.ContinueWith(static _ => { }, TaskContinuationOptions.OnlyOnFaulted);
            }

            if (windows is not null)
            {
                foreach (var info in windows)
                {
                    if (seen.Add(info.Id))
                    {
                        list.Add(info);
                    }
                }
            }
        }
        catch
        {
            // HID stack unavailable; other entries still show.
        }

        // Raw game controllers are only listed when no XInput pad is connected.
        if (!xboxNativePresent)
        {
            try
            {
                List<GamepadDeviceInfo>? raw = null;
                // The flag tells the raw pass whether a HID entry is already listed, which is what
                // lets it drop generic Bluetooth duplicates of that pad.
                var rawTask = Task.Run(() => EnumerateRawNonXboxPads(list.Any(i => i.Backend == GamepadDeviceBackend.Hid)));
                // A timeout here leaves raw null, so raw entries are simply missing from this
                // listing.
                if (rawTask.Wait(TimeSpan.FromMilliseconds(450)))
                {
                    raw = rawTask.Result;
                }

                if (raw is not null)
                {
                    foreach (var info in raw)
                    {
                        if (seen.Add(info.Id))
                        {
                            list.Add(info);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        // Display order is by label, ignoring case, so the order in which passes add entries
        // decides only which one wins a duplicate id, not where entries appear.
        list.Sort(static (a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase));
        return list;
    }

    /// <summary>
    /// Nintendo HID pads, identified by VID/PID plus a stable hash of the
    /// device path, labelled by side and numbered when labels repeat.
    /// </summary>
    private static List<GamepadDeviceInfo> EnumerateNintendoHidDevices()
    {
        // The Path element carries the stable hash of the device path (empty when no path was
        // read), and that hash is what CachedSide receives below.
        var candidates = new List<(HidDevice Device, string Id, string Path, int Vid, int Pid)>();
        var seenPath = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var device in DeviceList.Local.GetHidDevices())
        {
            int vid;
            int pid;
            // Property reads can throw; a device whose ids fail is skipped, while a failed path
            // read only leaves its id without a hash.
            try
            {
                vid = device.VendorID;
                pid = device.ProductID;
            }
            catch
            {
                continue;
            }

            if (!IsNintendoHid(vid, pid, device))
            {
                continue;
            }

            string path;
            try
            {
                path = device.DevicePath ?? "";
            }
            catch
            {
                path = "";
            }

            // Ids take the form "hid:VVVV:PPPP:hash" with uppercase four-digit hex, e.g.
            // "hid:1234:ABCD:" plus the hash; with no path the hash part is left off, so two
            // path-less pads of one model collapse into one entry.
            var id = "hid:" + vid.ToString("X4") + ":" + pid.ToString("X4");
            var hash = "";
            if (!string.IsNullOrEmpty(path))
            {
                hash = JoyConHidReader.StablePathHash(path);
                id += ":" + hash;
            }

            // seenPath holds full ids, so a device reported twice by the HID list is kept once.
            if (seenPath.Add(id))
            {
                candidates.Add((device, id, hash, vid, pid));
            }
        }

        // Labels by side (PID alone cannot tell L from R). Sides not yet cached
        // are probed in parallel, all under a 600 ms cap.
        var sides = new JoyConSide[candidates.Count];
        var pending = new List<Task>();
        for (var ci = 0; ci < candidates.Count; ci++)
        {
            var candidate = candidates[ci];
            // Only the two Joy-Con product ids are probed; other Nintendo pads keep side Unknown
            // and are labelled from their product id.
            if (candidate.Pid is JoyConLeftPid or JoyConRightPid)
            {
                sides[ci] = JoyConHidReader.CachedSide(candidate.Path);
                if (sides[ci] == JoyConSide.Unknown)
                {
                    // ci is copied because a for-loop variable is one variable shared by all
                    // iterations; a lambda capturing it directly would see the loop's final value
                    // when it runs.
                    var index = ci;
                    pending.Add(Task.Run(() =>
                    {
                        // Each probe has its own 400 ms limit and writes only its own element of
                        // sides, so the parallel tasks never write the same element.
                        if (JoyConHidReader.TryProbeControllerType(candidate.Device, out var probed, TimeSpan.FromMilliseconds(400)))
                        {
                            sides[index] = probed;
                        }
                    }));
                }
            }
        }

        if (pending.Count > 0)
        {
            try
            {
                // Probes still running when WaitAll returns keep side Unknown for the labels
                // below; anything they write later lands in an array that is no longer read.
                Task.WaitAll(pending.ToArray(), TimeSpan.FromMilliseconds(600));
            }
            catch
            {
                // Bounded enumeration: never let a probe fault escape.
            }
        }

        var labels = new string[candidates.Count];
        for (var i = 0; i < candidates.Count; i++)
        {
            labels[i] = LabelNintendoHid(candidates[i].Vid, candidates[i].Pid, sides[i]);
        }

        // Repeated labels, compared ignoring case, get " #1", " #2" and so on in candidate order,
        // e.g. two left Joy-Cons become "Switch Joy-Con (L) #1" and "Switch Joy-Con (L) #2"; a
        // unique label stays unnumbered. ToList fixes the groups before any label is changed.
        foreach (var group in Enumerable.Range(0, labels.Length).GroupBy(i => labels[i], StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).ToList())
        {
            var ordinal = 1;
            foreach (var index in group)
            {
                labels[index] += " #" + ordinal++;
            }
        }

        var list = new List<GamepadDeviceInfo>();
        for (var i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            list.Add(new GamepadDeviceInfo
            {
                Id = candidate.Id,
                DisplayName = labels[i],
                Backend = GamepadDeviceBackend.Hid,
                VendorId = candidate.Vid,
                ProductId = candidate.Pid,
            });
        }

        return list;
    }

    /// <summary>
    /// Lists raw controllers that are neither Nintendo nor Xbox-class, judged from the VID/PID in
    /// the non-roamable id, the Windows display name and the button count; nintendoPresent enables
    /// dropping generic Bluetooth HID entries.
    /// </summary>
    private static List<GamepadDeviceInfo> EnumerateRawNonXboxPads(bool nintendoPresent)
    {
        var list = new List<GamepadDeviceInfo>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in global::Windows.Gaming.Input.RawGameController.RawGameControllers)
        {
            string id;
            try
            {
                // Each property read is guarded on its own, so one failing read leaves that field
                // empty instead of dropping the controller.
                id = SanitizeId(raw.NonRoamableId ?? "");
            }
            catch
            {
                id = "";
            }

            string friendly;
            try
            {
                friendly = AsciiSafe(raw.DisplayName ?? "");
            }
            catch
            {
                friendly = "";
            }

            // The non-roamable id is the device instance path; for USB/BT HID
            // it usually encodes VID/PID.
            var vid = 0;
            var pid = 0;
            // The return value is ignored; the out values are 0 when the id has no parsable
            // VID/PID pair, which the vid == 0 checks below rely on.
            TryParseVidPid(id, out vid, out pid);
            if (vid == 0)
            {
                // When the id or name carries one of the Xbox-style markers, this sets vid to
                // XboxVendorId, and the entry is then skipped below.
                InferXboxIds(id, friendly, ref vid, ref pid);
            }

            // Nintendo pads are listed by the HID pass.
            if (vid == NintendoVendorId || IsNintendoWindowsName(friendly))
            {
                continue;
            }

            // A generic Bluetooth HID entry beside a Nintendo HID pad is its duplicate.
            if (nintendoPresent && IsGenericWindowsName(friendly) && LooksLikeBluetoothHid(id))
            {
                continue;
            }

            int buttonCount = 0;
            try
            {
                buttonCount = raw.ButtonCount;
            }
            catch
            {
            }

            // Xbox-class pads are left to XInput.
            var xboxAttention = vid == XboxVendorId || LooksLikeXbox(id, friendly, vid)
                || (IsGenericWindowsName(friendly) && buttonCount >= 8);

            if (xboxAttention)
            {
                continue;
            }

            // Skip entries with no name, no buttons and no ids.
            if (buttonCount <= 0 && IsGenericWindowsName(friendly) && vid == 0)
            {
                continue;
            }

            var label = FriendlyLabel(vid, pid, friendly, id);

            // A second check on the computed label: FriendlyLabel can fall back to "Game
            // controller" or the generic name itself, and an id-less, buttonless entry with such a
            // label is dropped.
            if (IsGenericWindowsName(label) && vid == 0 && buttonCount <= 0)
            {
                continue;
            }

            // A blank id is replaced by a hash of name plus button count as eight hex digits after
            // "raw:pad:"; string.GetHashCode varies between processes, so this key only compares
            // within one run, and identical unnamed pads share it, keeping the first.
            var key = "raw:" + (string.IsNullOrWhiteSpace(id) ? "pad:" + Math.Abs((friendly + buttonCount.ToString()).GetHashCode()).ToString("X8") : id);
            if (!seen.Add(key))
            {
                continue;
            }

            list.Add(new GamepadDeviceInfo
            {
                Id = key,
                DisplayName = label,
                Backend = GamepadDeviceBackend.RawGameController,
                VendorId = vid,
                ProductId = pid,
                RawNonRoamableId = id,
            });
        }

        return list;
    }

    /// <summary>
    /// For Joy-Con product ids the probed side decides, including a ProController report; with side
    /// Unknown the right-hand id still maps to the (R) label while the left-hand id gets the
    /// side-less "Switch Joy-Con". Other product ids go through DescribeKnown.
    /// </summary>
    private static string LabelNintendoHid(int vid, int pid, JoyConSide side) => pid switch
    {
        JoyConLeftPid or JoyConRightPid => side switch
        {
            JoyConSide.Left => "Switch Joy-Con (L)",
            JoyConSide.Right => "Switch Joy-Con (R)",
            JoyConSide.ProController => "Switch Pro Controller",
            _ => pid == JoyConRightPid ? "Switch Joy-Con (R)" : "Switch Joy-Con",
        },
        _ => DescribeKnown(vid, pid) ?? "Switch Controller",
    };

    /// <summary>
    /// Tries in order: the table name for a known vendor, an Xbox label from text markers, a
    /// specific Windows name, "Controller VVVV:PPPP" in hex, then the generic name or "Game
    /// controller". Example: vid 0x1234, pid 0x0001 and name "Gamepad" give "Controller 1234:0001".
    /// </summary>
    private static string FriendlyLabel(int vid, int pid, string windowsName, string hardwareId)
    {
        var friendly = AsciiSafe(windowsName ?? "");

        // vid and pid are value parameters, so inferring here changes only the label, not the
        // caller's entry.
        if (vid == 0)
        {
            InferXboxIds(hardwareId, friendly, ref vid, ref pid);
        }

        var known = DescribeKnown(vid, pid);
        if (known is not null)
        {
            return known;
        }

        if (LooksLikeXbox(hardwareId, friendly, vid) || (IsGenericWindowsName(friendly) && vid == XboxVendorId))
        {
            return "Xbox Controller";
        }

        if (!string.IsNullOrWhiteSpace(friendly) && !IsGenericWindowsName(friendly))
        {
            return friendly;
        }

        if (vid != 0 || pid != 0)
        {
            return "Controller " + vid.ToString("X4") + ":" + pid.ToString("X4");
        }

        return string.IsNullOrWhiteSpace(friendly) ? "Game controller" : friendly;
    }

    /// <summary>
    /// Drops every character outside printable ASCII (32 to 126) rather than replacing it, so the
    /// result can be shorter than the input; null or empty gives "".
    /// </summary>
    internal static string SanitizeId(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        var sb = new System.Text.StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (ch >= 32 && ch < 127)
            {
                sb.Append(ch);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Fills ids only when vid is 0: any marker sets vid to XboxVendorId, and pid is taken from the
    /// PID group when the regex matches, otherwise pid keeps its incoming value.
    /// </summary>
    private static void InferXboxIds(string hardwareId, string windowsName, ref int vid, ref int pid)
    {
        if (vid != 0)
        {
            return;
        }

        var hay = hardwareId + " " + windowsName;
        if (hay.Contains("045E", StringComparison.OrdinalIgnoreCase)
            || hay.Contains("XINPUT", StringComparison.OrdinalIgnoreCase)
            || hay.Contains("Xbox", StringComparison.OrdinalIgnoreCase)
            || hay.Contains("IG_", StringComparison.OrdinalIgnoreCase)
            || hay.Contains("wgi/nrid", StringComparison.OrdinalIgnoreCase))
        {
            vid = XboxVendorId;
            var m = VidPidRegex.Match(hay);
            if (m.Success)
            {
                _ = int.TryParse(m.Groups[2].Value, System.Globalization.NumberStyles.HexNumber, null, out pid);
            }
        }
    }

    /// <summary>
    /// Uses the same markers as InferXboxIds except "IG_", so "IG_" alone can make InferXboxIds
    /// assign XboxVendorId but cannot by itself make this return true.
    /// </summary>
    private static bool LooksLikeXbox(string hardwareId, string windowsName, int vid)
    {
        if (vid == XboxVendorId)
        {
            return true;
        }

        var hay = hardwareId + " " + windowsName;
        return hay.Contains("045E", StringComparison.OrdinalIgnoreCase)
            || hay.Contains("XINPUT", StringComparison.OrdinalIgnoreCase)
            || hay.Contains("Xbox", StringComparison.OrdinalIgnoreCase)
            || hay.Contains("wgi/nrid", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns a name for the three vendor ids it checks and null otherwise; within those vendors
    /// an unlisted product id still gets the vendor's generic name, so non-null only means the
    /// vendor matched.
    /// </summary>
    private static string? DescribeKnown(int vid, int pid)
    {
        if (vid == XboxVendorId)
        {
            return pid switch
            {
                654 => "Xbox 360 Controller",
                721 or 733 or 736 or 746 or 765 => "Xbox One Controller",
                739 => "Xbox One Elite Controller",
                2816 or 2821 => "Xbox One Elite Series 2",
                2834 or 2835 or 2839 or 2848 or 2849 or 2850 => "Xbox Series Controller",
                767 => "Xbox Controller",
                _ => "Xbox Controller",
            };
        }

        if (vid == 0x054C)
        {
            return pid switch
            {
                1476 or 2508 or 2976 => "PlayStation DualShock 4",
                3290 or 3302 => "PlayStation DualSense",
                3570 => "PlayStation DualSense Edge",
                _ => "PlayStation Controller",
            };
        }

        if (vid == NintendoVendorId)
        {
            return pid switch
            {
                JoyConLeftPid => "Switch Joy-Con (L)",
                JoyConRightPid => "Switch Joy-Con (R)",
                ProControllerPid => "Switch Pro Controller",
                8206 => "Switch Joy-Con Charging Grip",
                8215 => "Switch SNES Controller",
                8217 => "Switch N64 Controller",
                8222 => "Switch Genesis Controller",
                _ => "Switch Controller",
            };
        }

        return null;
    }

    private static bool IsSpecificXboxPid(int pid) => pid is 721 or 733 or 746 or 765 or 2816 or 2821
        or 2834 or 2835 or 2839 or 2848 or 2849 or 2850;

    private static bool IsXboxControllerPid(int pid) => pid is 654 or 721 or 733 or 736 or 739 or 746 or 765 or 767
        or 2816 or 2821 or 2834 or 2835 or 2839 or 2848 or 2849 or 2850;

    /// <summary>
    /// Accepts only NintendoVendorId with one of the listed product ids.
    /// </summary>
    private static bool IsNintendoHid(int vid, int pid, HidDevice device)
    {
        if (vid != NintendoVendorId)
        {
            return false;
        }

        return pid is JoyConLeftPid or JoyConRightPid or ProControllerPid
            or 8206 or 8215 or 8217 or 8222;
    }

    /// <summary>
    /// Trims first and treats an empty or whitespace-only name as generic; all comparisons ignore
    /// case.
    /// </summary>
    private static bool IsGenericWindowsName(string? name)
    {
        var lower = (name ?? "").Trim();
        if (lower.Length == 0)
        {
            return true;
        }

        return lower.Equals("Game Controller", StringComparison.OrdinalIgnoreCase)
            || lower.Equals("Game controller", StringComparison.OrdinalIgnoreCase)
            || lower.Equals("Gamepad", StringComparison.OrdinalIgnoreCase)
            || lower.Equals("Controller", StringComparison.OrdinalIgnoreCase)
            || lower.Equals("Wireless Gamepad", StringComparison.OrdinalIgnoreCase)
            || lower.Equals("Wireless Controller", StringComparison.OrdinalIgnoreCase)
            || lower.Equals("USB Gamepad", StringComparison.OrdinalIgnoreCase)
            || lower.Equals("HID-compliant game controller", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A substring test, so any name containing one of these words counts, ignoring case.
    /// </summary>
    private static bool IsNintendoWindowsName(string? name) =>
        (name ?? "").Contains("Joy-Con", StringComparison.OrdinalIgnoreCase)
        || (name ?? "").Contains("Pro Controller", StringComparison.OrdinalIgnoreCase)
        || (name ?? "").Contains("Nintendo", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Bluetooth HID devices: the HID service UUID (00001124) or a BTHENUM path.
    /// </summary>
    private static bool LooksLikeBluetoothHid(string hardwareId) =>
        hardwareId.Contains("00001124", StringComparison.OrdinalIgnoreCase)
        || hardwareId.Contains("BTHENUM", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns true only when both hex groups parse; a blank id or no match leaves both outs at 0.
    /// </summary>
    private static bool TryParseVidPid(string hardwareId, out int vid, out int pid)
    {
        vid = 0;
        pid = 0;
        if (string.IsNullOrWhiteSpace(hardwareId))
        {
            return false;
        }

        var m = VidPidRegex.Match(hardwareId);
        if (!m.Success)
        {
            return false;
        }

        return int.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.HexNumber, null, out vid)
            && int.TryParse(m.Groups[2].Value, System.Globalization.NumberStyles.HexNumber, null, out pid);
    }

    private static string AsciiSafe(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        var sb = new System.Text.StringBuilder(value.Length);
        foreach (var ch in value)
        {
            sb.Append(ch is >= ' ' and < (char)127 ? ch : '?');
        }

        return sb.ToString();
    }
}

/// <summary>
/// One row of the hardware list; Id is unique within a ListConnected result and its prefix names
/// the source, while RawNonRoamableId is set only for raw game controller entries and stays ""
/// otherwise.
/// </summary>
internal sealed class GamepadDeviceInfo
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public required GamepadDeviceBackend Backend { get; init; }
    public int VendorId { get; init; }
    public int ProductId { get; init; }
    public string RawNonRoamableId { get; init; } = "";
}
