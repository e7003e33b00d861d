/*
 * Wraps the Velopack update manager and reports progress as immutable UpdateStatus records. A
 * packaged app gets no manager and a fixed store-managed status. Otherwise the status starts as
 * Idle or NotInstalled, depending on whether the manager reports an installed app. CheckAsync and
 * DownloadAndRestartAsync move the status through Checking or Downloading into a result or Error,
 * raising StatusChanged on each change, and they rethrow failures after recording them.
 */
using Velopack;

namespace VoiceInput.Windows;

internal sealed record UpdateStatus(
    UpdateState State,
    string? Version = null,
    int Progress = 0,
    string? Error = null)
{
    public const string StoreManagedMessage = "Updates come from the Microsoft Store.";
    public const string NotInstalledMessage = "Automatic updates become available after Typewave is installed with Typewave Setup.";

    /// <summary>
    /// Idle has no arm here, so it falls to the default and describes as an empty string.
    /// </summary>
    public string Describe() => State switch
    {
        UpdateState.Checking => "Checking for updates...",
        UpdateState.UpToDate => $"Typewave is up to date (v{Version}).",
        UpdateState.UpdateAvailable => $"Update available: Typewave v{Version}.",
        UpdateState.Downloading => $"Downloading Typewave v{Version}... {Progress}%",
        UpdateState.Error => Error ?? "Could not check for updates.",
        UpdateState.NotInstalled => NotInstalledMessage,
        UpdateState.StoreManaged => StoreManagedMessage,
        _ => ""
    };
}

internal sealed class UpdateService
{
    private readonly UpdateManager? _manager;

    public UpdateService()
    {
        IsStorePackaged = PackageIdentity.IsPackaged;
        if (!IsStorePackaged)
        {
            _manager = new UpdateManager(AppVersion.UpdateFeedUrl);
        }

        Status = IsStorePackaged
            ? new UpdateStatus(UpdateState.StoreManaged, null, 0, null)
            : IsInstalled
                ? new UpdateStatus(UpdateState.Idle)
                : new UpdateStatus(UpdateState.NotInstalled);
    }

    /// <summary>True when running as a packaged Microsoft Store app.</summary>
    public bool IsStorePackaged { get; }

    /// <summary>
    /// This is false whenever _manager is null, which includes every packaged run.
    /// </summary>
    public bool IsInstalled => _manager?.IsInstalled == true;

    public bool CanSelfUpdate => !IsStorePackaged && IsInstalled;

    public bool IsBusy => Status.State is UpdateState.Checking or UpdateState.Downloading;

    public UpdateInfo? AvailableUpdate { get; private set; }

    public UpdateStatus Status { get; private set; }

    public event Action<UpdateStatus>? StatusChanged;

    public async Task<UpdateInfo?> CheckAsync()
    {
        // Packaged or uninstalled apps return null without touching Status, so it stays
        // StoreManaged or NotInstalled.
        if (!CanSelfUpdate || _manager == null)
        {
            return null;
        }

        SetStatus(new UpdateStatus(UpdateState.Checking));
        try
        {
            var update = await _manager.CheckForUpdatesAsync();
            // Each successful check overwrites this, setting it back to null when no update
            // exists.
            AvailableUpdate = update;
            SetStatus(update == null
                ? new UpdateStatus(UpdateState.UpToDate, _manager.CurrentVersion?.ToString() ?? AppVersion.Current)
                : new UpdateStatus(UpdateState.UpdateAvailable, update.TargetFullRelease.Version.ToString()));
            return update;
        }
        catch (Exception ex)
        {
            SetStatus(new UpdateStatus(UpdateState.Error, Error: "Could not check for updates: " + ex.Message));
            throw;
        }
    }

    public async Task DownloadAndRestartAsync(UpdateInfo update, Action? beforeRestart = null)
    {
        // Only a missing manager is rejected here; CanSelfUpdate is not checked, so callers are
        // expected to pass an update obtained from CheckAsync.
        if (_manager == null)
        {
            throw new InvalidOperationException(UpdateStatus.StoreManagedMessage);
        }

        var version = update.TargetFullRelease.Version.ToString();
        SetStatus(new UpdateStatus(UpdateState.Downloading, version));
        try
        {
            await _manager.DownloadUpdatesAsync(update, progress =>
                SetStatus(new UpdateStatus(UpdateState.Downloading, version, Math.Clamp(progress, 0, 100))));
        }
        catch (Exception ex)
        {
            SetStatus(new UpdateStatus(UpdateState.Error, version, Error: "Could not download the update: " + ex.Message));
            throw;
        }

        // The beforeRestart hook runs only after a successful download, immediately before the app
        // is replaced and restarted; a download failure skips both.
        beforeRestart?.Invoke();
        _manager.ApplyUpdatesAndRestart(update.TargetFullRelease);
    }

    private void SetStatus(UpdateStatus status)
    {
        Status = status;
        // Handlers run synchronously on whichever thread called SetStatus, including the download
        // progress callback.
        StatusChanged?.Invoke(status);
    }
}
