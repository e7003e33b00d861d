/*
 * Reads button state from a HID game controller on a background thread and keeps a shared snapshot
 * that callers copy with TryPoll. TryOpen, TryOpenPath and TryOpenLeft all end in
 * TryOpenDevice_NoLock, which opens the stream, picks the side from the product id or the static
 * path-hash cache, writes the report-mode subcommand and starts ReadLoop. ReadLoop parses each
 * report under _gate. It takes the side from a device-info reply, or asks for it again a bounded
 * number of times, and it exits when its stream is replaced, closed or fails.
 * TryProbeControllerType is a separate static path that asks a device for its side and stores the
 * answer in the same cache that later opens consult.
 */
using System.Collections.Concurrent;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using HidSharp;
using VoiceInput.Core;

namespace VoiceInput.Windows;

/// <summary>
/// Mutable instance state is guarded by _gate, and every method suffixed _NoLock is only called
/// while that lock is held.
/// </summary>
internal sealed class JoyConHidReader : IDisposable
{
    /// <summary>Path hash -> side, so an earlier probe's identification is reused at connect.</summary>
    private static readonly ConcurrentDictionary<string, JoyConSide> SideCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The side remembered for a device-path hash, or <see cref="JoyConSide.Unknown"/>.</summary>
    public static JoyConSide CachedSide(string? pathHash)
        => !string.IsNullOrEmpty(pathHash) && SideCache.TryGetValue(pathHash, out var s) ? s : JoyConSide.Unknown;

    /// <summary>
    /// Empty paths and Unknown are skipped, so the cache only ever holds resolved sides. The key is
    /// the path hash, matching how CachedSide is queried, and a newer answer for the same path
    /// overwrites the old one.
    /// </summary>
    private static void RememberSide(string? devicePath, JoyConSide side)
    {
        if (string.IsNullOrEmpty(devicePath) || side == JoyConSide.Unknown) return;
        SideCache[StablePathHash(devicePath)] = side;
    }

    public const int VendorNintendo = 0x057E;
    public const int ProductJoyConL = 0x2006;
    public const int ProductJoyConR = 0x2007;
    /// <summary>
    /// Length of the internal snapshot; TryPoll copies exactly this many entries and rejects
    /// shorter destination arrays.
    /// </summary>
    public const int ButtonCount = 22;

    private readonly object _gate = new();
    private readonly bool[] _buttons = new bool[ButtonCount];
    private HidDevice? _device;
    private HidStream? _stream;
    private Thread? _thread;
    /// <summary>
    /// Rolling counter written into byte 1 of each outgoing subcommand, advanced by
    /// NextPacket_NoLock.
    /// </summary>
    private byte _packetNum;
    private bool _disposed;
    private string _displayName = "Joy-Con";
    /// <summary>
    /// Incremented with Interlocked and read through ReportCount without taking _gate.
    /// </summary>
    private long _reportCount;

    public bool IsOpen { get { lock (_gate) return _stream is not null; } }
    public string DisplayName { get { lock (_gate) return _displayName; } }
    public long ReportCount => Interlocked.Read(ref _reportCount);

    /// <summary>Left or Right, from the product id or the reply to the
    /// Get-Device-Info subcommand.</summary>
    private JoyConSide _side = JoyConSide.Unknown;
    public JoyConSide Side { get { lock (_gate) return _side; } }

    public string DevicePath
    {
        get
        {
            lock (_gate)
            {
                // An exception from reading the path yields an empty string, the same as having no
                // device open.
                try { return _device?.DevicePath ?? ""; } catch { return ""; }
            }
        }
    }

    /// <summary>
    /// Opens the first HID-visible Joy-Con (L), if any.
    /// </summary>
    public bool TryOpenLeft()
        => TryOpen(VendorNintendo, ProductJoyConL);

    /// <summary>
    /// Open the exact HID path that the UI listed. This binds input and Bluetooth
    /// transport recovery to the visible device instead of silently choosing some
    /// other Joy-Con.
    /// </summary>
    public bool TryOpenPath(string devicePath)
    {
        lock (_gate)
        {
            if (_disposed || string.IsNullOrEmpty(devicePath)) return false;
            // The current connection is closed before searching, so a path that is not found
            // leaves the reader closed rather than on the previous device.
            Close_NoLock();
            // Lists every product of the vendor and compares paths case-insensitively. Devices
            // whose path can't be read are skipped, and only the first match is tried; its open
            // result is returned even if it fails.
            var matches = DeviceList.Local.GetHidDevices(VendorNintendo, null, null, null);
            foreach (var dev in matches)
            {
                string path;
                try { path = dev.DevicePath ?? ""; } catch { continue; }
                if (!string.Equals(path, devicePath, StringComparison.OrdinalIgnoreCase)) continue;
                int productId;
                // An unreadable product id of 0 makes Describe fall through to the generic label,
                // e.g. "HID 057E:0000".
                try { productId = dev.ProductID; } catch { productId = 0; }
                return TryOpenDevice_NoLock(dev, Describe(VendorNintendo, productId));
            }
            return false;
        }
    }

