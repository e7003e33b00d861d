using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VoiceInput.Core;
using VoiceInput.Windows;
using Xunit;

namespace VoiceInput.Tests;

public sealed class FoundationTests
{
    [Fact]
    public void SettingsJsonLeavesOutTheTokenAndTheLicense()
    {
        var settings = new AppSettings { AccessToken = "secret-token", LocalLicense = "cached-license" };

        var json = JsonSerializer.Serialize(settings);

        Assert.DoesNotContain("secret-token", json);
        Assert.DoesNotContain("cached-license", json);
    }

    [Fact]
    public void LocalLicenseRefusesWhatTheServiceDidNotSign()
    {
        const string token = "account-token";
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            token = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))),
            exp = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds(),
        });
        // A well-formed license signed by any key but the service's.
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var forged = Base64Url(payload) + "." + Base64Url(otherKey.SignData(payload, HashAlgorithmName.SHA256));

        Assert.False(LocalLicense.AllowsLocal(forged, token));
        Assert.False(LocalLicense.AllowsLocal("", token));
        Assert.False(LocalLicense.AllowsLocal("not-a-license", token));
        Assert.False(LocalLicense.AllowsLocal("e30.AAAA", token));
        Assert.False(LocalLicense.AllowsLocal(forged, ""));
    }

    [Fact]
    public void GeminiLanguagesKeepWellFormedCodesAndSeedFromLanguage()
    {
        Assert.Equal(["en", "pt-BR"], GeminiLanguages.Normalize([" en ", "pt-br", "EN", "??", ""]));
        Assert.Empty(GeminiLanguages.Normalize(null));

        // A file from before Live languages seeds them from Language; a saved empty list stays.
        var settings = new AppSettings { Language = "de" };
        GeminiLanguages.Migrate(settings);
        Assert.Equal(["de"], settings.GeminiLanguageCodes);
        settings.GeminiLanguageCodes = [];
        GeminiLanguages.Migrate(settings);
        Assert.Empty(settings.GeminiLanguageCodes);
    }

    [Fact]
    public void SpellingPromptSplitsIntoDistinctTerms()
    {
        Assert.Equal("Peltevel,\nOpenCode", SpellingPrompt.UserText("  Peltevel,\r\nOpenCode \r\n"));
        Assert.Equal(["Peltevel", "OpenCode", "Kubernetes"],
            SpellingPrompt.VocabularyTerms("Peltevel, OpenCode;\nopencode,, \r\nKubernetes"));
        Assert.Empty(SpellingPrompt.VocabularyTerms(null));
    }

    [Fact]
    public void ReleaseNotesBecomePlainText()
    {
        Assert.Equal(
            "Fixes\r\n• Faster start, see notes\r\n• Use code less",
            ReleaseNotesFormatter.ForDisplay("## Fixes\n- **Faster** start, see [notes](https://x.example)\n* Use `code` less\n", "1.2.0"));
        Assert.Equal("Version 1.2.0 is ready to install.", ReleaseNotesFormatter.ForDisplay(null, "1.2.0"));
    }

    [Fact]
    public void MinutesSavedReadAsHoursPastAnHour()
    {
        Assert.Equal("45 min saved", UsageTimeFormat.FormatMinutesSaved(45));
        Assert.Equal("2 h 5 min saved", UsageTimeFormat.FormatMinutesSaved(125));
        Assert.Equal("2 h saved", UsageTimeFormat.FormatMinutesSaved(120));
    }

    [Fact]
    public void UpdateStatusDescribesEachState()
    {
        Assert.Equal("Downloading Typewave v1.2.0... 40%", new UpdateStatus(UpdateState.Downloading, "1.2.0", 40).Describe());
        Assert.Equal(UpdateStatus.NotInstalledMessage, new UpdateStatus(UpdateState.NotInstalled).Describe());
        Assert.Equal("Could not check for updates.", new UpdateStatus(UpdateState.Error).Describe());
    }

    [Fact]
    public async Task UpdatesReportNotInstalledOutsideAnInstall()
    {
        // As Program.Main does first; a build run from its folder is no Velopack install.
        Velopack.VelopackApp.Build().Run();
        var updates = new UpdateService();

        Assert.Equal(UpdateState.NotInstalled, updates.Status.State);
        Assert.False(updates.CanSelfUpdate);
        Assert.Null(await updates.CheckAsync());
    }

    [Theory]
    [InlineData("Wow.exe", null, true)]
    [InlineData("WowClassic", "", true)]
    [InlineData("wow-64", null, true)]
    [InlineData("", "GxWindowClass", true)]
    [InlineData("notepad", "GxWindowClass", false)]
    [InlineData("Wowza", null, false)]
    public void WorldOfWarcraftIsRecognisedByProcessOrWindowClass(string process, string? windowClass, bool expected)
    {
        Assert.Equal(expected, ForegroundGameWindow.IsWorldOfWarcraft(process, windowClass));
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
