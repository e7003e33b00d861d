namespace VoiceInput.Core.Agent;

/// <summary>Where the agent stands; AgentHost starts at Off.</summary>
public enum AgentStatus
{
    Off,
    SignedOut,
    Setup,
    Ready,
    Failed,
}

/// <summary>Which part of setup a progress report belongs to.</summary>
public enum AgentReadiness
{
    Checking,
    Downloading,
}

/// <summary>A setup step for the status line: its message and, when known, how far it is (0 to 1).</summary>
public sealed record AgentSetupProgress(AgentReadiness Readiness, string Message, double? Fraction = null);

/// <summary>The short status line shown in Settings and the tray for each status.</summary>
public static class AgentStatusText
{
    public static string For(AgentStatus status) => status switch
    {
        AgentStatus.SignedOut => "Connect your account to use the agent.",
        AgentStatus.Setup => "Setting up the agent...",
        AgentStatus.Ready => "Ready",
        AgentStatus.Failed => "The agent couldn't start.",
        _ => "Off",
    };
}
