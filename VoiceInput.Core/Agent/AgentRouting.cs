using System.Text;
using System.Text.RegularExpressions;

namespace VoiceInput.Core.Agent;

/// <summary>What the agent hotkey does now.</summary>
public enum AgentRoute
{
    /// <summary>Record the prompt: the agent is on and ready.</summary>
    Record,
    /// <summary>Do nothing: the agent is on but its host has not run its first start yet.</summary>
    Ignore,
    /// <summary>Say why the agent can't take a prompt (off, signed out, setting up, failed).</summary>
    NotReady,
}

/// <summary>The rules behind the agent hotkey and the spoken reply.</summary>
public static class AgentRouting
{
    /// <summary>
    /// Ready records; turned off, signed out, setting up or failed tells the user why not. On but
    /// still Off is the moment between start and the host's first run, with nothing to say yet.
    /// </summary>
    public static AgentRoute Decide(bool agentEnabled, AgentStatus status)
    {
        if (agentEnabled && status == AgentStatus.Ready) return AgentRoute.Record;
        if (agentEnabled && status == AgentStatus.Off) return AgentRoute.Ignore;
        return AgentRoute.NotReady;
    }

    /// <summary>Why a prompt could not go to the agent, for a tray balloon.</summary>
    public static string NotReadyMessage(AgentStatus status) => status switch
    {
        AgentStatus.Off => "The agent is off. Turn it on in Settings.",
        AgentStatus.SignedOut => "Connect your account to use the agent.",
        AgentStatus.Setup => "The agent is still setting up. Try again in a moment.",
        AgentStatus.Failed => "The agent couldn't start. Open Settings to retry.",
        _ => "The agent isn't ready yet. Try again in a moment.",
    };

    /// <summary>
    /// The same, with what the host knows: the setup's progress and the reason setup failed.
    /// Example: on, Setup at 0.42 gives "The agent is still setting up (42%). Try again in a
    /// moment."
    /// </summary>
    public static string NotReadyMessage(bool agentEnabled, AgentStatus status, double? setupFraction, string? failureText)
    {
        if (!agentEnabled) return NotReadyMessage(AgentStatus.Off);
        if (status == AgentStatus.Setup && setupFraction is double f)
        {
            return "The agent is still setting up (" + Math.Round(f * 100) + "%). Try again in a moment.";
        }
        if (status == AgentStatus.Failed && !string.IsNullOrWhiteSpace(failureText)) return failureText;
        return NotReadyMessage(status);
    }

    /// <summary>
    /// The reply as it should be heard: code blocks left out, markdown marks and link targets
    /// dropped, white space folded, and cut at the last sentence end within maxChars (or the last
    /// word, with "..."). Example: "**Done.** See `a.txt`." reads "Done. See a.txt."; with
    /// maxChars 12 it reads "Done.".
    /// </summary>
    public static string TrimForSpeech(string? reply, int maxChars)
    {
        if (string.IsNullOrWhiteSpace(reply)) return "";
        string text = Regex.Replace(reply, "```.*?(```|$)", " ", RegexOptions.Singleline);
        text = Regex.Replace(text, @"\[([^\]]*)\]\([^)]*\)", "$1");
        text = Regex.Replace(text, @"[*_`#>|]+", "");
        text = Regex.Replace(text, @"\s+", " ").Trim();
        if (text.Length <= maxChars) return text;

        string cut = text[..maxChars];
        int sentenceEnd = cut.LastIndexOfAny(['.', '!', '?']);
        if (sentenceEnd > 0) return cut[..(sentenceEnd + 1)];
        int space = cut.LastIndexOf(' ');
        return (space > 0 ? cut[..space] : cut) + "...";
    }
}
