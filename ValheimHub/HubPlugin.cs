using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimHub;

[BepInPlugin("app.valheimhub.capture", "Valheim Hub Capture", "0.1.1")]
public sealed class HubPlugin : BaseUnityPlugin
{
    internal static HubPlugin Instance;

    internal QueueEngine Engine = null;
    internal HubClient Client = null;

    private ConfigEntry<string> _key = null;
    private ConfigEntry<string> _baseUrl = null;
    private ConfigEntry<string> _status = null;
    private string _storedKey = "";

    private bool _flushing = false;
    private float _nextFlush = 0f;
    private float _nextBossPoll = 0f;
    private bool _bossSnapshot = false;
    private readonly HashSet<string> _seenBosses = new HashSet<string>();
    private bool _bossPollLogged = false;
    private object _tracked = null;
    private bool _wasDead = false;

    private void Awake()
    {
        Instance = this;

        _key = Config.Bind("Hub", "IngestKey", "", "Paste the key from https://admin.ingest.example.");
        _baseUrl = Config.Bind("Hub", "BaseUrl", "https://ingest.example", "Leave this.");
        _status = Config.Bind("Hub", "KeyStatus", "Not set", "Do not edit this.");

        StateStore store = new StateStore(Path.Combine(Paths.ConfigPath, "valheimhub.state.json"));
        HubState state = store.Load();

        string typed = (_key.Value ?? "").Trim();
        if (typed.Length > 0)
        {
            state.IngestKey = typed;
            store.Save(state);
            _key.Value = "";
        }

        _storedKey = (state.IngestKey ?? "").Trim();
        _status.Value = _storedKey.Length == 0 ? "Not set" : "Saved, ends in " + _storedKey.Substring(Math.Max(0, _storedKey.Length - 4));

        Engine = new QueueEngine(store, message =>
        {
            Logger.LogInfo(message);
            return Task.CompletedTask;
        });

        Client = new HubClient(_baseUrl.Value, _storedKey, null);

        if (string.IsNullOrWhiteSpace(_storedKey)) Logger.LogWarning("Ingest key is empty. Events will stay queued until it is set.");
        Logger.LogInfo("Valheim Hub capture loaded (client only, no game patches).");
        Logger.LogInfo("Lookups resolved: " + GameHooks.ResolvedNames());
    }

    private void Update()
    {
        // watching gameplay is the read side: it only reads objects the game
        // already keeps. every read is wrapped because a game update can
        // rename any of these, and a missed reading must never crash
        try { WatchPlayer(); }
        catch (Exception ex) { Logger.LogWarning("Player watch failed: " + ex.GetType().Name); }
        try { PollBosses(); }
        catch (Exception ex) { if (!_bossPollLogged) { _bossPollLogged = true; Logger.LogWarning("Boss poll failed: " + ex.GetType().Name); } }

        // every 1.5 seconds whatever the queue holds is handed to FlushOnce
        if (_flushing) return;
        if (Time.unscaledTime < _nextFlush) return;
        if (string.IsNullOrWhiteSpace(_storedKey)) return;

        _flushing = true;
        _nextFlush = Time.unscaledTime + 1.5f;
        QueueEngine engine = Engine;
        HubClient client = Client;
        Task.Run(async () =>
        {
            try { await engine.FlushOnce(client, DateTime.UtcNow); }
            catch (Exception ex) { Logger.LogWarning("Flush failed: " + ex.GetType().Name); }
            finally { _flushing = false; }
        });
    }

    // the local player is created when a character spawns and destroyed when
    // one dies, so an object change is the game-side truth of a respawn
    private void WatchPlayer()
    {
        object current = GameHooks.LocalPlayer();

        if (current == null)
        {
            _tracked = null;
            _wasDead = false;
            _bossSnapshot = false;
            _seenBosses.Clear();
            return;
        }

        if (!ReferenceEquals(current, _tracked))
        {
            _tracked = current;
            _wasDead = GameHooks.IsDead(current);
            _bossSnapshot = false;
            _seenBosses.Clear();
            if (!_wasDead) OnLocalSpawn(current);
            return;
        }

        bool dead = GameHooks.IsDead(current);
        if (dead && !_wasDead) OnLocalDeath(current);
        _wasDead = dead;
    }

    internal void OnLocalSpawn(object player)
    {
        string character = GameHooks.CharacterId(player);
        string occurred = Clock.IsoZ(DateTime.UtcNow);

        string seed = null;
        try { seed = GameHooks.WorldSeed(); } catch (Exception) { seed = null; }
        string gameVersion = null;
        try { gameVersion = GameHooks.GameVersion(); } catch (Exception) { gameVersion = null; }

        Engine.NoteRunStart(character, occurred, seed, gameVersion, Info.Metadata.Version.ToString());

        // globals already granted at spawn are the baseline for this life;
        // only ones that arrive from then on are kills
        TrySnapshotBosses();
    }

    internal void OnLocalDeath(object player)
    {
        string character = GameHooks.CharacterId(player);
        string occurred = Clock.IsoZ(DateTime.UtcNow);
        DeathFacts facts = GameHooks.ReadDeath(player);
        Engine.NoteDeath(character, occurred, facts.CauseRaw, GameHooks.GameVersion(), Info.Metadata.Version.ToString(), facts.CauseDisplay, facts.CauseCategory, facts.Biome);
    }

    private void TrySnapshotBosses()
    {
        try
        {
            HashSet<string> keys = GameHooks.ReadBossKeys(out bool unresolved);
            if (unresolved || keys == null) return;
            _seenBosses.Clear();
            foreach (string k in keys) _seenBosses.Add(k);
            _bossSnapshot = true;
        }
        catch (Exception) { }
    }

    private void PollBosses()
    {
        if (_tracked == null) return;
        if (Time.unscaledTime < _nextBossPoll) return;
        _nextBossPoll = Time.unscaledTime + 3f;

        // the boss keys are read every three seconds; a key not seen
        // before counts as a kill
        HashSet<string> keys = GameHooks.ReadBossKeys(out bool unresolved);
        if (unresolved)
        {
            if (!_bossPollLogged) { _bossPollLogged = true; Logger.LogInfo("ZoneSystem lookup missed. Boss kills are off."); }
            return;
        }
        if (keys == null) return;

        if (!_bossSnapshot)
        {
            foreach (string k in keys) _seenBosses.Add(k);
            _bossSnapshot = true;
            return;
        }

        string character = GameHooks.CharacterId(_tracked);
        if (string.IsNullOrWhiteSpace(character)) return;
        string occurred = Clock.IsoZ(DateTime.UtcNow);
        string gameVersion = GameHooks.GameVersion();
        string pluginVersion = Info.Metadata.Version.ToString();

        foreach (string key in CaptureMaps.BossKeys)
        {
            if (!keys.Contains(key)) continue;
            if (!_seenBosses.Add(key)) continue;
            string name = CaptureMaps.BossName(key);
            if (name == null) continue;
            Engine.NoteBossKill(character, occurred, name, gameVersion, pluginVersion);
        }
    }
}
