using System.Text.Json;
using VoiceInput.Core;
using VoiceInput.Windows;
using Xunit;

namespace VoiceInput.Tests;

public sealed class InputLogicTests
{
    private const int LeftCtrl = 0xA2;
    private const int LeftShift = 0xA0;
    private const int LeftAlt = 0xA4;
    private const int RightWin = 0x5C;
    private const int Space = 0x20;
    private const int KeyV = 0x56;

    [Fact]
    public void BindingsResolveWithoutClashesAndLabelTheirKeys()
    {
        var (dictate, translate) = HotkeyBinding.ResolvePair([], "", []);
        Assert.Equal("Ctrl + Win", dictate.Label);
        Assert.True(dictate.IsCtrlWin);
        Assert.False(dictate.CanUseRegisterHotKey);
        Assert.Equal(["Ctrl", "Win"], HotkeyPresets.Keycaps(dictate.Label));
        Assert.Equal([HotkeyPresets.VkLeftControl, HotkeyPresets.VkLeftWin], HotkeyPresets.PracticeFlashSides(dictate)[0]);
        Assert.Equal("Alt + Win", translate.Label);

        // Left/right variants fold into one code; the preset only counts without keys.
        var (fromKeys, sameAsDictate) = HotkeyBinding.ResolvePair([RightWin, LeftCtrl], "AltV", [0x11, 0x5B]);
        Assert.True(fromKeys.IsCtrlWin);
        Assert.Equal("Alt + Win", sameAsDictate.Label);

        var (altV, _) = HotkeyBinding.ResolvePair([], "AltV", []);
        Assert.Equal("Alt + V", altV.Label);
        Assert.Equal(1u, altV.ModifierMask);
        Assert.Equal(KeyV, altV.SingleNormalKey);
        Assert.True(altV.CanUseRegisterHotKey);

        // Dictate took the translate default, so translate falls back to Ctrl + Win.
        Assert.True(HotkeyBinding.ResolvePair([LeftAlt, RightWin], "", []).Translate.IsCtrlWin);

        Assert.Null(HotkeyBinding.ResolveGameChat([0x5B, 0x12], dictate, translate));
        Assert.Null(HotkeyBinding.ResolveGameChat([], dictate, translate));
        Assert.Equal("Ctrl + Enter", HotkeyBinding.ResolveGameChat([0x11, 0x0D], dictate, translate)!.Label);
        Assert.Null(HotkeyBinding.FromKeys([]));
    }

    [Fact]
    public void ChordPressesWhenWholeAndReleasesWhenBroken()
    {
        var tracker = new HotkeyChordTracker(HotkeyBinding.FromKeys([0x11, 0x10, Space])!);
        Func<int, bool> nothingHeld = _ => false;
        // Keys passed on to the system read as down there; a swallowed Space does not.
        Func<int, bool> ctrlShiftHeld = k => k is 0x11 or 0x10;

        Assert.Equal(new(HotkeyChordEvent.None, false), tracker.OnKey(LeftCtrl, true, nothingHeld));
        Assert.Equal(new(HotkeyChordEvent.None, false), tracker.OnKey(LeftShift, true, k => k == 0x11));
        Assert.Equal(new(HotkeyChordEvent.Pressed, true), tracker.OnKey(Space, true, ctrlShiftHeld));
        Assert.Equal(new(HotkeyChordEvent.None, true), tracker.OnKey(Space, true, ctrlShiftHeld));
        Assert.Equal(new(HotkeyChordEvent.Released, false), tracker.OnKey(LeftShift, false, ctrlShiftHeld));
        Assert.False(tracker.Active);
        Assert.Equal(new(HotkeyChordEvent.None, false), tracker.OnKey(Space, false, k => k == 0x11));

        // Another modifier held keeps the chord from firing.
        var withAlt = new HotkeyChordTracker(HotkeyBinding.FromKeys([0x11, KeyV])!);
        withAlt.OnKey(LeftAlt, true, nothingHeld);
        withAlt.OnKey(LeftCtrl, true, k => k == 0x12);
        Assert.Equal(HotkeyChordEvent.None, withAlt.OnKey(KeyV, true, k => k is 0x12 or 0x11).Event);

        // Ctrl went down before the hook saw it; a key-up the hook missed is found by Sync.
        var ctrlV = new HotkeyChordTracker(HotkeyBinding.FromKeys([0x11, KeyV])!);
        var physical = new HashSet<int> { 0x11 };
        Assert.Equal(HotkeyChordEvent.Pressed, ctrlV.OnKey(KeyV, true, physical.Contains).Event);
        Assert.Equal(HotkeyChordEvent.None, ctrlV.Sync(physical.Contains).Event);
        physical.Clear();
        Assert.Equal(HotkeyChordEvent.Released, ctrlV.Sync(physical.Contains).Event);
        // The swallowed V-up may have been missed too: Ctrl alone does not fire it again.
        Assert.Equal(HotkeyChordEvent.None, ctrlV.OnKey(LeftCtrl, true, nothingHeld).Event);

        // Win + L locks the screen before the hook sees Win come up; Alt alone later must not
        // complete Alt + Win.
        var altWin = new HotkeyChordTracker(HotkeyBinding.DefaultTranslate);
        altWin.OnKey(0x5B, true, nothingHeld);
        altWin.OnKey(0x4C, true, nothingHeld);
        Assert.Equal(HotkeyChordEvent.None, altWin.OnKey(LeftAlt, true, nothingHeld).Event);
    }

