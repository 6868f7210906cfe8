/*
 * reads game state by reflection and turns it into plain strings, sets and a DeathFacts record,
 * resolving types by full name across the loaded assemblies and members by name up each base-type
 * chain. Most readers catch their own exceptions and return a neutral value (null, false, "",
 * "unknown" or "none"), so a renamed member yields no data instead of an error. LocalPlayer and
 * IsDead share lookups cached once by EnsureLookups, while the other readers resolve members again
 * on each call. ReadDeath combines the attacker name, hit type, biome and the CaptureMaps
 * category, and ArgsFor builds arguments for whatever overload FindMethod picked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace ValheimHub;

// the game members below are looked up by name: Player.m_localPlayer,
// Player.IsDead, Player.m_lastHit (its GetAttacker result's m_name and its
// m_hitType), Player.GetCurrentBiome, Player.GetPlayerName,
// ZNet.instance.GetWorld().m_seedName, Version.CurrentVersion,
// ZoneSystem's global keys and Localization.Localize
internal static class GameHooks
{
    /// <summary>
    /// filled by EnsureLookups on the first call to LocalPlayer or IsDead; a lookup that fails then
    /// stays null for the rest of the process.
    /// </summary>
    private static Type _playerType;
    private static FieldInfo _localPlayer;
    private static MethodInfo _isDead;
    private static bool _lookedUp;

    // the character currently being played, or null on the menu
    public static object LocalPlayer()
    {
        EnsureLookups();
        // the field is static, hence the null target; without a resolved field the result is null,
        // which reads the same as being on the menu.
        return _localPlayer?.GetValue(null);
    }

    public static bool IsDead(object player)
    {
        EnsureLookups();
        // a missing IsDead reports alive, so a caller waiting for a change to dead never sees one.
        if (_isDead == null) return false;
        try
        {
            object result = _isDead.Invoke(player, ArgsFor(_isDead));
            // anything other than a boxed true, including a null or non-bool result, counts as
            // alive.
            return result is bool b && b;
        }
        catch (Exception) { return false; }
    }

    public static string CharacterId(object player)
    {
        try
        {
            // resolved on the player's runtime type on every call rather than cached.
            MethodInfo method = FindMethod(player.GetType(), "GetPlayerName");
            if (method == null) return "";
            string name = method.Invoke(player, ArgsFor(method)) as string;
            // blank or missing names become "", so callers test for empty rather than null.
            return string.IsNullOrWhiteSpace(name) ? "" : name.Trim();
        }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// each piece is read in its own try, so a failure in one (say the biome) leaves the cause and
    /// category intact.
    /// </summary>
    public static DeathFacts ReadDeath(object player)
    {
        string attacker = null;
        string hitType = null;
        try { attacker = AttackerToken(player); } catch (Exception) { attacker = null; }
        try { hitType = HitTypeName(player); } catch (Exception) { hitType = null; }

        string category = null;
        try { category = CaptureMaps.Category(hitType, attacker); } catch (Exception) { category = null; }

        string biome = null;
        try { biome = BiomeName(player); } catch (Exception) { biome = null; }

        string raw = "unknown";
        string display = null;
        try
        {
            // the attacker's name wins and the hit type is the fallback; a pick of "None" or
            // "Undefined" leaves raw as "unknown" and display null, e.g. attacker "$enemy_troll"
            // gives raw "Troll" and display from the localizer.
            string pick = !string.IsNullOrWhiteSpace(attacker) ? attacker : hitType;
            if (!string.IsNullOrWhiteSpace(pick) && pick != "None" && pick != "Undefined")
            {
                raw = ReadableToken(pick);
                display = DisplayCause(pick);
            }
        }
        catch (Exception) { raw = "unknown"; display = null; }

        return new DeathFacts(raw, display, category, biome);
    }

    // the seed name of the loaded world, or null when it cannot be read
    public static string WorldSeed()
    {
        try
        {
            Type znet = FindType("ZNet");
            if (znet == null) return null;
            const BindingFlags either = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            // the singleton is tried as a property first and then as a field, so either shape of
            // the member resolves.
            object znetInstance = znet.GetProperty("instance", either)?.GetValue(null) ?? znet.GetField("instance", either)?.GetValue(null);
            if (znetInstance == null) return null;

            MethodInfo getWorld = FindMethod(znetInstance.GetType(), "GetWorld");
            if (getWorld == null) return null;
            object world = getWorld.Invoke(znetInstance, ArgsFor(getWorld));
            if (world == null) return null;

            // the seed name is likewise tried as a field, then as a property; blank counts as
            // unreadable.
            string seed = FindField(world.GetType(), "m_seedName")?.GetValue(world) as string ?? world.GetType().GetProperty("m_seedName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(world) as string;
            if (string.IsNullOrWhiteSpace(seed)) return null;
            return seed.Trim();
        }
        catch (Exception) { return null; }
    }

    // "0.221.13", or null when the build cannot be read at all
    public static string GameVersion()
    {
        try
        {
            Type type = FindType("Version");
            if (type == null) return null;
            const BindingFlags either = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            object current = type.GetProperty("CurrentVersion", either)?.GetValue(null) ?? type.GetField("CurrentVersion", either)?.GetValue(null);

            string raw = current?.ToString();
            // falls back to GetVersionString when ToString is empty, is only the type's own name
            // (what an object without its own ToString prints) or has no digit in it.
            if (string.IsNullOrWhiteSpace(raw) || raw == current.GetType().Name || !ContainsDigit(raw))
            {
                raw = VersionString(type);
            }
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // capped at 32 characters.
            return raw.Length <= 32 ? raw : raw.Substring(0, 32);
        }
        catch (Exception) { return null; }
    }

    // the boss keys the world has set, read from its global keys.
    // unresolved is true when the lookup no longer exists so the capture
    // can say so instead of guessing
    public static HashSet<string> ReadBossKeys(out bool unresolved)
    {
        // three outcomes: a set; null with unresolved false when ZoneSystem exists but has no
        // instance yet, which the caller treats as try again later; null with unresolved true when
        // the type or both key lookups are missing, or anything throws.
        unresolved = false;
        try
        {
            Type zones = FindType("ZoneSystem");
            if (zones == null) { unresolved = true; return null; }
            const BindingFlags either = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            object zonesInstance = zones.GetProperty("instance", either)?.GetValue(null) ?? zones.GetField("instance", either)?.GetValue(null);
            if (zonesInstance == null) return null;

            HashSet<string> found = new HashSet<string>();
            // the per-key query is preferred; it only asks about CaptureMaps.BossKeys and counts a
            // key only on a boxed true.
            MethodInfo getGlobalKey = FindMethod(zonesInstance.GetType(), "GetGlobalKey", typeof(string));
            if (getGlobalKey != null)
            {
                foreach (string key in CaptureMaps.BossKeys)
                {
                    object answer = getGlobalKey.Invoke(zonesInstance, ArgsFor(getGlobalKey, key));
                    if (answer is bool present && present) found.Add(key);
                }
                return found;
            }

            // without that method the raw key list is scanned, keeping any string
            // CaptureMaps.BossName recognizes.
            FieldInfo keys = FindField(zonesInstance.GetType(), "m_globalKeys");
            if (keys?.GetValue(zonesInstance) is IEnumerable list)
            {
                foreach (object item in list)
                {
                    if (item is string s && CaptureMaps.BossName(s) != null) found.Add(s);
                }
                return found;
            }

            unresolved = true;
            return null;
        }
        catch (Exception) { unresolved = true; return null; }
    }

    // a short list for the log so a failed lookup can be told apart from
    // a working one
    public static string ResolvedNames()
    {
        // only checks that each member exists and never invokes it; the string is "none" when
        // nothing resolves or the check throws.
        try
        {
            List<string> names = new List<string>();
            Type player = FindType("Player");
            if (player != null)
            {
                if (FindField(player, "m_localPlayer") != null) names.Add("Player.m_localPlayer");
                if (FindMethod(player, "IsDead") != null) names.Add("Player.IsDead");
                if (FindField(player, "m_lastHit") != null) names.Add("Player.m_lastHit");
                if (FindMethod(player, "GetCurrentBiome") != null) names.Add("Player.GetCurrentBiome");
                if (FindMethod(player, "GetPlayerName") != null) names.Add("Player.GetPlayerName");
            }
            Type version = FindType("Version");
            if (version != null)
            {
                const BindingFlags either = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                if (version.GetProperty("CurrentVersion", either) != null || version.GetField("CurrentVersion", either) != null) names.Add("Version.CurrentVersion");
                if (FindMethod(version, "GetVersionString") != null) names.Add("Version.GetVersionString");
            }
            Type zones = FindType("ZoneSystem");
            if (zones != null)
            {
                // the type alone is listed, so "ZoneSystem" without "ZoneSystem.GetGlobalKey"
                // means boss keys come from the m_globalKeys scan.
                names.Add("ZoneSystem");
                if (FindMethod(zones, "GetGlobalKey") != null) names.Add("ZoneSystem.GetGlobalKey");
            }
            return names.Count == 0 ? "none" : string.Join(", ", names);
        }
        catch (Exception) { return "none"; }
    }

    private static string AttackerToken(object player)
    {
        // follows m_lastHit, then GetAttacker(), then m_name, returning null at the first missing
        // step; a throw from Invoke propagates to ReadDeath's try.
        object lastHit = FindField(player.GetType(), "m_lastHit")?.GetValue(player);
        if (lastHit == null) return null;
        MethodInfo getAttacker = FindMethod(lastHit.GetType(), "GetAttacker");
        if (getAttacker == null) return null;
        object attacker = getAttacker.Invoke(lastHit, ArgsFor(getAttacker));
        if (attacker == null) return null;
        return FindField(attacker.GetType(), "m_name")?.GetValue(attacker) as string;
    }

    private static string HitTypeName(object player)
    {
        object lastHit = FindField(player.GetType(), "m_lastHit")?.GetValue(player);
        if (lastHit == null) return null;
        // the hit type is whatever its ToString prints, so the "None" and "Undefined" checks in
        // ReadDeath compare against that text.
        object hitType = FindField(lastHit.GetType(), "m_hitType")?.GetValue(lastHit);
        return hitType?.ToString();
    }

    private static string BiomeName(object player)
    {
        MethodInfo getBiome = FindMethod(player.GetType(), "GetCurrentBiome");
        if (getBiome == null) return null;
        object biome = getBiome.Invoke(player, ArgsFor(getBiome));
        // the raw biome text is handed to CaptureMaps.Biome, which gives the final name.
        return CaptureMaps.Biome(biome?.ToString());
    }

    private static bool ContainsDigit(string text)
    {
        // null is treated as empty and so has no digit.
        foreach (char c in text ?? "")
        {
            if (c >= '0' && c <= '9') return true;
        }
        return false;
    }

    private static string VersionString(Type version)
    {
        MethodInfo get = FindMethod(version, "GetVersionString");
        if (get == null) return null;
        // invoked with no target, so only a static method returns a value; a throw here lands in
        // GameVersion's catch.
        return get.Invoke(null, ArgsFor(get)) as string;
    }

    // the game shows the cause through its localization layer, which resolves
    // the weapon and enemy names. anything that cannot be localized falls back
    // to the readable token
    private static string DisplayCause(string raw)
    {
        string shown = Localize((raw ?? "").Trim());
        // a blank result or one still starting with "$" means the localizer did not know the
        // token, e.g. an unknown "$enemy_troll" falls back to "Troll".
        if (string.IsNullOrWhiteSpace(shown) || shown.TrimStart().StartsWith("$", StringComparison.Ordinal))
        {
            return ReadableToken(raw);
        }
        return shown.Trim();
    }

    private static string Localize(string raw)
    {
        try
        {
            Type type = FindType("Localization");
            // every failure path returns the input unchanged, so DisplayCause can always test the
            // result for a leading "$".
            if (type == null) return raw;
            const BindingFlags either = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            object instance = type.GetProperty("instance", either)?.GetValue(null) ?? type.GetField("instance", either)?.GetValue(null);
            if (instance == null) return raw;

            MethodInfo localize = FindMethod(instance.GetType(), "Localize", typeof(string));
            if (localize == null) return raw;
            string text = localize.Invoke(instance, ArgsFor(localize, raw)) as string;
            return string.IsNullOrWhiteSpace(text) ? raw : text;
        }
        catch (Exception) { return raw; }
    }

    // strips the "$enemy_" or "$" prefix, turns underscores into spaces and
    // capitalizes each word
    private static string ReadableToken(string raw)
    {
        string text = (raw ?? "").Trim();
        // "$enemy_" must be tested before "$", since the shorter prefix would also match and leave
        // "enemy_" in the text.
        if (text.StartsWith("$enemy_", StringComparison.Ordinal)) text = text.Substring("$enemy_".Length);
        else if (text.StartsWith("$", StringComparison.Ordinal)) text = text.Substring(1);
        text = text.Replace('_', ' ').Trim();
        // input that is only a prefix or underscores, such as "$", yields "unknown".
        if (text.Length == 0) return "unknown";
        string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < words.Length; i++)
        {
            string word = words[i];
            // only the first letter is raised and the rest is kept, e.g. "greydwarf_elite" becomes
            // "Greydwarf Elite" and "hp" becomes "Hp".
            words[i] = word.Length == 1 ? char.ToUpperInvariant(word[0]).ToString() : char.ToUpperInvariant(word[0]) + word.Substring(1);
        }
        return string.Join(" ", words);
    }

    private static void EnsureLookups()
    {
        if (_lookedUp) return;
        // set before the lookups run, so a failed or throwing lookup is not retried on later
        // calls.
        _lookedUp = true;
        _playerType = FindType("Player");
        _localPlayer = _playerType == null ? null : FindField(_playerType, "m_localPlayer");
        _isDead = _playerType == null ? null : FindMethod(_playerType, "IsDead");
    }

    private static Type FindType(string name)
    {
        // Assembly.GetType needs the namespace-qualified name, so these bare names match only
        // types in the global namespace; the first assembly holding the type wins.
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type type = assembly.GetType(name);
            if (type != null) return type;
        }
        return null;
    }

    // among overloads the one with the fewest parameters wins; a required
    // parameter type, when given, narrows the choice first
    private static MethodInfo FindMethod(Type type, string name, Type requiredParameter = null)
    {
        MethodInfo picked = null;
        // walks from the runtime type up to but not including object; the strict comparison keeps
        // the first candidate on ties, so a method on the most derived type beats an equal-length
        // one on a base.
        for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
        {
            BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (MethodInfo method in t.GetMethods(flags))
            {
                if (method.Name != name) continue;
                if (requiredParameter != null && !HasParameter(method, requiredParameter)) continue;
                // e.g. overloads taking one and three parameters: the one-parameter method is
                // picked, and ArgsFor fills the rest.
                if (picked == null || method.GetParameters().Length < picked.GetParameters().Length) picked = method;
            }
        }
        return picked;
    }

    private static bool HasParameter(MethodInfo method, Type parameterType)
    {
        foreach (ParameterInfo parameter in method.GetParameters())
        {
            // exact type equality; a parameter of a base or interface type does not count.
            if (parameter.ParameterType == parameterType) return true;
        }
        return false;
    }

    private static FieldInfo FindField(Type type, string name)
    {
        BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
        {
            // declared-only lookups from the most derived type up, so a derived field hides a base
            // field of the same name.
            FieldInfo field = t.GetField(name, flags);
            if (field != null) return field;
        }
        return null;
    }

    // fills the first string parameter with the given text, bools with
    // false, then declared defaults, then whatever empty value exists
    private static object[] ArgsFor(MethodInfo method, string text = null)
    {
        ParameterInfo[] parameters = method.GetParameters();
        object[] args = new object[parameters.Length];
        bool usedText = false;
        for (int i = 0; i < parameters.Length; i++)
        {
            ParameterInfo p = parameters[i];
            // only the first string parameter receives the text; later strings get their default
            // or null.
            if (!usedText && text != null && p.ParameterType == typeof(string))
            {
                args[i] = text;
                usedText = true;
            }
            else if (p.ParameterType == typeof(bool))
            {
                args[i] = false;
            }
            else if (p.HasDefaultValue && p.DefaultValue != DBNull.Value)
            {
                args[i] = p.DefaultValue;
            }
            else
            {
                // value types get their zeroed value via Activator, e.g. (string, bool, int = 5,
                // float) with text "x" gives ["x", false, 5, 0f].
                args[i] = p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null;
            }
        }
        return args;
    }
}

/// <summary>
/// immutable result of ReadDeath; CauseRaw is at least "unknown" there, while the display text,
/// category and biome may be null.
/// </summary>
internal sealed class DeathFacts
{
    public DeathFacts(string causeRaw, string causeDisplay, string causeCategory, string biome)
    {
        CauseRaw = causeRaw;
        CauseDisplay = causeDisplay;
        CauseCategory = causeCategory;
        Biome = biome;
    }
    public string CauseRaw { get; }
    public string CauseDisplay { get; }
    public string CauseCategory { get; }
    public string Biome { get; }
}
