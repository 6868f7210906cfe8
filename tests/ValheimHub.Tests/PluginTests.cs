using System.Reflection;
using BepInEx;
using UnityEngine;
using Xunit;

namespace ValheimHub.Tests;

/// <summary>The plugin as the loader and the engine run it, with the game stand-in's types in the game's place.</summary>
public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder, and Dispose
    /// removes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// These fields are static and shared by every test in the assembly; they are reset here
    /// because QueueTests turns off parallel test runs for the whole assembly.
    /// </summary>
    public PluginTests()
    {
        Paths.ConfigPath = _dir;
        Time.unscaledTime = 0f;
        Player.m_localPlayer = null;
        ZNet.instance = new ZNet();
        ZoneSystem.instance = new ZoneSystem();
        Localization.instance = new Localization();
    }

    public void Dispose()
    {
        Player.m_localPlayer = null;
        Directory.Delete(_dir, true);
    }

    private static HubPlugin Load()
    {
        var plugin = new HubPlugin();
        Call(plugin, "Awake");
        return plugin;
    }

    /// <summary>
    /// Awake and Update are non-public instance methods and are looked up by name, so renaming
    /// either one fails here with a null reference.
    /// </summary>
    private static void Call(HubPlugin plugin, string name) =>
        typeof(HubPlugin).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(plugin, null);

    [Fact]
    public void TypedKeyMovesIntoStateFile()
    {
        string config = Path.Combine(_dir, "app.valheimhub.capture.cfg");
        File.WriteAllText(config, "[Hub]\nIngestKey = abcd-1234-wxyz\nBaseUrl = http://127.0.0.1:5080\n");

        Load();

        Assert.Equal("abcd-1234-wxyz", new StateStore(Path.Combine(_dir, "valheimhub.state.json")).Load().IngestKey);
        string[] lines = File.ReadAllLines(config);
        Assert.Contains("IngestKey = ", lines);
        // The typed key is expected to be replaced by an empty value and a status line showing
        // only its last four characters.
        Assert.Contains("KeyStatus = Saved, ends in wxyz", lines);
    }

    [Fact]
    public void SpawnBossKillAndDeathAreQueuedWhileNoKeyIsSet()
    {
        // The base URL points at a port the test expects to be closed, so a send can only fail and
        // the queue keeps every event.
        File.WriteAllText(Path.Combine(_dir, "app.valheimhub.capture.cfg"), "[Hub]\nBaseUrl = http://127.0.0.1:9\n");
        var plugin = Load();
        var player = new Player("Ragnar");
        Player.m_localPlayer = player;
        Call(plugin, "Update");

        ZoneSystem.instance!.m_globalKeys.Add("defeated_eikthyr");
        Time.unscaledTime = 3f;
        Call(plugin, "Update");

        player.m_lastHit = new HitData { m_hitType = HitType.EnemyHit, m_attacker = new Character { m_name = "$enemy_troll" } };
        player.m_biome = Biome.BlackForest;
        player.m_dead = true;
        Call(plugin, "Update");
        Thread.Sleep(200); // time for a send, had one started, to fail against the closed port

        var queue = plugin.Engine.State.Queue;
        Assert.Equal(new[] { "run_start", "boss_kill", "death" }, queue.Select(q => q.Kind));
        // Each event is tagged with the player's name as the character id and must not have been
        // attempted.
        Assert.All(queue, q => Assert.Equal(("Ragnar", "pending", 0), (q.CharacterId, q.Status, q.Attempts)));
        Assert.Equal("Eikthyr", queue[1].BossName);
        Assert.Equal(("Troll", "Troll", "Black Forest"), (queue[2].CauseRaw, queue[2].CauseCategory, queue[2].Biome));
    }
}
