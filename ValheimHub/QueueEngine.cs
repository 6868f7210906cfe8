/*
 * Keeps a persisted queue of run-start, death and boss-kill events and sends it to a HubClient one
 * item at a time. The Note methods check and trim their input, drop duplicates, append a pending
 * QueuedEvent and save the whole HubState. FlushOnce takes the first pending item, holds back if
 * its NextAttemptUtc is still ahead, sends it and passes the classified reply to Apply. The
 * Characters list links each character id to the run id learned from a successful or adopted run
 * start, and later deaths and boss kills read that link. Edits to the queue and character list
 * happen under _gate, while network calls and logging run outside it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ValheimHub
{
    // Host owns sequencing: retry cadence, run adoption, drain order. Injected clock so the
    // next-attempt logic is testable without real sleeps.
    public sealed class QueueEngine
    {
        private readonly StateStore _store;
        private readonly Func<string, Task> _log;
        /// <summary>
        /// Serializes queue and character-list edits between the Note methods and flushing; no
        /// locked block awaits, so sends and logging run with the lock released.
        /// </summary>
        private readonly object _gate = new object();

        /// <summary>
        /// Loaded once in the constructor and then changed in place; this same object is what every
        /// Save writes back.
        /// </summary>
        public HubState State { get; }

        public QueueEngine(StateStore store, Func<string, Task> log = null)
        {
            _store = store;
            // A missing log sink becomes a no-op, so the awaits on _log below never hit null.
            _log = log ?? (_ => Task.CompletedTask);
            State = store.Load();
        }

        /// <summary>
        /// Queues a run start only when the character has no remembered run and no unsent
        /// run_start, so repeated notices before the server answers give one event; the seed is
        /// trimmed and cut to 64 characters, or null if blank.
        /// </summary>
        public void NoteRunStart(string characterId, string startedAt, string seed, string gameVersion, string modVersion)
        {
            if (string.IsNullOrWhiteSpace(characterId)) return;
            lock (_gate)
            {
                if (State.Characters.Any(c => c.Id == characterId)) return;
                if (State.Queue.Any(q => q.Status == "pending" && q.Kind == "run_start" && q.CharacterId == characterId)) return;
                State.Queue.Add(new QueuedEvent
                {
                    Id = Guid.NewGuid().ToString(),
                    Kind = "run_start",
                    CharacterId = characterId,
                    OccurredAt = startedAt,
                    StartedAt = startedAt,
                    Seed = TrimOptional(seed, 64),
                    GameVersion = gameVersion,
                    ModVersion = modVersion,
                });
                _store.Save(State);
            }
        }

        public void NoteDeath(string characterId, string occurredAt, string causeRaw, string gameVersion, string modVersion,
            string causeDisplay = null, string causeCategory = null, string biome = null)
        {
            if (string.IsNullOrWhiteSpace(characterId)) return;
            lock (_gate)
            {
                // A remembered run supplies the run id, a duration from Clock.WallSeconds between
                // its start and occurredAt, and its approximate flag; without one, duration and
                // run id stay null and the flag false.
                var run = State.Characters.FirstOrDefault(c => c.Id == characterId);
                int? duration = null;
                bool approx = false;
                if (run != null && !string.IsNullOrEmpty(run.StartedAt))
                {
                    duration = Clock.WallSeconds(run.StartedAt, occurredAt);
                    approx = run.DurationApprox;
                }

                // Deaths are not deduplicated: each call adds a new event.
                State.Queue.Add(new QueuedEvent
                {
                    Id = Guid.NewGuid().ToString(),
                    Kind = "death",
                    CharacterId = characterId,
                    OccurredAt = occurredAt,
                    DurationSeconds = duration,
                    DurationApprox = approx,
                    RunId = run?.RunId,
                    CauseRaw = Trim(causeRaw, 120),
                    CauseDisplay = TrimOptional(causeDisplay, 120),
                    CauseCategory = TrimOptional(causeCategory, 64),
                    Biome = TrimOptional(biome, 64),
                    GameVersion = gameVersion,
                    ModVersion = modVersion,
                });
                _store.Save(State);
            }
        }

        public void NoteBossKill(string characterId, string occurredAt, string bossName, string gameVersion, string modVersion)
        {
            if (string.IsNullOrWhiteSpace(characterId)) return;
            var name = TrimOptional(bossName, 64);
            // A boss name that is blank after trimming gives no event.
            if (name == null) return;
            lock (_gate)
            {
                // Dedupe against a still-pending kill of the same boss on this character. Once
                // a kill has been sent the key is forgotten, so a genuine reset-and-rekill later
                // is not silently eaten.
                if (State.Queue.Any(q => q.Status == "pending" && q.Kind == "boss_kill" && q.CharacterId == characterId && q.BossName == name)) return;
                State.Queue.Add(new QueuedEvent
                {
                    Id = Guid.NewGuid().ToString(),
                    Kind = "boss_kill",
                    CharacterId = characterId,
                    OccurredAt = occurredAt,
                    BossName = name,
                    GameVersion = gameVersion,
                    ModVersion = modVersion,
                });
                _store.Save(State);
            }
        }

        // Sends at most one due pending item and applies the outcome, then persists.
        public async Task FlushOnce(HubClient client, DateTime utcNow)
        {
            // Carries PrepareBossKill's verdict out of the lock: null means send, the other values
            // mean the item was already dropped or moved and saved.
            string bossHold = null;
            QueuedEvent head;
            lock (_gate)
            {
                // Parked items are passed over, but a pending head that is not yet due blocks
                // everything behind it.
                head = State.Queue.FirstOrDefault(q => q.Status == "pending");
                if (head == null) return;
                // An unreadable NextAttemptUtc counts as due. Example: NextAttemptUtc 10:00:08Z
                // with utcNow 10:00:05 returns here; at 10:00:08 the item is sent.
                if (head.NextAttemptUtc != null &&
                    DateTime.TryParse(head.NextAttemptUtc, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var next) &&
                    next > utcNow) return;
                if (head.Kind == "boss_kill") bossHold = PrepareBossKill(head);
            }

            if (bossHold == "skip-approx")
            {
                await _log("boss_kill skipped, start time approximate");
                return;
            }
            if (bossHold == "skip")
            {
                await _log("boss_kill skipped, no run id");
                return;
            }
            if (bossHold == "wait") return;

            // Any kind other than run_start or boss_kill is posted as a death.
            HttpReply reply;
            if (head.Kind == "run_start") reply = await client.PostRunStart(head);
            else if (head.Kind == "boss_kill") reply = await client.PostBossKill(head);
            else reply = await client.PostDeath(head);

            var result = OutcomeClassifier.Classify(head, reply);
            await Apply(client, head, result, utcNow);

            // Apply never saves, so this single write persists whatever outcome it recorded.
            lock (_gate)
            {
                _store.Save(State);
            }
        }

        /// <summary>
        /// Maps a classified reply onto the queue: success removes the item, Adopt resolves the
        /// run, StaleRun retries once without a run id, Retryable schedules a later attempt, and
        /// anything else parks the item so it stops blocking the head.
        /// </summary>
        private async Task Apply(HubClient client, QueuedEvent item, SendResult result, DateTime utcNow)
        {
            switch (result.Kind)
            {
                case SendKind.Success:
                    lock (_gate)
                    {
                        // Only a run start whose reply carries a run id is remembered, with an
                        // exact start time; without a run id the item is still removed.
                        if (item.Kind == "run_start" && result.RunId != null)
                        {
                            Remember(item.CharacterId, result.RunId.Value, item.StartedAt ?? item.OccurredAt, false);
                        }
                        if (item.Kind == "death")
                        {
                            // Forgetting the character after a delivered death lets the next
                            // NoteRunStart for that character queue again.
                            Forget(item.CharacterId);
                        }
                        State.Queue.Remove(item);
                    }
                    await _log(item.Kind + " accepted");
                    break;

                case SendKind.Adopt:
                    await Adopt(client, item, result, utcNow);
                    break;

                case SendKind.StaleRun:
                    lock (_gate)
                    {
                        // The run link is dropped and the death is posted again at once without a
                        // run id.
                        item.StaleRetried = true;
                        item.RunId = null;
                        Forget(item.CharacterId);
                    }
                    var retry = await client.PostDeath(item);
                    var second = OutcomeClassifier.Classify(item, retry);
                    // A second stale answer is turned into Terminal, which parks the item, so the
                    // recursion stops after one retry.
                    if (second.Kind == SendKind.StaleRun) second.Kind = SendKind.Terminal;
                    await Apply(client, item, second, utcNow);
                    break;

                case SendKind.Retryable:
                    lock (_gate)
                    {
                        item.Attempts += 1;
                        // Delay doubles per attempt and is capped: attempts 1 to 4 wait 4, 8, 16
                        // and 32 seconds, and from attempt 5 on 2 << 5 = 64 is clamped to 60.
                        int delay = Math.Min(60, 2 << Math.Min(item.Attempts, 5));
                        item.NextAttemptUtc = Clock.IsoZ(utcNow.AddSeconds(delay));
                    }
                    await _log(item.Kind + " retry " + result.Status);
                    break;

                default:
                    lock (_gate)
                    {
                        // The reply body is kept with the item; parked items stay in the saved
                        // file but FlushOnce never picks them again.
                        item.Status = "parked";
                        item.ParkedBody = result.Body;
                    }
                    await _log(item.Kind + " parked " + result.Status);
                    break;
            }
        }

        /// <summary>
        /// Runs under _gate for a boss kill at the head of the queue; returns null to send it, or a
        /// reason string after removing or moving it and saving.
        /// </summary>
        private string PrepareBossKill(QueuedEvent item)
        {
            var run = State.Characters.FirstOrDefault(c => c.Id == item.CharacterId);
            // With an approximate run start the offset would be approximate too, so the kill is
            // dropped instead of sent.
            if (run != null && run.RunId != 0 && run.DurationApprox)
            {
                State.Queue.Remove(item);
                _store.Save(State);
                return "skip-approx";
            }

            if (run != null && run.RunId != 0)
            {
                item.RunId = run.RunId;
                // The offset is computed only once, so a retried item keeps its first value.
                if (item.OffsetSeconds == null) item.OffsetSeconds = Clock.WallSeconds(run.StartedAt, item.OccurredAt);
                return null;
            }

            // No run is known yet: if this character's run start is still queued, the kill moves
            // to just after it so the next flush sends the start first. Example: queue [kill,
            // start] becomes [start, kill].
            var pendingStart = State.Queue.FirstOrDefault(q => q.Status == "pending" && q.Kind == "run_start" && q.CharacterId == item.CharacterId);
            if (pendingStart != null && pendingStart != item)
            {
                State.Queue.Remove(item);
                int index = State.Queue.IndexOf(pendingStart);
                State.Queue.Insert(index + 1, item);
                _store.Save(State);
                return "wait";
            }

            // With no run and no pending start there is nothing to attach the kill to, so it is
            // dropped.
            State.Queue.Remove(item);
            _store.Save(State);
            return "skip";
        }

        /// <summary>
        /// Handles an Adopt outcome for a run start: the reply's run id is remembered and the item
        /// removed, with the start time defaulting to utcNow marked approximate unless a slug is
        /// available and FetchStartedAt returns a value.
        /// </summary>
        private async Task Adopt(HubClient client, QueuedEvent item, SendResult result, DateTime utcNow)
        {
            // Without a run id there is nothing to adopt, so the item is parked like a terminal
            // failure.
            if (result.RunId == null)
            {
                lock (_gate)
                {
                    item.Status = "parked";
                    item.ParkedBody = result.Body;
                }
                await _log("run_start parked, adopt response had no run_id");
                return;
            }

            string startedAt = Clock.IsoZ(utcNow);
            bool approx = true;

            string slug = State.Slug;
            // The slug is looked up through VerifySlug only when none is stored, then kept in
            // State so later adoptions reuse it after the next save.
            if (string.IsNullOrEmpty(slug)) slug = await client.VerifySlug();
            State.Slug = slug;

            if (slug != null && slug.Length > 0)
            {
                var fetched = await client.FetchStartedAt(slug, result.RunId.Value);
                if (fetched != null)
                {
                    startedAt = fetched;
                    approx = false;
                }
            }

            lock (_gate)
            {
                Remember(item.CharacterId, result.RunId.Value, startedAt, approx);
                State.Queue.Remove(item);
            }
            await _log(approx ? "run adopted, start time approximate" : "run adopted");
        }

        private void Remember(string characterId, int runId, string startedAt, bool approx)
        {
            // Any earlier entry for the character is removed first, so adding here leaves only the
            // latest run for that id.
            State.Characters.RemoveAll(c => c.Id == characterId);
            State.Characters.Add(new CharacterRun
            {
                Id = characterId,
                RunId = runId,
                StartedAt = startedAt,
                DurationApprox = approx,
            });
        }

        private void Forget(string characterId)
        {
            State.Characters.RemoveAll(c => c.Id == characterId);
        }

        private static string TrimOptional(string value, int max)
        {
            // Null or blank input gives null; otherwise the trimmed text is cut to max characters,
            // e.g. a 70-character boss name keeps its first 64.
            if (string.IsNullOrWhiteSpace(value)) return null;
            var t = value.Trim();
            return t.Length <= max ? t : t.Substring(0, max);
        }

        private static string Trim(string value, int max)
        {
            // Unlike TrimOptional this never returns null: blank input becomes "unknown", so every
            // death carries a cause.
            var t = (value ?? "").Trim();
            if (t.Length == 0) return "unknown";
            return t.Length <= max ? t : t.Substring(0, max);
        }
    }
}
