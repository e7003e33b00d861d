using System.Text.Json;

namespace VoiceInput.Core.Agent;

/// <summary>
/// What a backend runs with: the folder it works in, the Peltevel service that serves its model
/// (base URL and the account's access token), whether it may act without asking, and the
/// backend's own options from settings (AgentBackendOptions).
/// </summary>
public sealed class AgentBackendContext
{
    public AgentBackendContext(
        string workingDirectory,
        string apiBaseUrl,
        string accessToken,
        bool autoApprove,
        IReadOnlyDictionary<string, JsonElement> options)
    {
        WorkingDirectory = workingDirectory;
        ApiBaseUrl = apiBaseUrl;
        AccessToken = accessToken;
        AutoApprove = autoApprove;
        Options = options;
    }

    public string WorkingDirectory { get; }

    public string ApiBaseUrl { get; }

    public string AccessToken { get; }

    public bool AutoApprove { get; }

    public IReadOnlyDictionary<string, JsonElement> Options { get; }
}