    [Theory]
    [InlineData(new[] { 0x11, 0x5B }, null)]
    [InlineData(new[] { 0x78 }, null)]
    [InlineData(new[] { 0x11, 0x41, 0x42 }, null)]
    [InlineData(new[] { 0xA2 }, "Ctrl alone can't be a shortcut. Hold it and press another key.")]
    [InlineData(new[] { 0x56 }, "V would fire while you type. Add Ctrl, Alt, Shift or Win.")]
    [InlineData(new[] { 0x41, 0x42 }, "A + B would fire while you type. Add Ctrl, Alt, Shift or Win.")]
    [InlineData(new[] { 0xA4, 0x5C }, "Alt + Win is already used for Translate.")]
    [InlineData(new int[0], "Press a key combination.")]
    public void ValidationRefusesUnusableAndClashingShortcuts(int[] keys, string? message)
    {
        var others = new (string, HotkeyBinding?)[] { ("Translate", HotkeyBinding.DefaultTranslate), ("Game chat", null) };
        Assert.Equal(message, HotkeyValidation.Check(keys, others).Message);
    }

    [Fact]
    public void CaptureRecordsTheChordAndFinishesWhenAllKeysAreUp()
    {
        var session = new HotkeyCaptureSession(keys => HotkeyValidation.Check(keys, [("Dictate", HotkeyBinding.Default)]));
        session.OnKey(LeftCtrl, true);
        session.OnKey(KeyV, true);
        session.OnKey(KeyV, false);
        Assert.False(session.IsFinished);
        Assert.Equal("Ctrl + V", session.Label);
        session.OnKey(LeftCtrl, false);
        Assert.True(session.IsFinished);
        Assert.Equal([0x11, KeyV], session.Keys);
        Assert.True(session.Validation!.IsValid);

        var clash = new HotkeyCaptureSession(keys => HotkeyValidation.Check(keys, [("Dictate", HotkeyBinding.Default)]));
        clash.OnKey(RightWin, true);
        clash.OnKey(LeftCtrl, true);
        clash.OnKey(RightWin, false);
        clash.OnKey(LeftCtrl, false);
        Assert.Equal("Ctrl + Win is already used for Dictate.", clash.Validation!.Message);
        Assert.False(clash.Validation.IsValid);

        var escaped = new HotkeyCaptureSession();
        escaped.OnKey(0x1B, true);
        Assert.True(escaped.IsCancelled && escaped.IsFinished);
        Assert.Null(escaped.Validation);
    }

