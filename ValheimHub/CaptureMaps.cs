using System;

namespace ValheimHub
{
    /// <summary>
    /// Translations from raw game-side identifiers to the stable forms the hub's
    /// tallies group by.
    /// </summary>
    public static class CaptureMaps
    {
        /// <summary>
        /// The eight boss keys the game records.
        /// </summary>
        public static readonly string[] BossKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
            "defeated_goblinking", "defeated_queen", "defeated_fader", "defeated_frozenking",
        };

        /// <summary>A boss key back to its readable name; null for anything unknown.</summary>
        public static string BossName(string key)
        {
            // Exact, case-sensitive match on the same strings as BossKeys, so a key with different
            // casing or surrounding spaces returns null.
            switch (key)
            {
                case "defeated_eikthyr":   return "Eikthyr";
                case "defeated_gdking":    return "The Elder";
                case "defeated_bonemass":  return "Bonemass";
                case "defeated_dragon":    return "Moder";
                case "defeated_goblinking": return "Yagluth";
                case "defeated_queen":     return "The Queen";
                case "defeated_fader":     return "Fader";
                case "defeated_frozenking": return "Kall Fimbulbringer";
                default: return null;
            }
        }

        /// <summary>
        /// Biome enum name to the readable value the hub stores; null for anything unknown.
        /// </summary>
        public static string Biome(string enumName)
        {
            // The enum name and the stored value are not always equal: "Mountain" is stored as
            // "Mountains" and "BlackForest" as "Black Forest". Matching is exact and
            // case-sensitive.
            switch (enumName)
            {
                case "Meadows":    return "Meadows";
                case "Swamp":      return "Swamp";
                case "Mountain":   return "Mountains";
                case "BlackForest": return "Black Forest";
                case "Plains":     return "Plains";
                case "AshLands":   return "Ashlands";
                case "DeepNorth":  return "Deep North";
                case "Ocean":      return "Ocean";
                case "Mistlands":  return "Mistlands";
                default: return null;
            }
        }

        /// <summary>
        /// HitData.m_hitType onto the hub vocabulary: a hit dealt by an attacker
        /// is the attacker's family, the listed environmental causes are
        /// Environment, and anything else stays unknown.
        /// </summary>
        public static string Category(string hitType, string attackerToken)
        {
            // The three attacker hit types defer entirely to Family, so a null or unrecognised
            // attacker token yields null rather than Environment.
            switch (hitType)
            {
                case "EnemyHit":
                case "PlayerHit":
                case "Turret":
                    return Family(attackerToken);
                case "Fall": case "Drowning": case "Burning": case "Freezing": case "Poisoned":
                case "Water": case "Smoke": case "EdgeOfWorld": case "Impact": case "Cart":
                case "Tree": case "Structural": case "Boat": case "Stalagtite": case "Catapult":
                case "CinderFire": case "AshlandsOcean":
                    return "Environment";
                default:
                    return null;
            }
        }

        /// <summary>
        /// The enemy family a game name belongs to, by name prefix. The rules are
        /// ordered, Boss first so a boss is not filed under the family its name
        /// starts with.
        /// </summary>
        public static string Family(string token)
        {
            // Null, empty or whitespace-only tokens have no family.
            if (token == null || token.Trim().Length == 0) return null;

            string name = token.Trim();
            // "$enemy_" is tested before the bare "$" so that "$enemy_troll" becomes "troll" and
            // not "enemy_troll". Both strips are case-sensitive, unlike the prefix rules below.
            if (name.StartsWith("$enemy_", StringComparison.Ordinal)) name = name.Substring("$enemy_".Length);
            else if (name.StartsWith("$", StringComparison.Ordinal)) name = name.Substring(1);
            // A token that was only "$" or "$enemy_" leaves nothing to match.
            if (name.Length == 0) return null;

            // Without this step "goblinking" would fall to "goblin" (Fuling) and "seekerqueen" to
            // "seeker" (Seeker).
            if (IsBoss(name)) return "Boss";
            if (Starts(name, "draugr")) return "Draugr";
            if (Starts(name, "skeleton")) return "Skeleton";
            if (Starts(name, "greydwarf")) return "Greydwarf";
            if (Starts(name, "troll")) return "Troll";
            if (Starts(name, "goblin")) return "Fuling";
            if (Starts(name, "seeker")) return "Seeker";
            // Animal is tested last, so any enemy-family prefix above takes precedence.
            if (IsAnimal(name)) return "Animal";
            return null;
        }

        private static bool IsBoss(string name) =>
            Starts(name, "eikthyr") || Starts(name, "gdking") || Starts(name, "bonemass")
            || Starts(name, "dragon") || Starts(name, "goblinking") || Starts(name, "seekerqueen")
            || Starts(name, "queen") || Starts(name, "fader") || Starts(name, "frozenking");

        private static bool IsAnimal(string name) =>
            Starts(name, "boar") || Starts(name, "deer") || Starts(name, "wolf") || Starts(name, "neck")
            || Starts(name, "leech") || Starts(name, "lox") || Starts(name, "hare") || Starts(name, "bat")
            || Starts(name, "serpent");

        /// <summary>
        /// Case-insensitive, so "Troll_Boss" and "troll" both match "troll".
        /// </summary>
        private static bool Starts(string name, string prefix) =>
            name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
}
