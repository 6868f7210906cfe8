using System;
using System.Collections.Generic;
using System.Globalization;

namespace ValheimHub
{
    /// <summary>One run of a character.</summary>
    public sealed class CharacterRun
    {
        public int RunId { get; set; }
        public string Id { get; set; } = "";
        public string StartedAt { get; set; } = "";
        public bool DurationApprox { get; set; }
    }

    /// <summary>
    /// Every observed field of one queue item, kept as plain values.
    /// </summary>
    public sealed class QueuedEvent
    {
        public string Id { get; set; } = "";
        public string Kind { get; set; } = "";
        public string CharacterId { get; set; } = "";
        public string OccurredAt { get; set; } = "";
        /// <summary>
        /// New items start as pending.
        /// </summary>
        public string Status { get; set; } = "pending";
        public string StartedAt { get; set; }
        public int? DurationSeconds { get; set; }
        public bool DurationApprox { get; set; }
        public int? RunId { get; set; }
        public string CauseRaw { get; set; }
        public string CauseDisplay { get; set; }
        public string CauseCategory { get; set; }
        public string Biome { get; set; }
        public string BossName { get; set; }
        public int? OffsetSeconds { get; set; }
        public string Seed { get; set; }
        public string GameVersion { get; set; }
        public string ModVersion { get; set; }
        /// <summary>
        /// Set once an item has been through the stale-run path. The classifier then stops
        /// returning StaleRun for it, so a death cannot loop on StaleRun.
        /// </summary>
        public bool StaleRetried { get; set; }
        public string ParkedBody { get; set; }
        public string NextAttemptUtc { get; set; }
        public int Attempts { get; set; }
    }

    /// <summary>
    /// The persisted state: the verified slug and ingest key, the runs per
    /// character, and the queue of events still to send.
    /// </summary>
    public sealed class HubState
    {
        public string Slug { get; set; }
        public string IngestKey { get; set; }
        public List<CharacterRun> Characters { get; set; } = new List<CharacterRun>();
        public List<QueuedEvent> Queue { get; set; } = new List<QueuedEvent>();
    }

    /// <summary>What came back from one send, as decided by the classifier.</summary>
    public sealed class SendResult
    {
        public SendKind Kind { get; set; }
        public int Status { get; set; }
        public string Body { get; set; } = "";
        public int? RunId { get; set; }
    }

    /// <summary>Timestamp shaping for the queue.</summary>
    public static class Clock
    {
        /// <summary>A utc value in the ISO8601Z shape every event occurred_at uses.</summary>
        public static string IsoZ(DateTime utc) =>
            utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        /// <summary>
        /// The wall time between two instants, floored to whole seconds. Zero
        /// when either instant does not parse or the difference is negative.
        /// </summary>
        public static int WallSeconds(string startedAt, string occurredAt)
        {
            DateTime started, occurred;
            // AssumeUniversal reads an input without an offset as UTC. AdjustToUniversal keeps
            // both results in UTC, so the local zone never shifts the difference. The null
            // provider means the current culture is used.
            if (!DateTime.TryParse(startedAt, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out started)) return 0;
            if (!DateTime.TryParse(occurredAt, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out occurred)) return 0;
            // For example, 00:00:00 to 00:01:30.9 gives 90. An occurrence before the start gives
            // 0.
            int seconds = (int)Math.Floor((occurred - started).TotalSeconds);
            return seconds < 0 ? 0 : seconds;
        }
    }

    /// <summary>
    /// The ingest contract's response semantics for each event type, as one
    /// testable function: given the item sent and the status/body that came
    /// back, decide dequeue-with-success, dequeue-with-adoption,
    /// leave-for-retry, dequeue-terminal, or discard-the-stale-run.
    /// </summary>
    public static class OutcomeClassifier
    {
        public static SendResult Classify(QueuedEvent item, HttpReply reply)
        {
            // A default reply with status 0 is also retried, even when NetworkError is not set.
            if (reply.NetworkError || reply.Status == 0) return new SendResult { Kind = SendKind.Retryable, Body = reply.Body };
            // Any 2xx status counts as success. RunId is null when the body carries no numeric
            // run_id.
            if (reply.Status >= 200 && reply.Status < 300) return new SendResult { Kind = SendKind.Success, Status = reply.Status, Body = reply.Body, RunId = HubClient.ReadInt(reply.Body, "run_id") };
            // These are checked before the per-kind rules, so a 429 or 5xx is retried for every
            // event kind.
            if (reply.Status == 429 || reply.Status >= 500) return new SendResult { Kind = SendKind.Retryable, Status = reply.Status, Body = reply.Body };

            // A boss kill is never adopted or treated as stale.
            if (item.Kind == "boss_kill")
            {
                // 400/401/404/409 on a boss kill are final; anything else is retried.
                if (reply.Status == 400 || reply.Status == 401 || reply.Status == 404 || reply.Status == 409)
                    return new SendResult { Kind = SendKind.Terminal, Status = reply.Status, Body = reply.Body };
                return new SendResult { Kind = SendKind.Retryable, Status = reply.Status, Body = reply.Body };
            }

            // Adoption requires this exact, case-sensitive message. Any other 409 on run_start
            // falls through to Terminal.
            if (item.Kind == "run_start" && reply.Status == 409 && reply.Body.IndexOf("Active run already exists", StringComparison.Ordinal) >= 0)
            {
                return new SendResult { Kind = SendKind.Adopt, Status = reply.Status, Body = reply.Body, RunId = HubClient.ReadInt(reply.Body, "run_id") };
            }

            // A death qualifies only if it has a run id, has not already been stale-retried, and
            // matches one of the two messages. Otherwise its 404 or 409 is Terminal.
            if (item.Kind == "death" && item.RunId.HasValue && !item.StaleRetried && (IsRunMissing(reply) || IsRunInactive(reply)))
            {
                return new SendResult { Kind = SendKind.StaleRun, Status = reply.Status, Body = reply.Body };
            }

            if (reply.Status == 400 || reply.Status == 401 || reply.Status == 404 || reply.Status == 409)
                return new SendResult { Kind = SendKind.Terminal, Status = reply.Status, Body = reply.Body };
            // Other 4xx codes, for example 403 or 422, are left for retry.
            return new SendResult { Kind = SendKind.Retryable, Status = reply.Status, Body = reply.Body };
        }

        /// <summary>
        /// Ordinal substring match, so a change in wording or casing of the hub's message stops the
        /// match.
        /// </summary>
        private static bool IsRunMissing(HttpReply reply) => reply.Status == 404 && reply.Body.IndexOf("Run not found", StringComparison.Ordinal) >= 0;

        private static bool IsRunInactive(HttpReply reply) => reply.Status == 409 && reply.Body.IndexOf("Run is not active", StringComparison.Ordinal) >= 0;
    }
}
