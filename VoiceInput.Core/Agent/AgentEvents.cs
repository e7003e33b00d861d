namespace VoiceInput.Core.Agent;

/// <summary>
/// One event of the agent's shared feed. Every event names the session it belongs to; an event
/// the program makes itself (a failed send, say) has an empty one.
/// </summary>
public abstract record AgentEvent(string SessionId);

/// <summary>A piece of the reply as it streams; the card appends it.</summary>
public sealed record AgentTextDelta(string SessionId, string Text) : AgentEvent(SessionId);

/// <summary>
/// One tool step, raised again each time it changes: the card keeps one row per StepId. Status is
/// "pending", "running", "done" or "failed"; Detail says why a step failed.
/// </summary>
public sealed record AgentToolStep(string SessionId, string StepId, string Title, string Status, string? Detail)
    : AgentEvent(SessionId);

/// <summary>The agent wants to act (run a command, edit a file) and waits for the user's answer.</summary>
public sealed record AgentPermissionRequest(string SessionId, string PermissionId, string Title, string? Detail)
    : AgentEvent(SessionId);

/// <summary>Questions the agent asks the user, answered together under RequestId.</summary>
public sealed record AgentQuestions(string SessionId, string RequestId, IReadOnlyList<AgentQuestion> Questions)
    : AgentEvent(SessionId);

/// <summary>
/// One question. AllowMultiple lets the user pick several options; AllowCustom adds a text box for
/// an answer of their own.
/// </summary>
public sealed record AgentQuestion(string Question, IReadOnlyList<AgentOption> Options, bool AllowMultiple, bool AllowCustom);

/// <summary>
/// A choice: Name is the value sent back, Label what the button shows (the card binds both).
/// </summary>
public sealed record AgentOption(string Name, string Label);

/// <summary>A form the agent asks the user to fill in, one field at a time.</summary>
public sealed record AgentForm(string SessionId, string FormId, string Title, IReadOnlyList<AgentFormField> Fields)
    : AgentEvent(SessionId);

/// <summary>
/// One form field. Type is "string", "number", "integer", "boolean", or "multiselect" (Options
/// picked several at a time); a field with Options and another type takes one of them.
/// </summary>
public sealed record AgentFormField(
    string Key,
    string? Title,
    string? Description,
    string Type,
    bool? Required,
    IReadOnlyList<AgentOption>? Options,
    string? Placeholder);

/// <summary>The turn finished; FinalText is the reply's whole text (spoken when that is on).</summary>
public sealed record AgentCompleted(string SessionId, string FinalText) : AgentEvent(SessionId);

/// <summary>The turn failed; Message is shown on the card.</summary>
public sealed record AgentError(string SessionId, string Message) : AgentEvent(SessionId);

/// <summary>Something worth a line in the log, not on the card (the log names it Agent.Category).</summary>
public sealed record AgentDiagnostic(string SessionId, string Category, string Message) : AgentEvent(SessionId);

/// <summary>The user's answer to a permission request.</summary>
public enum AgentPermissionDecision
{
    AllowOnce,
    AllowAlways,
    Reject,
}