    [Fact]
    public void StoreLoadMigratesPresetAndPhraseMappingsOnce()
    {
        var dir = Path.Combine(Path.GetTempPath(), "peltevel-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var old = new
            {
                HotkeyId = "CtrlAltV",
                SlashCommandMappings = SlashCommandNormalizer.Defaults.Append(new(" ", "/x")).ToArray(),
            };
            File.WriteAllText(Path.Combine(dir, "settings.json"), JsonSerializer.Serialize(old));

            var loaded = new AppSettingsStore(dir).Load();
            Assert.Equal([0x12, KeyV], loaded.HotkeyKeys);
            Assert.Equal("Alt + V", HotkeyBinding.FromSettings(loaded).Label);
            Assert.Empty(loaded.SlashCommandMappings);
            Assert.Equal(2, loaded.PhraseMappingsVersion);

            var saved = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(Path.Combine(dir, "settings.json")))!;
            Assert.Equal([0x12, KeyV], saved.HotkeyKeys);
            Assert.False(HotkeyMigration.Apply(saved));
            Assert.False(SlashCommandNormalizer.MigrateSettings(saved));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Theory]
    [InlineData("Slash two, selling ore.", "/2 selling ore.")]
    [InlineData("Slash Dance.", "/dance")]
    [InlineData("forward slash help me", "/help me")]
    [InlineData("use and slash or", "use and slash or")]
    [InlineData("I said slash two", "I said slash two")]
    [InlineData("  Slash.", "  Slash.")]
    public void SlashPhrasesBecomeCommands(string spoken, string typed)
    {
        Assert.Equal(typed, SlashCommandNormalizer.Normalize(spoken, []));
    }

    [Fact]
    public void CustomMappingsReplaceAnywhereUnlessTheyTypeACommand()
    {
        SlashCommandMapping[] mappings = [new("smiley face", ":)"), new("reply", "/r")];
        Assert.Equal("great, :).", SlashCommandNormalizer.Normalize("great, Smiley face.", mappings));
        Assert.Equal("/r on my way", SlashCommandNormalizer.Normalize("Reply, on my way", mappings));
        Assert.Equal("I reply later", SlashCommandNormalizer.Normalize("I reply later", mappings));
        Assert.False(SlashCommandNormalizer.IsValidMapping(new("?!", "/x")));
        Assert.Equal(["slash", "smiley face", "reply"], SlashCommandNormalizer.VocabularyFor(mappings));
    }

    [Fact]
    public void LiveStreamHoldsASplitPhraseAndEndsLikeTheBatchText()
    {
        SlashCommandMapping[] mappings = [new("slash two", "/2"), new("smiley face", ":)")];
        var stream = new LivePhraseStream(true, mappings);
        string[] segments = ["Slash", "two, selling ore smiley", "face. Whisper me", "smiley"];
        var typed = segments.Select(stream.Push).ToList();
        Assert.Equal(["", "/2 selling ore", ":). Whisper me", ""], typed);
        typed.Add(stream.Flush());
        Assert.Equal(
            SlashCommandNormalizer.Normalize(string.Join(" ", segments), mappings),
            string.Join(" ", typed.Where(t => t.Length > 0)));

        var later = new LivePhraseStream(true, mappings);
        Assert.Equal("hello", later.Push("hello"));
        Assert.Equal("slash two", later.Push("slash two"));

        var off = new LivePhraseStream(false, mappings);
        Assert.Equal("Slash", off.Push("Slash"));
        Assert.Equal("", off.Flush());
    }

