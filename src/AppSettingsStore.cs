/*
 * Loads and saves the application settings as indented JSON, with the access token and the local
 * license encrypted through DPAPI for the current user. Load first copies in a settings file from
 * an older folder if the current file is missing. It then deserializes, decrypts the secrets,
 * normalizes fields, applies versioned one-time migrations, and writes the file back only when a
 * migration changed something. Any failure during load yields default settings. Save normalizes
 * fields, stamps every version marker, clears the license and account data when there is no token,
 * encrypts the secrets, and writes through a temporary file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VoiceInput.Core;

namespace VoiceInput.Windows;

internal sealed class AppSettingsStore
{
    private readonly string _directory;
    private readonly string _filePath;
    private readonly string _legacyDirectory;
    private readonly string _legacyFilePath;
    private const string LegacyProductionApiBaseUrl = "https://legacy-api.example";
    private const string ProductionApiBaseUrl = "https://app.example";

    /// <summary>
    /// The optional directory moves only the current settings location. The older location is
    /// always under ApplicationData.
    /// </summary>
    public AppSettingsStore(string? settingsDirectory = null)
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _directory = settingsDirectory ?? Path.Combine(appData, "Peltevel");
        _filePath = Path.Combine(_directory, "settings.json");
        _legacyDirectory = Path.Combine(appData, "VoiceInput");
        _legacyFilePath = Path.Combine(_legacyDirectory, "settings.json");
    }

    public AppSettings Load()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                // Runs only when the current file is absent, so an existing current file is never
                // replaced by the older copy.
                MigrateLegacySettings();
            }

            if (!File.Exists(_filePath))
            {
                return new AppSettings();
            }

            // A file containing JSON null deserializes to null and falls back to defaults.
            var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_filePath)) ?? new AppSettings();
            // Only the encrypted fields are stored on disk. The plaintext properties are rebuilt
            // here, and become empty if decryption fails.
            settings.AccessToken = TryUnprotect(settings.EncryptedAccessToken);
            settings.LocalLicense = TryUnprotect(settings.EncryptedLocalLicense);
            settings.AgentBackend = string.IsNullOrWhiteSpace(settings.AgentBackend)
                ? "opencode"
                : settings.AgentBackend.Trim();
            settings.AgentBackendOptions ??= new(StringComparer.OrdinalIgnoreCase);
            settings.ApiBaseUrl = NormalizeApiBaseUrl(settings.ApiBaseUrl);
            settings.SpellingPrompt = NormalizePrompt(settings.SpellingPrompt);
            // InsertMode is forced to Typing on both load and save, whatever the file holds.
            settings.InsertMode = InsertMode.Typing;
            settings.MicrophoneName = settings.MicrophoneName?.Trim() ?? "";
            GeminiLanguages.Migrate(settings);
            var changed = false;
            // This is a one-time gate: Save stamps SettingsVersion 1, so later loads skip it. For
            // example, a version-0 file with HotkeyId "CtrlAltV" becomes "AltV".
            if (settings.SettingsVersion < 1)
            {
                settings.HotkeyId = settings.HotkeyId switch
                {
                    "CtrlAltV" => "AltV",
                    "CtrlShiftSpace" => "CtrlWin",
                    _ => settings.HotkeyId
                };
                settings.SettingsVersion = 1;
                changed = true;
            }
            if (HotkeyMigration.Apply(settings)) changed = true;
            if (settings.StopModeSettingsVersion < 1)
            {
                // Overwrites the stored stop choice once, with automatic stop after 5 seconds, on
                // files older than stop-mode version 1.
                settings.StopMode = StopMode.Automatic;
                settings.AutoStopSeconds = 5;
                settings.StopModeSettingsVersion = 1;
                changed = true;
            }
            if (settings.AutoStartSettingsVersion < 1)
            {
                settings.AutoStart = true;
                settings.AutoStartSettingsVersion = 1;
                changed = true;
            }

            if (SlashCommandNormalizer.MigrateSettings(settings)) changed = true;

            // Only migrations set changed. Trimming and URL normalization alone do not cause a
            // write.
            if (changed)
            {
                try
                {
                    // Save mutates this same object, for example by re-encrypting and stamping
                    // versions, before it is returned.
                    Save(settings);
                }
                catch (Exception)
                {
                    // The settings file is readable, so keep using it in this session if the write fails.
                }
            }

            return settings;
        }
        catch (Exception)
        {
            // A read or parse failure leaves the file untouched and returns defaults.
            return new AppSettings();
        }
    }

    private void MigrateLegacySettings()
    {
        try
        {
            if (!File.Exists(_legacyFilePath))
            {
                return;
            }

            Directory.CreateDirectory(_directory);
            // Because overwrite is false, a current file that appeared in the meantime makes Copy
            // throw, and the exception is swallowed below.
            File.Copy(_legacyFilePath, _filePath, false);
        }
        catch (Exception)
        {
        }
    }

    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(_directory);
        settings.ApiBaseUrl = NormalizeApiBaseUrl(settings.ApiBaseUrl);
        settings.SpellingPrompt = NormalizePrompt(settings.SpellingPrompt);
        settings.InsertMode = InsertMode.Typing;
        settings.MicrophoneName = settings.MicrophoneName?.Trim() ?? "";
        // Stamping every version marker on save keeps the migrations in Load from running again on
        // the saved file.
        settings.SettingsVersion = 1;
        settings.StopModeSettingsVersion = 1;
        settings.AutoStartSettingsVersion = 1;
        settings.PhraseMappingsVersion = 2;
        // The token is trimmed before encryption, but the in-memory AccessToken keeps its original
        // text.
        settings.EncryptedAccessToken = Protect(settings.AccessToken.Trim());
        // The license is kept only when there is a non-blank token and LocalLicense.AllowsLocal
        // accepts that license for that token.
        if (string.IsNullOrWhiteSpace(settings.AccessToken)
            || !LocalLicense.AllowsLocal(settings.LocalLicense, settings.AccessToken))
        {
            settings.LocalLicense = "";
        }
        if (string.IsNullOrWhiteSpace(settings.AccessToken))
        {
            settings.AccountEmail = "";
            settings.AccountPlan = "";
            settings.AccountForeverFounder = null;
        }
        settings.AccountEmail = settings.AccountEmail?.Trim() ?? "";
        settings.AccountPlan = settings.AccountPlan?.Trim() ?? "";
        // Encrypted after the clearing above, so a cleared license is stored as an empty string.
        settings.EncryptedLocalLicense = Protect(settings.LocalLicense.Trim());
        settings.AgentWorkingDirectory = settings.AgentWorkingDirectory?.Trim() ?? "";
        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
        var tempPath = _filePath + ".tmp";
        try
        {
            // Uses UTF-8 without a byte order mark.
            File.WriteAllText(tempPath, json, new UTF8Encoding(false));
            // If the write fails, the previous settings file is left in place. The move then
            // replaces the target only with a fully written file.
            File.Move(tempPath, _filePath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists. After a failure this
            // removes the partial file.
            try { File.Delete(tempPath); }
            catch (Exception)
            {
            }
        }
    }

    private static string Protect(string plain)
    {
        // Empty input stays empty instead of being encrypted, which matches TryUnprotect returning
        // empty for empty input.
        if (string.IsNullOrEmpty(plain))
        {
            return "";
        }

        var encrypted = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(plain),
            optionalEntropy: null,
            DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(encrypted);
    }

    private static string NormalizePrompt(string? prompt) => SpellingPrompt.UserText(prompt);

    private static string NormalizeApiBaseUrl(string? value)
    {
        // Trims whitespace and every trailing slash, so "host/api//" becomes "host/api".
        var trimmed = value?.Trim().TrimEnd('/') ?? "";
        // A blank value, or one equal to the older base URL in any letter case, is replaced by the
        // production base URL.
        if (string.IsNullOrWhiteSpace(trimmed) ||
            string.Equals(trimmed, LegacyProductionApiBaseUrl, StringComparison.OrdinalIgnoreCase))
        {
            return ProductionApiBaseUrl;
        }
        return trimmed;
    }

    private static string TryUnprotect(string encrypted)
    {
        if (string.IsNullOrEmpty(encrypted))
        {
            return "";
        }

        // Fails for malformed base64, and for data encrypted under another user account, since the
        // scope is CurrentUser.
        try
        {
            var raw = Convert.FromBase64String(encrypted);
            var plain = ProtectedData.Unprotect(raw, optionalEntropy: null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception)
        {
            // An undecryptable token degrades to signed-out state; settings load continues.
            return "";
        }
    }
}
