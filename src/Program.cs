using System.Windows.Forms;
using Velopack;

namespace VoiceInput.Windows;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // The "computer-use" subcommand runs as a command-line tool and exits before any Velopack
        // or single-instance handling.
        if (args.Length > 0 && string.Equals(args[0], "computer-use", StringComparison.OrdinalIgnoreCase))
            Environment.Exit(ComputerUseCli.Run(args[1..]));

        // Velopack hooks must run first, because install and uninstall callbacks may exit the
        // process before the app starts.
        var firstRunAfterInstall = false;
        VelopackApp.Build()
            .SetArgs(args)
            .OnFirstRun(_ => firstRunAfterInstall = true)
            .OnBeforeUninstallFastCallback(_ => UninstallCleanup.PromptAndRemove())
            .Run();

        // One running instance per installed app — launching again (media
        // keys, shortcuts) must not start a second tray/overlay instance that
        // fights this one over hotkeys, the clipboard, and the microphone.
        using var singleInstance = new Mutex(
            initiallyOwned: true,
            name: "Local\\TypewaveSingleInstance",
            out var ownsSingleInstance);
        // Keep the legacy app id claimed as well, so an older copy and this
        // one never run side by side.
        using var legacySingleInstance = new Mutex(
            initiallyOwned: true,
            name: "Local\\VoiceInputSingleInstance",
            out var ownsLegacySingleInstance);
        // Exits when either name is already taken; the using declarations still dispose any mutex
        // that was created.
        if (!ownsSingleInstance || !ownsLegacySingleInstance)
            return;

        // Install unhandled-exception hooks BEFORE the tray context runs, so
        // tray/overlay failures are captured instead of vanishing silently.
        ApplicationConfiguration.Initialize();
        AppErrorLog.InstallHooks();
        Application.Run(new TrayContext(firstRunAfterInstall));
    }
}
