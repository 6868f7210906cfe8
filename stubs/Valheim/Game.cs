// Stand-in for the game and the loader: the game's types that GameHooks looks up by bare name,
// in the global namespace, with just the members that it reads.
public enum Biome { None, Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean }

public enum HitType
{
    Undefined, EnemyHit, PlayerHit, Turret, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke,
    EdgeOfWorld, Impact, Cart, Tree, Structural, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean,
}

public class Character
{
    public string m_name = "";
}

public class HitData
{
    public HitType m_hitType;
    public Character? m_attacker;

    public Character? GetAttacker() => m_attacker;
}

public class Player
{
    public static Player? m_localPlayer;

    public HitData? m_lastHit;
    public Biome m_biome = Biome.Meadows;
    public bool m_dead;
    private readonly string m_playerName;

    public Player(string name) => m_playerName = name;

    public bool IsDead() => m_dead;

    public string GetPlayerName() => m_playerName;

    public Biome GetCurrentBiome() => m_biome;
}

public class World
{
    public string m_seedName = "";
}

public class ZNet
{
    public static ZNet? instance;

    private readonly World m_world = new World();

    public World GetWorld() => m_world;
}

public class GameVersion
{
    private readonly int m_major, m_minor, m_patch;

    public GameVersion(int major, int minor, int patch) => (m_major, m_minor, m_patch) = (major, minor, patch);

    public override string ToString() => m_major + "." + m_minor + "." + m_patch;
}

public static class Version
{
    /// <summary>
    /// The version is fixed here, whereas the game reports the build it is running.
    /// </summary>
    public static readonly GameVersion CurrentVersion = new GameVersion(0, 221, 4);

    public static string GetVersionString() => CurrentVersion.ToString();
}

public class ZoneSystem
{
    public static ZoneSystem? instance;

    public readonly List<string> m_globalKeys = new List<string>();

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
}

public class Localization
{
    public static Localization? instance;

    /// <summary>
    /// Only four tokens are mapped here, unlike the game's full translation table; any other text
    /// is returned unchanged.
    /// </summary>
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        ["$enemy_troll"] = "Troll",
        ["$enemy_greydwarf"] = "Greydwarf",
        ["$enemy_boar"] = "Boar",
        ["$enemy_eikthyr"] = "Eikthyr",
    };

    public string Localize(string text) => m_translations.TryGetValue(text, out string? shown) ? shown : text;
}
