// Stand-in for the hub's ingest API, which can't be had here: the routes that HubClient calls,
// with runs, deaths and boss kills kept in memory and each recorded event printed on one line.
// It accepts the keys given at its start, each with the streamer slug that it belongs to:
//   dotnet run --project stubs/Hub -- --urls http://127.0.0.1:5080 --key KEY=SLUG
using System.Text.Json;
using System.Text.Json.Nodes;

var keys = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i++)
    if (args[i] == "--key" && args[i + 1].Split('=', 2) is [var key, var slug]) keys[key] = slug;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var gate = new object();
var runs = new List<Run>();
var events = new List<JsonObject>();
var answers = new Dictionary<string, (int Status, string Body)>();

app.MapGet("/api/v1/ingest/verify", (HttpRequest request) =>
    SlugOf(request) is string slug ? Reply(200, new { streamer_slug = slug }) : Reply(401, new { error = "Invalid ingest key" }));

app.MapPost("/api/v1/ingest/{kind}", async (string kind, HttpRequest request) =>
{
    if (SlugOf(request) is not string slug) return Reply(401, new { error = "Invalid ingest key" });
    if (kind is not ("run_start" or "death" or "boss_kill")) return Reply(404, new { error = "Not found" });
    JsonObject? body;
    try { body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject; }
    catch (JsonException) { body = null; }
    if (body == null) return Reply(400, new { error = "Body is not a JSON object" });
    lock (gate)
    {
        // Only what was recorded is remembered, so a rejected event may be sent again.
        string memo = slug + " " + kind + " " + Text(body, "idempotency_id");
        if (Text(body, "idempotency_id") != null && answers.TryGetValue(memo, out var first))
            return Results.Content(first.Body, "application/json", null, first.Status);
        var (status, answer) = Record(kind, slug, body);
        string json = JsonSerializer.Serialize(answer);
        if (status == 201 && Text(body, "idempotency_id") != null) answers[memo] = (status, json);
        return Results.Content(json, "application/json", null, status);
    }
});

app.MapGet("/api/v1/streamers/{slug}/runs", (string slug, string? outcome) =>
{
    if (!keys.ContainsValue(slug)) return Reply(404, new { error = "Streamer not found" });
    lock (gate)
    {
        return Reply(200, new
        {
            runs = runs.Where(r => r.Slug == slug && (outcome == null || r.Outcome == outcome))
                .Select(r => new { id = r.Id, started_at = r.StartedAt, seed = r.Seed, outcome = r.Outcome, boss_kills = r.Bosses }).ToList(),
        });
    }
});

app.Run();

(int, object) Record(string kind, string slug, JsonObject body)
{
    int? runId = body["run_id"] is JsonValue value && value.TryGetValue(out int number) ? number : null;
    Run? run = runs.FirstOrDefault(r => r.Id == runId && r.Slug == slug);
    switch (kind)
    {
        case "run_start":
            if (Text(body, "started_at") is not string startedAt) return (400, new { error = "started_at is required" });
            if (runs.FirstOrDefault(r => r.Slug == slug && r.Outcome == "active") is Run active)
                return (409, new { error = "Active run already exists", run_id = active.Id });
            run = new Run { Id = runs.Count + 1, Slug = slug, StartedAt = startedAt, Seed = Text(body, "seed") };
            runs.Add(run);
            break;
        case "death":
            if (Text(body, "occurred_at") == null || Text(body, "cause_raw") == null) return (400, new { error = "occurred_at and cause_raw are required" });
            if (runId != null && run == null) return (404, new { error = "Run not found" });
            if (run != null && run.Outcome != "active") return (409, new { error = "Run is not active" });
            if (run != null) run.Outcome = "died";
            break;
        default:
            if (Text(body, "boss_name") is not string boss || runId == null) return (400, new { error = "boss_name and run_id are required" });
            if (run == null) return (404, new { error = "Run not found" });
            run.Bosses.Add(boss);
            break;
    }
    events.Add(body);
    Console.WriteLine(kind + " run=" + (run?.Id.ToString() ?? "none") + " " + string.Join(" ", body.Select(p => p.Key + "=" + p.Value?.ToJsonString())));
    return (201, kind == "run_start" ? new { run_id = run!.Id } : new { id = events.Count });
}

string? SlugOf(HttpRequest request)
{
    string header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && keys.TryGetValue(header.Substring("Bearer ".Length), out var slug) ? slug : null;
}

static string? Text(JsonObject body, string name) =>
    body[name] is JsonValue value && value.TryGetValue(out string? text) && !string.IsNullOrWhiteSpace(text) ? text : null;

static IResult Reply(int status, object body) => Results.Json(body, statusCode: status);

sealed class Run
{
    public int Id;
    public string Slug = "";
    public string StartedAt = "";
    public string? Seed;
    public string Outcome = "active";
    public List<string> Bosses = new();
}
