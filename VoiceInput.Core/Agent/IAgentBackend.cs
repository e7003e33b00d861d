namespace VoiceInput.Core.Agent;

/// <summary>
/// An agent server the program drives: AgentHost sets it up and starts it, the hotkey sends it
/// prompts, and the agent card answers what it asks. Every event of a turn comes through
/// EventReceived, on a background thread.
/// </summary>
public interface IAgentBackend : IAsyncDisposable
{
    event Action<AgentEvent>? EventReceived;

    /// <summary>Makes sure the server can run here, downloading it when missing.</summary>
    Task EnsureReadyAsync(IProgress<AgentSetupProgress> progress, CancellationToken cancellationToken);

    /// <summary>Starts the server for this context and opens a conversation.</summary>
    Task StartAsync(AgentBackendContext context, CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);

    /// <summary>Sends a prompt; the reply arrives as events.</summary>
    Task SendAsync(string text, CancellationToken cancellationToken = default);

    /// <summary>Stops the running turn.</summary>
    Task AbortAsync(CancellationToken cancellationToken = default);

    /// <summary>Starts a new conversation, so the next prompt does not build on the old one.</summary>
    Task ResetSessionAsync(CancellationToken cancellationToken = default);

    Task RespondToPermissionAsync(string permissionId, AgentPermissionDecision decision, CancellationToken cancellationToken = default);

    /// <summary>
    /// Answers a set of questions: one answer list per question, in order. A dismissed set
    /// (reject true) comes with null answers.
    /// </summary>
    Task RespondToQuestionAsync(string requestId, IReadOnlyList<IReadOnlyList<string>>? answers, bool reject, CancellationToken cancellationToken = default);

    /// <summary>Answers a form with its values by field key, or dismisses it (dismiss true, null values).</summary>
    Task RespondToFormAsync(string formId, IReadOnlyDictionary<string, object>? values, bool dismiss, CancellationToken cancellationToken = default);
}
