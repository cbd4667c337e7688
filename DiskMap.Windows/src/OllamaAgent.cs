/*
 * Sends a user instruction and a machine snapshot to a local Ollama server and returns the first
 * non-empty chat reply. Chat asks ModelsAsync for the installed model names, then posts a
 * non-streaming chat request to each model in turn until one returns message content. The system
 * prompt fixes the reply language and asks for trailing ACTIONS or ACTIONS_INDEX lines, which the
 * caller has to parse and have the user approve. Every failure comes back as (false, reason)
 * rather than as an exception.
 */
using System.Text;
using System.Text.Json;

namespace DiskMap.Windows;

/// <summary>本地 Ollama 对话 agent，把扫描摘要喂给它，让它用简体中文给出可执行建议。</summary>
public static class OllamaAgent
{
    private const string Base = "http://localhost:11434";

    /// <summary>
    /// One client is shared by all calls. The four-minute timeout lets a local model finish a whole
    /// non-streamed answer; when it expires, the exception reaches Chat's outer catch.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(4) };

    public static async Task<List<string>> ModelsAsync()
    {
        // Any failure, such as an unreachable server or a reply without a models array, yields an
        // empty list, which Chat reports as no usable model.
        try
        {
            var json = await Http.GetStringAsync($"{Base}/api/tags");
            using var doc = JsonDocument.Parse(json);
            var list = new List<string>();
            foreach (var m in doc.RootElement.GetProperty("models").EnumerateArray())
            {
                var name = m.GetProperty("name").GetString() ?? "";
                // Names containing embed, bge or ocr, in any letter case, are left out, so Chat
                // never sends a conversation to them.
                if (name.Contains("embed", StringComparison.OrdinalIgnoreCase) || name.Contains("bge", StringComparison.OrdinalIgnoreCase) || name.Contains("ocr", StringComparison.OrdinalIgnoreCase)) continue;
                list.Add(name);
            }
            return list;
        }
        catch { return new(); }
    }

    /// <summary>逐一尝试可用对话模型，直到拿到有效回复。</summary>
    public static async Task<(bool Ok, string Text)> Chat(string instruction, string context)
    {
        try
        {
            var models = await ModelsAsync();
            if (models.Count == 0) return (false, "Ollama 在线但没找到可用对话模型");
            const string sys = """
你是一台 Windows 电脑的磁盘/系统管家。用户给出机器快照 JSON 和一句话指令。只基于快照里的事实回答，禁止编造路径或数字；给建议时分步、可执行、标注风险；与磁盘无关的问题也可以答（进程/启动项/硬件），同样只用快照事实。回答用简体中文，简洁。

你具有软件分析能力：快照里的 installedApps 包含用户全部已安装软件（名称/位置/是否在C盘）。
- 被问"软件分类"时：按用途分组（游戏/开发/办公/系统工具/驱动/其他），统计各类数量，指出重复或冗余。
- 被问"分析C盘"时：结合 topDirs 和 installedApps.cDrive，指出谁在吃 C 盘空间，哪些可移/哪些不能。
- 被问"是否该装某软件到C盘"时：看已装同类软件（重名或同类型），C 盘剩余空间，给出明确建议。

当用户指令需要你执行操作时，在回答的最末尾另起一行输出动作协议，格式严格如下（单行 JSON）：
ACTIONS:{"ops":[{"op":"merge","parent":"F:\\","targetName":"Projects"},{"op":"quarantine","paths":["C:\\path\\cache"]}]}
可用操作（只能引用快照 mergeGroups / cleanPlans 里已存在的项，路径必须逐字复制，禁止自造）：
- merge：把 parent 盘符下的归并组合并到 targetName（targetName 必须取自该组 dirs 之一）
- quarantine：把 paths（逐字来自 cleanPlans 中 kind=quarantine 的 path）移入隔离区，可撤回
纯咨询就不要输出 ACTIONS 行。不可逆操作（清空回收站/删除）只能口头建议，不得写进 ACTIONS。
清理类动作优先用编号协议（更稳）：只从快照 cleanPlans 的 idx 里选，最后单独输出一行 `ACTIONS_INDEX:2,5`（没有合适的输出 `ACTIONS_INDEX:无`）。注意：ACTIONS 只是建议，必须等用户在界面批准后才执行，回复里不要声称已完成操作。
""";
            // The instruction comes first, then the snapshot JSON under its own header, all in one
            // user message.
            string user = $"{instruction}\n\n【机器快照】\n{context}";
            string? last = null;
            foreach (var model in models)
            {
                // stream=false makes the server answer with a single JSON object, so
                // message.content can be read in one parse.
                var payload = JsonSerializer.Serialize(new { model, stream = false, messages = new object[] { new { role = "system", content = sys }, new { role = "user", content = user } } });
                var resp = await (await Http.PostAsync($"{Base}/api/chat", new StringContent(payload, Encoding.UTF8, "application/json"))).Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(resp);
                if (doc.RootElement.TryGetProperty("message", out var m) && m.TryGetProperty("content", out var c))
                {
                    var txt = c.GetString();
                    if (!string.IsNullOrEmpty(txt)) return (true, txt);
                }
                // Only the last model's reason survives. It is either the server's error field or
                // the first 120 characters of the raw body, so a 500-character body is cut to 120.
                last = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : resp[..Math.Min(120, resp.Length)];
            }
            return (false, "所有模型都失败了：" + last);
        }
        catch (Exception ex) { return (false, "Ollama 不可达：" + ex.Message); }
    }
}
