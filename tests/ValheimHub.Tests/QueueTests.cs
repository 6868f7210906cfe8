/*
 * These tests drive QueueEngine against a FakeHub, an HttpMessageHandler that answers each request
 * with the next scripted reply. Each test queues events with the Note methods, scripts replies,
 * calls FlushOnce with a fixed clock, and then checks the requests that were sent and the engine's
 * remembered runs and queue. Test runs are not parallel across the whole assembly, because the
 * plugin tests share static game state.
 */
using System.Net;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimHub.Tests;

/// <summary>Records each request and answers with the status and body the test queued.</summary>
public sealed class FakeHub : HttpMessageHandler
{
    /// <summary>
    /// Keeps path-plus-query and body in send order, so a test can index the requests in the order
    /// they were made.
    /// </summary>
    public readonly List<(string Path, string Body)> Requests = new();
    private readonly Queue<(int Status, string Body)> _answers = new();

    public FakeHub Answer(int status, string body)
    {
        _answers.Enqueue((status, body));
        return this;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        Requests.Add((request.RequestUri!.PathAndQuery, request.Content == null ? "" : await request.Content.ReadAsStringAsync(cancel)));
        // Queue.Dequeue throws when no reply is left, so any request beyond those scripted fails
        // the test.
        var (status, body) = _answers.Dequeue();
        return new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body) };
    }
}

public sealed class QueueTests : IDisposable
{
    private const string Start = "2026-01-01T00:00:00Z";
    /// <summary>
    /// Ten minutes after Start; the flushes use this instead of the real clock.
    /// </summary>
    private static readonly DateTime Now = new DateTime(2026, 1, 1, 0, 10, 0, DateTimeKind.Utc);
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly FakeHub _hub = new();
    private readonly QueueEngine _engine;
    private readonly HubClient _client;

    public QueueTests()
    {
        _engine = new QueueEngine(new StateStore(Path.Combine(_dir, "valheimhub.state.json")));
        _client = new HubClient("http://localhost/", "key", new HttpClient(_hub));
    }

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task RunStartIsRememberedAndDeathEndsIt()
    {
        _engine.NoteRunStart("Ragnar", Start, "seed", "0.221.4", "0.1.1");
        // The second reply is used by the death sent in the next flush.
        _hub.Answer(201, "{\"run_id\":7}").Answer(201, "{}");
        await _engine.FlushOnce(_client, Now);
        Assert.Equal(7, Assert.Single(_engine.State.Characters).RunId);

        _engine.NoteDeath("Ragnar", "2026-01-01T00:01:30Z", "Troll", "0.221.4", "0.1.1");
        await _engine.FlushOnce(_client, Now);
        Assert.Equal("/api/v1/ingest/death", _hub.Requests[1].Path);
        Assert.Contains("\"run_id\":7", _hub.Requests[1].Body);
        // The death at 00:01:30 in a run started at 00:00:00 gives 90 seconds.
        Assert.Contains("\"duration_seconds\":90", _hub.Requests[1].Body);
        // A death is expected to close the run, so the character's remembered run goes away.
        Assert.Empty(_engine.State.Characters);
        Assert.Empty(_engine.State.Queue);
    }

    [Fact]
    public async Task BossKillWaitsBehindItsRunStart()
    {
        // The boss kill is queued ahead of its run start on purpose.
        _engine.NoteBossKill("Ragnar", "2026-01-01T00:00:30Z", "Eikthyr", "0.221.4", "0.1.1");
        _engine.NoteRunStart("Ragnar", Start, null, "0.221.4", "0.1.1");
        _hub.Answer(201, "{\"run_id\":7}").Answer(201, "{}");

        await _engine.FlushOnce(_client, Now);
        // The first flush is expected to send nothing; only after the next two flushes have both
        // the start and the boss kill gone out.
        Assert.Empty(_hub.Requests);
        await _engine.FlushOnce(_client, Now);
        await _engine.FlushOnce(_client, Now);

        Assert.Equal(new[] { "/api/v1/ingest/run_start", "/api/v1/ingest/boss_kill" }, _hub.Requests.Select(r => r.Path));
        Assert.Contains("\"run_id\":7", _hub.Requests[1].Body);
        // The kill at 00:00:30 is 30 seconds after the run started at 00:00:00.
        Assert.Contains("\"offset_seconds\":30", _hub.Requests[1].Body);
        Assert.Empty(_engine.State.Queue);
    }

