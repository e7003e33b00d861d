// Stands in for the Peltevel service's OpenAI-compatible model route, the one the agent server
// (OpenCode) calls with the account's access token as its API key: POST /v1/chat/completions,
// streamed as server-sent events. There is no model here: the reply is computed from the last
// message. A user message that asks to run a command ("Run ls -la.") answers with a `bash` tool
// call, one that asks to be asked something ("Ask me which one to use.") with a `question` tool
// call, so that the agent raises its permission and question requests; a tool result is answered
// with text that quotes it; anything else is echoed ("You said: ...").
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PeltevelService;

internal static class ChatCompletions
{
    /// <summary>
    /// "Run ls -la." and "please run echo hi" both ask for a command; the trailing full stop that
    /// dictation adds is not part of it. Example: "Run echo hello." gives `echo hello`.
    /// </summary>
    private static readonly Regex RunCommand = new(
        @"^\s*(?:please\s+)?run\s+(?<command>.+?)[.!?]*\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    public static void MapChatCompletions(this IEndpointRouteBuilder app)
    {
        app.MapPost("/v1/chat/completions", HandleAsync);
    }

    private static async Task HandleAsync(HttpContext http, ServiceState state)
    {
        // OpenAI-compatible clients read an error as { "error": { "message": ... } }.
        if (!state.IsAuthorized(http.Request))
        {
            http.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await http.Response.WriteAsJsonAsync(new { error = new { message = "The access token is invalid." } });
            return;
        }

        JsonNode? request = await JsonNode.ParseAsync(http.Request.Body);
        string model = request?["model"]?.GetValue<string>() ?? "agent";
        var (text, toolName, toolArguments) = Reply(request);

        string id = "chatcmpl-" + Guid.NewGuid().ToString("N");
        long created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string finish = toolName != null ? "tool_calls" : "stop";
        var toolCalls = toolName == null ? null : new JsonArray
        {
            new JsonObject
            {
                ["index"] = 0,
                ["id"] = "call_" + Guid.NewGuid().ToString("N")[..12],
                ["type"] = "function",
                ["function"] = new JsonObject { ["name"] = toolName, ["arguments"] = toolArguments },
            },
        };

        http.Response.ContentType = "text/event-stream";
        async Task Send(JsonObject delta, string? finishReason)
        {
            var chunk = new JsonObject
            {
                ["id"] = id,
                ["object"] = "chat.completion.chunk",
                ["created"] = created,
                ["model"] = model,
                ["choices"] = new JsonArray
                {
                    new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finishReason },
                },
            };
            await http.Response.WriteAsync("data: " + chunk.ToJsonString() + "\n\n");
            await http.Response.Body.FlushAsync();
        }

        await Send(new JsonObject { ["role"] = "assistant", ["content"] = "" }, null);
        if (text != null)
        {
            // Word by word, so the client sees a real stream of deltas.
            foreach (Match word in Regex.Matches(text, @"\S+\s*"))
            {
                await Send(new JsonObject { ["content"] = word.Value }, null);
                await Task.Delay(20);
            }
        }
        if (toolCalls != null) await Send(new JsonObject { ["tool_calls"] = toolCalls }, null);
        await Send(new JsonObject(), finish);
        await http.Response.WriteAsync("data: [DONE]\n\n");
    }

    /// <summary>
    /// The reply to the conversation: text, or a tool call (name and JSON arguments). A tool is
    /// only called when the request offers it, so a request without tools (a title, say) always
    /// gets text.
    /// </summary>
    private static (string? Text, string? ToolName, string? ToolArguments) Reply(JsonNode? request)
    {
        var messages = request?["messages"] as JsonArray;
        JsonNode? last = messages is { Count: > 0 } ? messages[^1] : null;
        string role = last?["role"]?.GetValue<string>() ?? "";
        string content = ContentText(last?["content"]);

        if (role == "tool")
        {
            string result = content.Trim();
            if (result.Length > 300) result = result[..300] + "...";
            return ("Done. Here is what came back: " + result, null, null);
        }

        var tools = (request?["tools"] as JsonArray)?
            .Select(t => t?["function"]?["name"]?.GetValue<string>())
            .ToHashSet() ?? new HashSet<string?>();

        Match run = RunCommand.Match(content);
        if (run.Success && tools.Contains("bash"))
        {
            string command = run.Groups["command"].Value.Trim();
            return (null, "bash", JsonSerializer.Serialize(new { command, description = "Runs " + command }));
        }

        if (content.Contains("ask me", StringComparison.OrdinalIgnoreCase) && tools.Contains("question"))
        {
            var questions = new[]
            {
                new
                {
                    question = "Which one should I use?",
                    header = "Choice",
                    options = new[]
                    {
                        new { label = "The first", description = "Go with the first one" },
                        new { label = "The second", description = "Go with the second one" },
                    },
                },
            };
            return (null, "question", JsonSerializer.Serialize(new { questions }));
        }

        return ("You said: " + content.Trim(), null, null);
    }

    /// <summary>A message's content is a string or a list of parts; the text parts are joined.</summary>
    private static string ContentText(JsonNode? content)
    {
        if (content is JsonValue value) return value.GetValue<string>();
        if (content is not JsonArray parts) return "";
        return string.Concat(parts
            .Where(p => p?["type"]?.GetValue<string>() == "text")
            .Select(p => p?["text"]?.GetValue<string>() ?? ""));
    }
}