    [Theory]
    [InlineData(true, true, 210.0, 58.0)]
    [InlineData(true, false, 50.0, 50.0)]
    [InlineData(false, true, 168.0, 58.0)]
    [InlineData(false, false, 0.0, 0.0)]
    public void PlacementRoundTripsTheAnchorForEveryLayout(bool mic, bool pill, double width, double height)
    {
        Assert.Equal(width, MicOverlayPlacement.ShellWidth(mic, pill, expanded: false));
        Assert.Equal(height, MicOverlayPlacement.ShellHeight(mic, pill));
        Assert.Equal(mic || pill, MicOverlayPlacement.FloatingShellShouldBeVisible(mic, pill));
        var left = MicOverlayPlacement.WindowLeftFromPillAnchor(500, mic, pill);
        Assert.Equal(500, MicOverlayPlacement.PillAnchorFromWindowLeft(left, mic, pill));
        // Hiding the pill leaves the mic where it was.
        Assert.Equal(left, MicOverlayPlacement.WindowLeftFromPillAnchor(500, mic, !pill));
    }

    [Fact]
    public void MicPointerStaysATapUntilItPassesTheDragDistance()
    {
        var phase = MicOverlayPlacement.AdvanceMicPointerPhase(MicOverlayPlacement.MicPointerPhase.Press, 3, -4, 4, 4);
        Assert.True(MicOverlayPlacement.IsMicTapCommit(phase));
        phase = MicOverlayPlacement.AdvanceMicPointerPhase(phase, 5, 0, 4, 4);
        phase = MicOverlayPlacement.AdvanceMicPointerPhase(phase, 0, 0, 4, 4);
        Assert.Equal(MicOverlayPlacement.MicPointerPhase.Drag, phase);
        Assert.False(MicOverlayPlacement.IsMicTapCommit(phase));
        Assert.Equal((290.0, 180.0), MicOverlayPlacement.WindowTopLeftForPointer(300, 200, 10, 20));
        Assert.Equal((342.0, 304.0), MicOverlayPlacement.MicFromOverlay(400, 300, 58, 50, 50));
        Assert.Equal(10.0, MicOverlayPlacement.LiveCaptionLeft(-50, 360, 0, 1920, 10));
        Assert.Equal(1550.0, MicOverlayPlacement.LiveCaptionLeft(1700, 360, 0, 1920, 10));
    }

    [Fact]
    public void JoyConReportsFillOneButtonArrayForBothHalves()
    {
        var left = new bool[JoyConHidReader.ButtonCount];
        var full = new byte[49];
        full[0] = 0x30;
        full[5] = 0x80; // ZL
        full[4] = 0x02; // Plus
        Assert.True(JoyConReport.TryParse(full, left, JoyConSide.Left));
        Assert.Equal([9, 21], Enumerable.Range(0, left.Length).Where(i => left[i]));
        Assert.Equal("ZL", JoyConHidReader.LabelForIndex(21));

        // Simple HID mode depends on the side: bit 0 of byte 1 is A on the right half.
        var right = new bool[JoyConHidReader.ButtonCount];
        byte[] simple = [0x3F, 0x01, 0x80, 0x08];
        Assert.False(JoyConReport.TryParse(simple, right, JoyConSide.Unknown));
        Assert.True(JoyConReport.TryParse(simple, right, JoyConSide.Right));
        Assert.Equal([3, 7], Enumerable.Range(0, right.Length).Where(i => right[i]));
        Assert.False(JoyConReport.TryParse([0x21, 0x00], right, JoyConSide.Right));

        JoyConReport.MergeInto(left, right);
        Assert.Equal([3, 7, 9, 21], Enumerable.Range(0, left.Length).Where(i => left[i]));

        var reply = new byte[49];
        reply[0] = 0x21;
        reply[13] = 0x82;
        reply[14] = 0x02;
        reply[17] = 0x02;
        Assert.True(JoyConReport.TryParseDeviceInfoReply(reply, out var side));
        Assert.Equal(JoyConSide.Right, side);
        reply[14] = 0x03;
        Assert.False(JoyConReport.TryParseDeviceInfoReply(reply, out _));
        Assert.Equal(JoyConSide.Left, JoyConReport.SideFromProductId(JoyConHidReader.ProductJoyConL));
    }

