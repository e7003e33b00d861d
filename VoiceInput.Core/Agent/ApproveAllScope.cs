namespace VoiceInput.Core.Agent;

/// <summary>
/// "Approve all" on the agent card: while on, every permission ask of the session it was started
/// for is allowed without showing it. Asks from another session (a new conversation) are shown
/// again; the card stops the scope at each new turn and each finish.
/// </summary>
public sealed class ApproveAllScope
{
    private string? _sessionId;

    public void Start(string sessionId) => _sessionId = sessionId;

    public void Stop() => _sessionId = null;

    public bool Covers(AgentPermissionRequest request) =>
        _sessionId != null && string.Equals(request.SessionId, _sessionId, StringComparison.Ordinal);
}
