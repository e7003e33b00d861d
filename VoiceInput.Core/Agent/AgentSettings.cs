namespace VoiceInput.Core.Agent;

/// <summary>The agent's settings as the agent server needs them.</summary>
public static class AgentSettings
{
    /// <summary>
    /// The folder the agent works in: the one set in Settings when it exists, else the user's home
    /// folder (a folder that was removed or mistyped would keep the server from starting).
    /// </summary>
    public static string ResolveWorkingDirectory(AppSettings settings)
    {
        string folder = settings.AgentWorkingDirectory?.Trim() ?? "";
        if (folder.Length > 0 && Directory.Exists(folder)) return folder;
        return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }
}
