/*
 * Table tests for the two pure rule sets: how OutcomeClassifier turns a queued event and an HTTP
 * reply into a SendKind, and how CaptureMaps.Family groups game name tokens.
 */
using Xunit;

namespace ValheimHub.Tests;

public sealed class RuleTests
{
    /// <summary>
    /// Rows trace the rules. A network error or a 403, 422, 429 or 5xx is retryable. Adopt needs
    /// the exact JSON error text plus a run_id, so lowercase plain text is terminal. StaleRun needs
    /// an event that still has a run id, has not been stale-retried yet, and got one of the two run
    /// errors as JSON; otherwise a 404 or 409 is terminal.
    /// </summary>
    [Theory]
    [InlineData("run_start", null, false, true, 0, "", SendKind.Retryable)]
    [InlineData("run_start", null, false, false, 201, "{\"run_id\":7}", SendKind.Success)]
    [InlineData("boss_kill", 3, false, false, 429, "", SendKind.Retryable)]
    [InlineData("death", 3, false, false, 502, "Run not found", SendKind.Retryable)]
    [InlineData("boss_kill", 3, false, false, 409, "Run is not active", SendKind.Terminal)]
    [InlineData("boss_kill", 3, false, false, 403, "", SendKind.Retryable)]
    [InlineData("run_start", null, false, false, 409, "{\"error\":\"Active run already exists\",\"run_id\":4}", SendKind.Adopt)]
    [InlineData("run_start", null, false, false, 409, "active run already exists", SendKind.Terminal)]
    [InlineData("death", 3, false, false, 404, "{\"error\":\"Run not found\"}", SendKind.StaleRun)]
    [InlineData("death", 3, false, false, 409, "{\"error\":\"Run is not active\"}", SendKind.StaleRun)]
    [InlineData("death", 3, true, false, 404, "{\"error\":\"Run not found\"}", SendKind.Terminal)]
    [InlineData("death", null, false, false, 404, "{\"error\":\"Run not found\"}", SendKind.Terminal)]
    [InlineData("death", 3, false, false, 404, "{\"error\":\"Not found\"}", SendKind.Terminal)]
    [InlineData("death", 3, false, false, 422, "", SendKind.Retryable)]
    public void ClassifierDecidesEachReply(string kind, int? runId, bool staleRetried, bool networkError, int status, string body, SendKind expected)
    {
        var item = new QueuedEvent { Kind = kind, RunId = runId, StaleRetried = staleRetried };
        var result = OutcomeClassifier.Classify(item, new HttpReply { NetworkError = networkError, Status = status, Body = body });
        Assert.Equal(expected, result.Kind);
        // On adoption, the run id is read from the reply body, 4 in that row.
        if (expected == SendKind.Adopt) Assert.Equal(4, result.RunId);
    }

    /// <summary>
    /// A known boss token maps to "Boss", non-enemy prefixes still group ("$draugr_elite"), and a
    /// bare "$enemy_" has no family.
    /// </summary>
    [Theory]
    [InlineData("$enemy_troll", "Troll")]
    [InlineData("$enemy_goblinking", "Boss")]
    [InlineData("$draugr_elite", "Draugr")]
    [InlineData("$enemy_deer", "Animal")]
    [InlineData("$enemy_", null)]
    public void FamilyGroupsGameNames(string token, string expected) => Assert.Equal(expected, CaptureMaps.Family(token));
}
