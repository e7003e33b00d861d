namespace VoiceInput.Core.Agent;

/// <summary>
/// The agent backends the program knows, by id. Settings name one (AgentBackend, "opencode" by
/// default); a name that is unknown or blank falls back to the first registered, so an old or
/// mistyped setting still gives a working agent.
/// </summary>
public sealed class AgentBackendRegistry
{
    private readonly Dictionary<string, Func<IAgentBackend>> _factories = new(StringComparer.OrdinalIgnoreCase);
    private string? _firstId;

    public void Register(string id, Func<IAgentBackend> factory)
    {
        _firstId ??= id;
        _factories[id] = factory;
    }

    /// <summary>
    /// The registered id the setting means. Example: with "opencode" registered, "OpenCode " and
    /// "" both give "opencode".
    /// </summary>
    public string ResolveId(string? id)
    {
        string trimmed = id?.Trim() ?? "";
        foreach (string known in _factories.Keys)
        {
            if (string.Equals(known, trimmed, StringComparison.OrdinalIgnoreCase)) return known;
        }
        return _firstId ?? trimmed;
    }

    /// <summary>A new backend for the id, or null when none is registered under it.</summary>
    public IAgentBackend? Create(string id) =>
        _factories.TryGetValue(id, out var factory) ? factory() : null;
}
