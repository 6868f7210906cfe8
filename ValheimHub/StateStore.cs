/*
 * Persists the hub's HubState as one JSON file: Load reads back the slug, ingest key, remembered
 * character runs and event queue, and Save rewrites the whole state each time. Reading is
 * forgiving: a missing file, a root that is not an object, or any exception yields an empty state,
 * and absent fields take defaults. Writing goes to a sibling .tmp file that then replaces or
 * becomes the target. The key names in WriteState must match those read in Load, ReadCharacters
 * and ReadQueue, or saved values come back as defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ValheimHub
{
    public sealed class StateStore
    {
        public string Path { get; }

        public StateStore(string path)
        {
            Path = path;
        }

        public HubState Load()
        {
            try
            {
                // Any failure, a malformed file included, starts from an empty state and drops the
                // stored queue; the file stays on disk until the next Save overwrites it.
                if (!File.Exists(Path)) return new HubState();
                var root = JsonValue.Parse(File.ReadAllText(Path));
                if (root?.Object == null) return new HubState();

                return new HubState
                {
                    Slug = root.Str("Slug"),
                    IngestKey = root.Str("IngestKey"),
                    Characters = ReadCharacters(root.Get("Characters")),
                    Queue = ReadQueue(root.Get("Queue")),
                };
            }
            catch (Exception)
            {
                return new HubState();
            }
        }

        public void Save(HubState state)
        {
            // A bare file name has no directory part, so the file is written relative to the
            // current directory and no folder is created.
            var dir = System.IO.Path.GetDirectoryName(Path);
            if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);

            var json = WriteState(state);
            // The JSON is written in full to path + .tmp and then swapped in, so the target is
            // replaced by a complete file instead of being rewritten in place; File.Replace is
            // used when the target exists because File.Move would fail on an existing destination.
            var temp = Path + ".tmp";
            File.WriteAllText(temp, json);
            if (File.Exists(Path)) File.Replace(temp, Path, null);
            else File.Move(temp, Path);
        }

        /// <summary>
        /// Missing fields become empty strings, false or RunId 0; QueueEngine treats RunId 0 as no
        /// known run when handling boss kills.
        /// </summary>
        private static List<CharacterRun> ReadCharacters(JsonValue value)
        {
            var list = new List<CharacterRun>();
            if (value?.Array == null) return list;
            foreach (var row in value.Array)
            {
                list.Add(new CharacterRun
                {
                    Id = row.Str("Id") ?? "",
                    RunId = row.Int("RunId") ?? 0,
                    StartedAt = row.Str("StartedAt") ?? "",
                    DurationApprox = row.Get("DurationApprox")?.Bool ?? false,
                });
            }
            return list;
        }

        /// <summary>
        /// Status defaults to pending, so an entry saved without one is picked up by flushing
        /// again; optional text and numbers stay null and Attempts starts at 0.
        /// </summary>
        private static List<QueuedEvent> ReadQueue(JsonValue value)
        {
            var list = new List<QueuedEvent>();
            if (value?.Array == null) return list;
            foreach (var row in value.Array)
            {
                list.Add(new QueuedEvent
                {
                    Id = row.Str("Id") ?? "",
                    Kind = row.Str("Kind") ?? "",
                    CharacterId = row.Str("CharacterId") ?? "",
                    OccurredAt = row.Str("OccurredAt") ?? "",
                    StartedAt = row.Str("StartedAt"),
                    DurationSeconds = row.Int("DurationSeconds"),
                    DurationApprox = row.Get("DurationApprox")?.Bool ?? false,
                    RunId = row.Int("RunId"),
                    CauseRaw = row.Str("CauseRaw"),
                    CauseDisplay = row.Str("CauseDisplay"),
                    CauseCategory = row.Str("CauseCategory"),
                    Biome = row.Str("Biome"),
                    BossName = row.Str("BossName"),
                    OffsetSeconds = row.Int("OffsetSeconds"),
                    Seed = row.Str("Seed"),
                    GameVersion = row.Str("GameVersion"),
                    ModVersion = row.Str("ModVersion"),
                    StaleRetried = row.Get("StaleRetried")?.Bool ?? false,
                    Status = row.Str("Status") ?? "pending",
                    ParkedBody = row.Str("ParkedBody"),
                    NextAttemptUtc = row.Str("NextAttemptUtc"),
                    Attempts = row.Int("Attempts") ?? 0,
                });
            }
            return list;
        }

        /// <summary>
        /// Builds the JSON by hand: each character and queue item becomes an object string, and the
        /// two lists are spliced in raw as arrays, so an empty list is written as [] and two items
        /// as [{...},{...}].
        /// </summary>
        private static string WriteState(HubState state)
        {
            var chars = new List<string>();
            foreach (var c in state.Characters)
            {
                var w = new JsonWriter();
                w.String("Id", c.Id);
                w.Number("RunId", c.RunId);
                w.String("StartedAt", c.StartedAt);
                w.Bool("DurationApprox", c.DurationApprox);
                chars.Add(w.Object());
            }

            var queue = new List<string>();
            foreach (var q in state.Queue)
            {
                var w = new JsonWriter();
                w.String("Id", q.Id);
                w.String("Kind", q.Kind);
                w.String("CharacterId", q.CharacterId);
                w.String("OccurredAt", q.OccurredAt);
                w.String("StartedAt", q.StartedAt);
                w.Number("DurationSeconds", q.DurationSeconds);
                w.Bool("DurationApprox", q.DurationApprox);
                w.Number("RunId", q.RunId);
                w.String("CauseRaw", q.CauseRaw);
                w.String("CauseDisplay", q.CauseDisplay);
                w.String("CauseCategory", q.CauseCategory);
                w.String("Biome", q.Biome);
                w.String("BossName", q.BossName);
                w.Number("OffsetSeconds", q.OffsetSeconds);
                w.String("Seed", q.Seed);
                w.String("GameVersion", q.GameVersion);
                w.String("ModVersion", q.ModVersion);
                w.Bool("StaleRetried", q.StaleRetried);
                w.String("Status", q.Status);
                w.String("ParkedBody", q.ParkedBody);
                w.String("NextAttemptUtc", q.NextAttemptUtc);
                w.Number("Attempts", q.Attempts);
                queue.Add(w.Object());
            }

            var root = new JsonWriter();
            root.String("Slug", state.Slug);
            root.String("IngestKey", state.IngestKey);
            root.Raw("Characters", "[" + string.Join(",", chars) + "]");
            root.Raw("Queue", "[" + string.Join(",", queue) + "]");
            return root.Object();
        }
    }
}
