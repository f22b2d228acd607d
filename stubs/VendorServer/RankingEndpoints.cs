// Stand-in for the vendor's benchmark ranking server (api/zalberio/submit.php, api/zalberio/public-name.php
// and the ranking page): keeps the PC benchmarks in memory, one entry per installation, checks public
// names, computes the overall score from the part scores and the rank among all entries.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VendorServer;

internal static class RankingEndpoints
{
    // The part weights of the overall score, the same the app uses for its local total.
    private static readonly (string Part, double Weight)[] Weights =
        [("cpu", 0.25), ("gpu", 0.25), ("ram", 0.15), ("storage", 0.15), ("mainboard", 0.10), ("stability", 0.07), ("thermal", 0.03)];

    private sealed record Entry(string BenchmarkId, string InstallationId, string PublicName, string ProductName, int OverallScore);

    public static void Map(VendorServerHost host)
    {
        var entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        var lastId = 0;

        host.Map("/api/zalberio/submit.php", async context =>
        {
            var body = await ReadAsync(context);
            var installationId = Text(body, "installation_id");
            var publicName = Text(body, "public_name");
            if (body == null || Text(body, "category") != "pc" || installationId.Length == 0)
            {
                await WriteAsync(context, 400, new JsonObject { ["message"] = "Ungültige Benchmark-Übertragung." });
                return;
            }

            var scores = body["scores"] as JsonObject;
            var complete = body["is_complete"] is JsonValue flag && flag.TryGetValue<bool>(out var isComplete) && isComplete;
            double total = 0;
            foreach (var (part, weight) in Weights)
            {
                if (scores?[part] is JsonValue value && value.TryGetValue<double>(out var score) && score > 0)
                    total += score * weight;
                else
                    complete = false;
            }
            if (!complete)
            {
                await WriteAsync(context, 422, new JsonObject { ["message"] = "Der Benchmark ist unvollständig und wird nicht ins Ranking übernommen." });
                return;
            }
            if (publicName.Length < 5)
            {
                await WriteAsync(context, 400, new JsonObject { ["message"] = "Der öffentliche Gerätename braucht mindestens 5 Zeichen." });
                return;
            }

            var overall = (int)Math.Round(total);
            Entry? entry = null;
            var rank = 0;
            lock (entries)
            {
                // A name held by another installation is refused; a new result replaces the
                // installation's previous entry and name.
                if (!entries.Values.Any(x => x.InstallationId != installationId && x.PublicName.Equals(publicName, StringComparison.OrdinalIgnoreCase)))
                {
                    entry = new Entry($"PC-{++lastId:D6}", installationId, publicName, Text(body, "product_name"), overall);
                    entries[installationId] = entry;
                    rank = 1 + entries.Values.Count(x => x.OverallScore > overall);
                }
            }
            if (entry == null)
            {
                await WriteAsync(context, 409, new JsonObject { ["message"] = $"Der öffentliche Gerätename „{publicName}“ wird bereits von einem anderen Gerät verwendet." });
                return;
            }

            await WriteAsync(context, 200, new JsonObject
            {
                ["success"] = true,
                ["is_complete"] = true,
                ["overall_score"] = overall,
                ["benchmark_id"] = entry.BenchmarkId,
                ["ranking_url"] = $"{host.BaseUrl}/zalberio-ranking/?benchmark={entry.BenchmarkId}&rank={rank}"
            });
        });

        host.Map("/api/zalberio/public-name.php", async context =>
        {
            var body = await ReadAsync(context);
            var installationId = Text(body, "installation_id");
            if (body == null || installationId.Length == 0)
            {
                await WriteAsync(context, 400, new JsonObject { ["message"] = "Ungültige Anfrage." });
                return;
            }

            var name = Text(body, "public_name");
            Entry? own, owner;
            lock (entries)
            {
                entries.TryGetValue(installationId, out own);
                owner = entries.Values.FirstOrDefault(x => x.PublicName.Equals(name, StringComparison.OrdinalIgnoreCase));
            }
            if (body["lookup_only"] is JsonValue lookup && lookup.TryGetValue<bool>(out var lookupOnly) && lookupOnly)
            {
                await WriteAsync(context, 200, new JsonObject { ["current_public_name"] = own?.PublicName ?? "" });
                return;
            }

            var (available, owned, message) =
                name.Length < 5 ? (false, false, "Mindestens 5 Zeichen erforderlich.")
                : owner == null ? (true, false, "Der Name ist verfügbar.")
                : owner.InstallationId == installationId ? (true, true, "Das ist bereits dein Rankingname.")
                : (false, false, "Dieser Name wird bereits von einem anderen Gerät verwendet.");
            await WriteAsync(context, 200, new JsonObject { ["available"] = available, ["owned_by_this_installation"] = owned, ["message"] = message });
        });

        host.Map("/zalberio-ranking/", async context =>
        {
            var html = new StringBuilder("<!DOCTYPE html><html lang=\"de\"><head><meta charset=\"utf-8\"><title>Zalberio Ranking</title></head><body><h1>Zalberio Ranking · PC</h1><table><tr><th>Platz</th><th>Name</th><th>System</th><th>Punkte</th></tr>");
            var highlighted = context.Request.QueryString["benchmark"];
            lock (entries)
            {
                var rank = 0;
                foreach (var entry in entries.Values.OrderByDescending(x => x.OverallScore))
                {
                    html.Append(entry.BenchmarkId == highlighted ? "<tr style=\"font-weight:bold\">" : "<tr>")
                        .Append($"<td>{++rank}</td><td>{WebUtility.HtmlEncode(entry.PublicName)}</td><td>{WebUtility.HtmlEncode(entry.ProductName)}</td><td>{entry.OverallScore}</td></tr>");
                }
            }
            var bytes = Encoding.UTF8.GetBytes(html.Append("</table></body></html>").ToString());
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(bytes);
        });
    }

    private static async Task<JsonObject?> ReadAsync(HttpListenerContext context)
    {
        if (context.Request.HttpMethod != "POST") return null;
        try
        {
            return await JsonNode.ParseAsync(context.Request.InputStream) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string Text(JsonObject? body, string key) =>
        body?[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text.Trim() : string.Empty;

    private static async Task WriteAsync(HttpListenerContext context, int status, JsonObject reply)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply.ToJsonString()));
    }
}