    [Fact]
    public void GamepadChordsPressReleaseAndDebounce()
    {
        var resolver = new GamepadChordResolver();
        var lb = new GamepadChord(XInputReader.IndexLB);
        resolver.Configure(lb, GamepadChord.None, GamepadChord.None, GamepadChord.None, holdMode: true);
        var t = new DateTime(2026, 1, 1);

        Assert.True(resolver.Step(Frame(XInputReader.IndexLB), t).Pressed(GamepadBindSlot.Dictate));
        Assert.True(resolver.Step(Frame(), t.AddMilliseconds(50)).Released(GamepadBindSlot.Dictate));
        // A bounce inside 120 ms of the last fire is ignored; a later press fires again.
        Assert.False(resolver.Step(Frame(XInputReader.IndexLB), t.AddMilliseconds(100)).Pressed(GamepadBindSlot.Dictate));
        resolver.Step(Frame(), t.AddMilliseconds(110));
        Assert.True(resolver.Step(Frame(XInputReader.IndexLB), t.AddMilliseconds(300)).Pressed(GamepadBindSlot.Dictate));
    }

    [Fact]
    public void ComboOverASingleButtonAbsorbsItsTapAndOwnsItsButtons()
    {
        const int a = XInputReader.IndexA;
        const int x = XInputReader.IndexX;
        var combo = GamepadChord.FromPressOrder([a, x]);
        Assert.Equal(x, combo.Button);
        Assert.True(combo.SameButtons(new GamepadChord(a, [x])));
        Assert.Equal("Cancel", GamepadBindConflict.FindOwner(a, [x], [("Dictate", a, []), ("Cancel", x, [a])]));
        Assert.Null(GamepadBindConflict.FindOwner(a, [], [("Cancel", x, [a])]));

        var resolver = new GamepadChordResolver();
        resolver.Configure(new GamepadChord(a), GamepadChord.None, GamepadChord.None, combo, holdMode: false);
        Assert.True(resolver.IsDeferred(GamepadBindSlot.Dictate));
        var t = new DateTime(2026, 1, 1);

        Assert.Equal(0, resolver.Step(Frame(a), t).PressedMask);
        Assert.True(resolver.Step(Frame(a, x), t.AddMilliseconds(30)).Pressed(GamepadBindSlot.Cancel));
        Assert.Equal(0, resolver.Step(Frame(), t.AddMilliseconds(60)).PressedMask);

        // A alone, released: the deferred tap fires on release.
        Assert.Equal(0, resolver.Step(Frame(a), t.AddMilliseconds(400)).PressedMask);
        Assert.True(resolver.Step(Frame(), t.AddMilliseconds(450)).Pressed(GamepadBindSlot.Dictate));
    }

    [Fact]
    public void BindHintsFromThePollThreadReachTheWatchersContext()
    {
        var context = new QueueingContext();
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(context);
        GamepadDictateWatcher watcher;
        try
        {
            watcher = new GamepadDictateWatcher();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }

        using (watcher)
        {
            var testThread = Environment.CurrentManagedThreadId;
            var hints = new List<(string Text, bool OnTestThread)>();
            watcher.BindStatusChanged += hint => hints.Add((hint, Environment.CurrentManagedThreadId == testThread));
            watcher.BeginBindCapture(GamepadBindSlot.Dictate);

            // No controller is selected, so the poll thread's first hint says so; it must arrive
            // as a post to the context, never as a call on the poll thread.
            Assert.True(context.Posts.TryTake(out var post, TimeSpan.FromSeconds(5)));
            post.Callback(post.State);
            Assert.All(hints, hint => Assert.True(hint.OnTestThread));
            Assert.StartsWith("No controller selected", hints[^1].Text);
        }
    }

    private sealed class QueueingContext : SynchronizationContext
    {
        public System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback Callback, object? State)> Posts { get; } = new();

        public override void Post(SendOrPostCallback d, object? state) => Posts.Add((d, state));
    }

    private static bool[] Frame(params int[] down)
    {
        var frame = new bool[XInputReader.ButtonCount];
        foreach (var i in down)
            frame[i] = true;
        return frame;
    }
}