    public bool TryOpen(int vendorId, int productId, string? pathHashHex = null)
    {
        lock (_gate)
        {
            if (_disposed) return false;
            Close_NoLock();
            var matches = DeviceList.Local.GetHidDevices(vendorId, productId);
            // If UI supplied a device-path hash, honour it first so two
            // physical Joy-Cons stay independent in the UI.
            foreach (var dev in matches)
            {
                // With no hash, PathHashMatches is true for every device, so this pass simply
                // tries them all in order; a hash narrows it to the matching path.
                if (!PathHashMatches(dev, pathHashHex)) continue;
                string name;
                try { name = dev.GetFriendlyName() ?? ""; } catch { name = ""; }
                var labelTry = string.IsNullOrWhiteSpace(name)
                    ? Describe(vendorId, productId)
                    : AsciiSafe(name);
                if (TryOpenDevice_NoLock(dev, labelTry)) return true;
            }

            // Second pass ignores the hash: if the requested device is absent or won't open, any
            // device with the same ids is accepted.
            foreach (var dev in matches)
            {
                string name;
                try { name = dev.GetFriendlyName() ?? ""; } catch { name = ""; }
                var label = string.IsNullOrWhiteSpace(name)
                    ? Describe(vendorId, productId)
                    : AsciiSafe(name);
                if (TryOpenDevice_NoLock(dev, label)) return true;
            }
            // Fall back to any Nintendo HID with "Joy-Con" and a left marker in its name.
            if (vendorId == VendorNintendo && productId == ProductJoyConL)
            {
                // Only for a left-product request: searches every product of the vendor by
                // friendly name, accepting names that mention the controller with (L) or Left, or
                // devices reporting the left product id.
                foreach (var dev in DeviceList.Local.GetHidDevices(VendorNintendo))
                {
                    string name;
                    try { name = dev.GetFriendlyName() ?? ""; } catch { name = ""; }
                    if (!name.Contains("Joy-Con", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!name.Contains("(L)", StringComparison.OrdinalIgnoreCase)
                        && !name.Contains("Left", StringComparison.OrdinalIgnoreCase)
                        && dev.ProductID != ProductJoyConL) continue;
                    if (TryOpenDevice_NoLock(dev, string.IsNullOrWhiteSpace(name) ? "Joy-Con (L)" : AsciiSafe(name))) return true;
                }
            }
            return false;
        }
    }

    private static bool PathHashMatches(HidDevice device, string? pathHashHex)
    {
        // No hash means no filter. A device whose path throws is treated as a match, so it is
        // still tried rather than skipped.
        if (string.IsNullOrWhiteSpace(pathHashHex)) return true;
        try
        {
            return string.Equals(
                StablePathHash(device.DevicePath ?? ""),
                pathHashHex,
                StringComparison.OrdinalIgnoreCase);
        }
        catch { return true; }
    }

    /// <summary>
    /// Stable positive hash of a device path for UI/persistence (8 hex digits).
    /// .NET's randomized <c>string.GetHashCode()</c> cannot be used for this.
    /// </summary>
    public static string StablePathHash(string path)
    {
        // Upper-casing before hashing makes the result case-insensitive, in line with the
        // OrdinalIgnoreCase path comparisons, and SHA-256 gives the same value in every process.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes((path ?? "").ToUpperInvariant()));
        int value = BitConverter.ToInt32(bytes, 0);
        // The first four bytes are read in machine byte order. Math.Abs throws on int.MinValue, so
        // that value becomes 0; otherwise, for example, -255 becomes 255 and formats as 000000FF.
        if (value == int.MinValue) value = 0;          // avoid Math.Abs overflow
        return Math.Abs(value).ToString("X8");
    }

    private static string Describe(int vendorId, int productId)
    {
        if (vendorId == VendorNintendo && productId == ProductJoyConL) return "Joy-Con (L)";
        if (vendorId == VendorNintendo && productId == ProductJoyConR) return "Joy-Con (R)";
        if (vendorId == 0x045E) return "Xbox controller";
        return $"HID {vendorId:X4}:{productId:X4}";
    }

    /// <summary>
    /// On any exception the partly assigned fields are torn down by Close_NoLock, and false is
    /// returned.
    /// </summary>
    private bool TryOpenDevice_NoLock(HidDevice device, string label)
    {
        try
        {
            if (!device.TryOpen(out var stream) || stream is null) return false;
            // The short read timeout lets ReadLoop wake about every 40 ms to notice that it has
            // been closed or replaced.
            stream.ReadTimeout = 40;
            stream.WriteTimeout = 200;
            _device = device;
            _stream = stream;
            _displayName = label;
            // Product id decides the side; otherwise use a side remembered
            // from an earlier probe of the same path.
            int productId; try { productId = device.ProductID; } catch { productId = 0; }
            _side = JoyConReport.SideFromProductId(productId);
            if (_side == JoyConSide.Unknown)
            {
                try { _side = CachedSide(StablePathHash(device.DevicePath ?? "")); } catch { }
            }
            // Each connection gets a fresh budget of device-info retries, and stamping the time
            // now delays the first retry until 250 ms after opening.
            _infoRequests = 0;
            _lastInfoRequestUtc = DateTime.UtcNow;
            // Must come after _stream is assigned, since it writes through it; a failed write is
            // ignored and the open still succeeds.
            EnableStandardReports_NoLock();
            // One thread per connection. ReadLoop compares _thread with itself, so an older thread
            // exits once a newer one is installed.
            _thread = new Thread(ReadLoop)
            {
                IsBackground = true,
                Name = "JoyConHidReader",
                Priority = ThreadPriority.AboveNormal
            };
            _thread.Start();
            return true;
        }
        catch
        {
            Close_NoLock();
            return false;
        }
    }

    /// <summary>
    /// Switches a freshly opened Joy-Con to the standard full input report
    /// (subcommand 0x03, mode 0x30).
    /// </summary>
    private void EnableStandardReports_NoLock()
    {
        if (_stream is null) return;
        // Layout used by both subcommands here: byte 0 is 0x01, byte 1 is the packet counter, byte
        // 10 the subcommand id and byte 11 its argument.
        var cmd = new byte[49];
        cmd[0] = 0x01;
        cmd[1] = NextPacket_NoLock();
        cmd[10] = 0x03;   // subcommand: set input report mode
        cmd[11] = 0x30;   // 0x30 = standard full report
        try { _stream.Write(cmd); } catch { }
    }

    private int _infoRequests;
    private DateTime _lastInfoRequestUtc = DateTime.MinValue;

    private void RequestDeviceInfo_NoLock()
    {
        if (_stream is null) return;
        // Together with _lastInfoRequestUtc this limits ReadLoop's retries to six requests, at
        // least 250 ms apart.
        _infoRequests++;
        _lastInfoRequestUtc = DateTime.UtcNow;
        var cmd = new byte[49];
        cmd[0] = 0x01;
        cmd[1] = NextPacket_NoLock();
        cmd[10] = 0x02;   // subcommand: get device info
        try { _stream.Write(cmd); } catch { }
    }

    private byte NextPacket_NoLock()
    {
        // Masking to four bits makes the counter run 1 through 15 and then wrap to 0.
        _packetNum = (byte)((_packetNum + 1) & 0x0f);
        return _packetNum;
    }

    /// <summary>
    /// Each pass takes the stream under _gate and reads outside the lock, so TryPoll and Close
    /// aren't blocked during the 40 ms timeout. It then takes the lock again to parse.
    /// </summary>
    private void ReadLoop()
    {
        var buf = new byte[64];
        while (true)
        {
            HidStream? stream;
            lock (_gate)
            {
                if (_disposed) break;
                stream = _stream;
                // A reopen installs a new stream with its own thread; this one then ends.
                if (stream is null || _thread != Thread.CurrentThread) break;
            }

            int n;
            try
            {
                n = stream.Read(buf, 0, buf.Length);
            }
            catch (TimeoutException)
            {
                // A timeout just means no report arrived; the loop goes back to recheck whether it
                // should still run.
                continue;
            }
            catch (ObjectDisposedException)
            {
                // The stream was disposed by Close_NoLock on another thread, which already cleared
                // the state.
                break;
            }
            catch
            {
                // Unplug etc.: drop the connection, unless a reopen has already replaced it.
                lock (_gate)
                {
                    // The comparison keeps a failing old stream from closing a newer connection.
                    if (_stream == stream) Close_NoLock();
                }
                break;
            }

            if (n <= 0) continue;
            lock (_gate)
            {
                // The read happened unlocked, so Close or a reopen may have run meanwhile; in that
                // case the buffer belongs to a stale stream and is dropped.
                if (_stream != stream || _disposed) break;
                var span = buf.AsSpan(0, Math.Min(n, buf.Length));
                if (JoyConReport.TryParseDeviceInfoReply(span, out var side))
                {
                    _side = side;
                    try { RememberSide(_device?.DevicePath, side); } catch { }
                }
                else if (_side == JoyConSide.Unknown && _infoRequests < 6
                    && DateTime.UtcNow - _lastInfoRequestUtc > TimeSpan.FromMilliseconds(250))
                {
                    // Side still unknown: ask again, a bounded number of times.
                    RequestDeviceInfo_NoLock();
                }
                // Every report, including a device-info reply, goes to TryParse with the current
                // side to update _buttons in place. Its result is not checked, and the counter
                // advances regardless.
                JoyConReport.TryParse(span, _buttons, _side);
                Interlocked.Increment(ref _reportCount);
            }
        }
    }

    /// <summary>
    /// Latest button snapshot. Returns false if nothing is currently open.
    /// </summary>
    public bool TryPoll(bool[] destination)
    {
        // The size check runs before the lock and throws even when nothing is open.
        if (destination.Length < ButtonCount)
            throw new ArgumentException("destination too small", nameof(destination));
        lock (_gate)
        {
            if (_disposed || _stream is null) return false;
            Array.Copy(_buttons, destination, ButtonCount);
            return true;
        }
    }

    /// <summary>
    /// Quick side probe: uses the remembered side if there is one, otherwise
    /// opens the device, writes get-device-info and waits up to
    /// <paramref name="timeout"/> for the reply.
    /// </summary>
    public static bool TryProbeControllerType(HidDevice device, out JoyConSide side, TimeSpan timeout)
    {
        side = JoyConSide.Unknown;
        if (device is null) return false;
        string path;
        try { path = device.DevicePath ?? ""; } catch { path = ""; }
        // A cached side returns at once without opening the device.
        var cached = CachedSide(string.IsNullOrEmpty(path) ? null : StablePathHash(path));
        if (cached != JoyConSide.Unknown) { side = cached; return true; }
        HidStream? stream = null;
        try
        {
            // The probe opens its own stream, independent of any reader instance, and the finally
            // block always disposes it.
            if (!device.TryOpen(out stream) || stream is null) return false;
            stream.ReadTimeout = 40;
            stream.WriteTimeout = 150;
            byte pkt = 0;
            void Ask()
            {
                var cmd = new byte[49];
                cmd[0] = 0x01;
                pkt = (byte)((pkt + 1) & 0x0f);
                cmd[1] = pkt;
                cmd[10] = 0x02;
                try { stream!.Write(cmd); } catch { }
            }
            Ask();
            // deadline holds the start time; the loop runs until timeout has elapsed since then.
            var deadline = DateTime.UtcNow;
            bool retried = false;
            var buf = new byte[64];
            while (DateTime.UtcNow - deadline < timeout)
            {
                // One resend after 150 ms. With a 500 ms timeout: ask at 0, ask again after about
                // 150 ms, give up at 500 ms.
                if (!retried && DateTime.UtcNow - deadline > TimeSpan.FromMilliseconds(150))
                {
                    retried = true;
                    Ask();
                }
                int n;
                try { n = stream.Read(buf, 0, buf.Length); }
                catch (TimeoutException) { continue; }
                catch { return false; }
                if (JoyConReport.TryParseDeviceInfoReply(buf.AsSpan(0, Math.Min(n, buf.Length)), out side))
                {
                    RememberSide(path, side);
                    return true;
                }
            }
            return false;
        }
        catch { return false; }
        finally
        {
            try { stream?.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Human label for a logical button index.
    /// </summary>
    public static string LabelForIndex(int index) => JoyConReport.LabelForIndex(index);

    /// <summary>
    /// Clears side and buttons so TryPoll reports false and no stale presses survive. Nulling
    /// _thread makes the old ReadLoop exit at its next check. The bounded join runs while _gate is
    /// held and is skipped when called from the reading thread itself.
    /// </summary>
    private void Close_NoLock()
    {
        var t = _thread;
        _thread = null;
        try { _stream?.Dispose(); } catch { }
        _stream = null;
        _device = null;
        _side = JoyConSide.Unknown;
        Array.Clear(_buttons);
        if (t is not null && t.IsAlive && t.ManagedThreadId != Environment.CurrentManagedThreadId)
        {
            try { t.Join(200); } catch { }
        }
    }

    public void Close()
    {
        // _thread is captured before Close_NoLock clears it so it can be joined again after the
        // lock is released.
        Thread? t;
        lock (_gate)
        {
            t = _thread;
            Close_NoLock();
        }
        if (t is not null && t.IsAlive && t.ManagedThreadId != Environment.CurrentManagedThreadId)
        {
            try { t.Join(200); } catch { }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            // Set before closing so later TryOpen calls and any running ReadLoop see it; a second
            // Dispose returns early.
            _disposed = true;
            Close_NoLock();
        }
    }

    private static string AsciiSafe(string value)
    {
        var sb = new StringBuilder(value.Length);
        // Characters outside space through tilde become '?', so a name with an accented letter
        // keeps its length but shows '?' there.
        foreach (var c in value)
            sb.Append(c is >= ' ' and < (char)127 ? c : '?');
        return sb.ToString();
    }
}