    [Fact]
    public async Task ActiveRunIsAdoptedWithItsStartTime()
    {
        _engine.NoteRunStart("Ragnar", "2026-01-01T00:05:00Z", null, "0.221.4", "0.1.1");
        // A 409 that names run 12 is expected to lead to a verify call for the slug, then a
        // listing of that streamer's active runs. Run 12's started_at is taken from that listing,
        // so the adopted start is 00:00:00 and not the event's 00:05:00.
        _hub.Answer(409, "{\"error\":\"Active run already exists\",\"run_id\":12}")
            .Answer(200, "{\"streamer_slug\":\"sam\"}")
            .Answer(200, "{\"runs\":[{\"id\":3,\"started_at\":\"x\"},{\"id\":12,\"started_at\":\"" + Start + "\"}]}");

        await _engine.FlushOnce(_client, Now);

        Assert.Equal("/api/v1/streamers/sam/runs?outcome=active", _hub.Requests[2].Path);
        var run = Assert.Single(_engine.State.Characters);
        Assert.Equal((12, Start, false), (run.RunId, run.StartedAt, run.DurationApprox));
        Assert.Empty(_engine.State.Queue);
    }

    [Fact]
    public async Task OutcomesRetryParkOrResendWithoutStaleRun()
    {
        _engine.NoteRunStart("Ragnar", Start, null, "0.221.4", "0.1.1");
        _hub.Answer(503, "busy");
        await _engine.FlushOnce(_client, Now);
        var start = Assert.Single(_engine.State.Queue);
        // After one 503, the next attempt is due 4 seconds later; a flush at 3 seconds must not
        // resend.
        Assert.Equal(("pending", Clock.IsoZ(Now.AddSeconds(4))), (start.Status, start.NextAttemptUtc));
        await _engine.FlushOnce(_client, Now.AddSeconds(3));
        Assert.Single(_hub.Requests);

        _hub.Answer(401, "bad key");
        await _engine.FlushOnce(_client, Now.AddSeconds(4));
        // A 401 parks the event and keeps the reply body.
        Assert.Equal(("parked", "bad key"), (start.Status, start.ParkedBody));

        _engine.State.Characters.Add(new CharacterRun { Id = "Bjorn", RunId = 5, StartedAt = Start });
        _engine.NoteDeath("Bjorn", Start, "Troll", "0.221.4", "0.1.1");
        // Only two replies are queued. If the parked start were sent again, the FakeHub would run
        // out of replies and throw, so this flush also shows that parked events are left alone.
        _hub.Answer(404, "{\"error\":\"Run not found\"}").Answer(201, "{}");
        await _engine.FlushOnce(_client, Now);
        Assert.Contains("\"run_id\":5", _hub.Requests[2].Body);
        // After "Run not found", the death is expected to go again without the remembered run id,
        // and the run is dropped.
        Assert.DoesNotContain("run_id", _hub.Requests[3].Body);
        Assert.Equal(new[] { start }, _engine.State.Queue);
    }

    [Fact]
    public void StateSurvivesRestartAndCorruptFileStartsEmpty()
    {
        var state = new HubState { Slug = "sam", IngestKey = "key" };
        state.Characters.Add(Filled(new CharacterRun()));
        state.Queue.Add(Filled(new QueuedEvent()));
        var store = new StateStore(Path.Combine(_dir, "valheimhub.state.json"));
        store.Save(new HubState());
        // The second save must fully replace the first, empty one.
        store.Save(state);

        var loaded = store.Load();
        Assert.Equal(("sam", "key"), (loaded.Slug, loaded.IngestKey));
        foreach (var p in typeof(CharacterRun).GetProperties()) Assert.Equal(p.GetValue(state.Characters[0]), p.GetValue(loaded.Characters.Single()));
        foreach (var p in typeof(QueuedEvent).GetProperties()) Assert.Equal(p.GetValue(state.Queue[0]), p.GetValue(loaded.Queue.Single()));

        // A truncated JSON file is expected to load as an empty state instead of throwing.
        File.WriteAllText(store.Path, "{\"Queue\":[{\"Id\":");
        Assert.Empty(store.Load().Queue);
    }

    /// <summary>Every property set to a value of its own, strings with characters JSON escapes.</summary>
    private static T Filled<T>(T item)
    {
        // Properties that are neither string nor bool get 1, 2, 3 and so on in reflection order,
        // so no two share a number.
        int n = 1;
        foreach (var p in typeof(T).GetProperties())
            p.SetValue(item, p.PropertyType == typeof(string) ? p.Name + " \"\\\u00e9\n" : p.PropertyType == typeof(bool) ? (object)true : n++);
        return item;
    }
}
