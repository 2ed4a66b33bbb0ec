using System.Text.Json.Nodes;
using OrrisServer;

namespace SolnoRo.Tests;

/// <summary>Xray JSON subscriptions for tests, built as the stand-in server builds its own.</summary>
internal static class Subs
{
    public const string De = "\U0001F1E9\U0001F1EA", Fi = "\U0001F1EB\U0001F1EE", Ru = "\U0001F1F7\U0001F1FA", Nl = "\U0001F1F3\U0001F1F1";

    public static string Json(params ServerDef[] servers) =>
        new JsonArray(servers.Select(s => (JsonNode)s.ToXray()).ToArray()).ToJsonString();
}
