// Stand-in for the game and the loader. It does the host's part: sets the loader's config path,
// creates HubPlugin and calls Awake, then runs frames about every 20 ms, each calling Update and
// advancing Time.unscaledTime. Between frames it applies the commands typed on standard input,
// which drive the stand-in game types in Game.cs.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using UnityEngine;
using ValheimHub;

Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : "config");
Directory.CreateDirectory(Paths.ConfigPath);
ZNet.instance = new ZNet();
ZoneSystem.instance = new ZoneSystem();
Localization.instance = new Localization();

// Like the engine, the host calls the plugin's private Awake and Update by name.
const BindingFlags hidden = BindingFlags.Instance | BindingFlags.NonPublic;
var plugin = new HubPlugin();
typeof(HubPlugin).GetMethod("Awake", hidden)!.Invoke(plugin, null);
MethodInfo update = typeof(HubPlugin).GetMethod("Update", hidden)!;

var commands = new BlockingCollection<string>();
new Thread(() =>
{
    string? line;
    while ((line = Console.ReadLine()) != null) commands.Add(line);
    commands.Add("quit");
}) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
float waitUntil = 0f;
while (true)
{
    Time.unscaledTime = (float)clock.Elapsed.TotalSeconds;
    update.Invoke(plugin, null);
    while (Time.unscaledTime >= waitUntil && commands.TryTake(out string? line))
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) continue;
        string rest = string.Join(" ", words.Skip(1));
        Player? player = Player.m_localPlayer;
        switch (words[0])
        {
            case "spawn" when rest.Length > 0:
                Player.m_localPlayer = new Player(rest);
                break;
            case "hit" when player != null && words.Length > 1 && Enum.TryParse(words[1], out HitType hitType):
                player.m_lastHit = new HitData { m_hitType = hitType, m_attacker = words.Length > 2 ? new Character { m_name = words[2] } : null };
                break;
            case "biome" when player != null && Enum.TryParse(rest, out Biome biome):
                player.m_biome = biome;
                break;
            case "die" when player != null:
                player.m_dead = true;
                break;
            case "menu":
                Player.m_localPlayer = null;
                break;
            case "key" when rest.Length > 0:
                if (!ZoneSystem.instance.m_globalKeys.Contains(rest)) ZoneSystem.instance.m_globalKeys.Add(rest);
                break;
            case "seed" when rest.Length > 0:
                ZNet.instance.GetWorld().m_seedName = rest;
                break;
            case "wait" when float.TryParse(rest, System.Globalization.CultureInfo.InvariantCulture, out float seconds):
                waitUntil = Time.unscaledTime + seconds;
                break;
            case "quit":
                return;
            default:
                bool known = new[] { "spawn", "hit", "biome", "die", "key", "seed", "wait" }.Contains(words[0]);
                Console.WriteLine((known ? "Cannot apply now: " : "Unknown command: ") + line.Trim());
                break;
        }
    }
    Thread.Sleep(20);
}
