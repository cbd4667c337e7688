// Stand-in for a local Ollama server (http://localhost:11434), which can't be had here with its models.
// Only what DiskMap's OllamaAgent calls: GET /api/tags and non-streamed POST /api/chat.
// Its models: one embedding model (OllamaAgent must skip it), one that always answers with an "error" body
// (so Chat moves on), and a chat model that answers from the request itself: it names the first topDirs
// entry of the snapshot JSON in the user message, and when the instruction asks to clean, it ends with an
// ACTIONS_INDEX line listing the cleanPlans idx values whose kind is quarantine (ACTIONS_INDEX:无 when none).
// Run: dotnet run --project stubs/OllamaStandIn   (Ctrl+C stops it)
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OllamaStandIn;

public static class Server
{
    public const string EmbedModel = "standin-embed:latest";
    public const string BrokenModel = "standin-broken:1b";
    public const string ChatModel = "standin-chat:1b";

    public static void Main()
    {
        using var listener = Start();
        Console.WriteLine("Ollama stand-in listening on http://localhost:11434/ (Ctrl+C stops it)");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Starts listening and serving in the background; dispose the listener to stop.</summary>
    public static HttpListener Start(string prefix = "http://localhost:11434/")
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch { return; }
                try { Serve(ctx); } catch { ctx.Response.StatusCode = 500; }
                finally { ctx.Response.Close(); }
            }
        });
        return listener;
    }

    static void Serve(HttpListenerContext ctx)
    {
        var (status, body) = ctx.Request.Url?.AbsolutePath switch
        {
            "/api/tags" => (200, new JsonObject
            {
                ["models"] = new JsonArray(
                    new JsonObject { ["name"] = EmbedModel },
                    new JsonObject { ["name"] = BrokenModel },
                    new JsonObject { ["name"] = ChatModel }),
            }),
            "/api/chat" => Chat(new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd()),
            _ => (404, new JsonObject { ["error"] = "not found" }),
        };
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.OutputStream.Write(bytes);
    }

    static (int, JsonObject) Chat(string requestBody)
    {
        var req = JsonNode.Parse(requestBody)!;
        var model = (string?)req["model"] ?? "";
        if (model == BrokenModel) return (500, new JsonObject { ["error"] = $"model '{model}' failed to load" });
        if (model != ChatModel) return (404, new JsonObject { ["error"] = $"model '{model}' not found" });

        var user = req["messages"]!.AsArray().LastOrDefault(m => (string?)m?["role"] == "user")?["content"]?.GetValue<string>() ?? "";
        // OllamaAgent sends "instruction\n\n【机器快照】\nsnapshot-json".
        var cut = user.IndexOf("【机器快照】", StringComparison.Ordinal);
        var instruction = cut < 0 ? user : user[..cut].Trim();
        JsonNode? snap = null;
        try { if (cut >= 0) snap = JsonNode.Parse(user[(cut + "【机器快照】".Length)..]); } catch (JsonException) { }

        var top = snap?["topDirs"] as JsonArray;
        var reply = new StringBuilder(top is { Count: > 0 }
            ? $"快照里最大的目录是 {top[0]?["path"]}，占 {top[0]?["size"]}。"
            : "快照里没有目录数据，没法指出谁最占地方。");
        if (instruction.Contains("清理") || instruction.Contains("clean", StringComparison.OrdinalIgnoreCase))
        {
            var idx = (snap?["cleanPlans"] as JsonArray ?? new JsonArray())
                .Where(p => (string?)p?["kind"] == "quarantine")
                .Select(p => p!["idx"]!.ToString()).ToList();
            reply.Append("\nACTIONS_INDEX:").Append(idx.Count > 0 ? string.Join(",", idx) : "无");
        }
        return (200, new JsonObject
        {
            ["model"] = model,
            ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = reply.ToString() },
            ["done"] = true,
        });
    }
}
