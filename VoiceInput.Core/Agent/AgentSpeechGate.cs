namespace VoiceInput.Core.Agent;

/// <summary>
/// Decides whether a finished turn's reply is spoken. A reply is spoken when the setting is on
/// and the user has not cut this turn's speech short; a press of the hotkey while it speaks stops
/// it and keeps the rest of the turn quiet. Each new prompt starts over.
/// </summary>
public sealed class AgentSpeechGate
{
    private volatile bool _interrupted;

    /// <summary>A new prompt went out: its reply may be spoken again.</summary>
    public void BeginTask() => _interrupted = false;

    public bool ShouldSpeak(bool speakReplies) => speakReplies && !_interrupted;

    /// <summary>
    /// Called on a hotkey press: true (and the turn goes quiet) when speech was playing, so the
    /// press only stops it; false when nothing was speaking and the press does its usual job.
    /// </summary>
    public bool TryInterrupt(bool isSpeaking)
    {
        if (!isSpeaking) return false;
        _interrupted = true;
        return true;
    }
}
