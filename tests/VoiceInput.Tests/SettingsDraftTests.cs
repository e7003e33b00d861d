using System.Text.Json;
using VoiceInput.Core;
using Xunit;

namespace VoiceInput.Tests;

public sealed class SettingsDraftTests
{
    private const int Ctrl = 0x11;
    private const int Alt = 0x12;
    private const int Shift = 0x10;
    private const int Win = 0x5B;

    [Fact]
    public void SaveAndApplyCommitTheEditedCopyAndLeaveTheLiveSettingsAlone()
    {
        var live = new AppSettings
        {
            AccessToken = "vi_token",
            LocalLicense = "license",
            StopMode = StopMode.Automatic,
            HotkeyKeys = [Ctrl, Win],
            AgentBackendOptions = new(StringComparer.OrdinalIgnoreCase) { ["Model"] = JsonDocument.Parse("\"m1\"").RootElement },
        };
        var draft = new SettingsDraft(live, agentAvailable: true);

        draft.Settings.StopMode = StopMode.Manual;
        draft.Settings.GamepadButtonModifiers = [8];
        Assert.True(draft.SetShortcut(ShortcutSlot.Dictate, [0xA4, 0x56]).IsValid); // left Alt + V
        draft.SetLiveLanguages("en, pt-br de ??");

        // Cancel: the live settings saw none of it.
        Assert.Equal(StopMode.Automatic, live.StopMode);
        Assert.Equal([Ctrl, Win], live.HotkeyKeys);
        Assert.Empty(live.GamepadButtonModifiers);

        AppSettings? committed = null;
        Assert.True(draft.Apply(settings => { committed = settings; return true; }));
        Assert.False(draft.Apply(_ => false));

        // Apply commits a snapshot: edits after it stay in the form.
        draft.Settings.GamepadButtonModifiers[0] = 9;
        draft.Settings.AutoStopSeconds = 9;
        var saved = draft.Save();
        foreach (var settings in new[] { committed!, saved })
        {
            Assert.Equal("vi_token", settings.AccessToken);
            Assert.Equal("license", settings.LocalLicense);
            Assert.Equal(StopMode.Manual, settings.StopMode);
            Assert.Equal([Alt, 0x56], settings.HotkeyKeys);
            Assert.Equal(["en", "pt-BR", "de"], settings.GeminiLanguageCodes);
            Assert.Equal("m1", settings.AgentBackendOptions!["model"].GetString());
        }

        Assert.Equal([8], committed!.GamepadButtonModifiers);
        Assert.Equal(5, committed.AutoStopSeconds);
        Assert.Equal(9, saved.AutoStopSeconds);
        Assert.NotSame(live, saved);
    }

    [Theory]
    // Empty keys mean the defaults: dictate Ctrl + Win, translate Alt + Win, agent Ctrl + Alt + Space.
    [InlineData(ShortcutSlot.Translate, new[] { Ctrl, Win }, true, "Dictate")]
    [InlineData(ShortcutSlot.Dictate, new[] { 0x5C, 0xA5 }, true, "Translate")] // right Win + right Alt
    [InlineData(ShortcutSlot.GameChat, new[] { Ctrl, Alt, 0x20 }, true, "Agent")]
    [InlineData(ShortcutSlot.Agent, new[] { Ctrl, Shift, 0x47 }, true, "Game chat")]
    [InlineData(ShortcutSlot.GameChat, new[] { Ctrl, Alt, 0x20 }, false, null)] // no agent this run
    [InlineData(ShortcutSlot.Dictate, new[] { Ctrl, Win }, true, null)] // its own keys again
    public void AShortcutAnotherSlotHasIsRefused(ShortcutSlot slot, int[] keys, bool agentAvailable, string? owner)
    {
        var live = new AppSettings { GameChatHotkeyKeys = slot == ShortcutSlot.GameChat ? [] : [Ctrl, Shift, 0x47] };
        var draft = new SettingsDraft(live, agentAvailable);
        var before = JsonSerializer.Serialize(draft.Settings);

        var result = draft.SetShortcut(slot, keys);

        if (owner is null)
        {
            Assert.True(result.IsValid, result.Message);
            Assert.Equal(draft.Shortcut(slot)!.Keys, HotkeyBinding.FromKeys(keys)!.Keys);
        }
        else
        {
            Assert.False(result.IsValid);
            Assert.EndsWith($"already used for {owner}.", result.Message);
            Assert.Equal(before, JsonSerializer.Serialize(draft.Settings));
        }
    }
}
