/*
 * Turns population limits, a biome table and an objective into an ordered list of enemy ids tagged
 * guard, reserve or boss, then groups it for output. Build takes every seeded choice from the seed
 * bytes under its own label, such as "aerial", "pool" or "leaders". Plan hashes a string seed with
 * SHA-256, calls Build, and merges identical id and role pairs into counted groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
namespace Protocol1401.Domain;
/// <summary>Plans biome-table slots into battle rosters, including leaders and reserves.</summary>
public static class CombatPopulation
{
    public static List<(string Id, string Role)> Build(JsonObject population, JsonObject biome, JsonObject objective, byte[] seed, out List<string> regularPool)
    {
        bool boss = JsonData.S(objective, "kind") == "boss";
        int guards = Math.Clamp(JsonData.I(biome, "guard_count"), JsonData.I(population, "minimum_guards"), JsonData.I(population, "maximum_guards"));
        var pressure = JsonData.O(objective, "reinforcement_pressure");
        // Reserves are capped so that guards, reserves and any boss together stay within
        // maximum_population.
        int reserves = Math.Min(JsonData.I(pressure, "reserve_count", JsonData.I(biome, "reserve_count")), JsonData.I(population, "maximum_population") - guards - (boss ? 1 : 0));
        var roster = JsonData.O(biome, "roster_composition");
        var pool = JsonData.Strings(JsonData.A(biome, "enemy_pool")).ToList();
        var aerial = JsonData.Strings(JsonData.A(biome, "optional_aerial_pool")).ToArray();
        bool useAerial = aerial.Length != 0 && SeededCombatSelection.Chance(seed, "aerial", FixedNode.Fixed(biome, "aerial_reserve_chance"));
        if (roster.Count == 0)
        {
            // With no roster table, the enemy pool may lose its last entry, and it is cut to
            // pool_size when an aerial reserve is used.
            if (pool.Count > JsonData.I(population, "pool_size") && SeededCombatSelection.Chance(seed, "pool", FixedNode.Fixed(population, "pool_trim_chance"))) pool.RemoveAt(pool.Count - 1);
            if (useAerial && pool.Count > JsonData.I(population, "pool_size")) pool = pool.Take(JsonData.I(population, "pool_size")).ToList();
        }
        // Leaders are limited by (guards - 1) / leader_divisor; for example, 5 guards and a
        // divisor of 2 allow at most 2 leaders.
        int leaders = roster.Count == 0 ? 0 : Math.Min(JsonData.I(roster, "leader_count"), (guards - 1) / JsonData.I(population, "leader_divisor"));
        regularPool = roster.Count == 0 ? pool : JsonData.Strings(JsonData.A(roster, "regular_pool")).ToList();
        var leaderPool = JsonData.Strings(JsonData.A(roster, "leader_pool")).ToArray();
        int firstLeader = leaderPool.Length == 0 ? 0 : SeededCombatSelection.Index(seed, "leaders", leaderPool.Length);
        var result = new List<(string, string)>();
        for (int x = 0; x < guards + reserves; x++)
        {
            // Leaders fill the last guard slots. With 5 guards and 2 leaders, x=3 and x=4 take
            // leaderPool[firstLeader] and leaderPool[firstLeader+1], wrapping around the pool.
            string id = roster.Count == 0 ? pool[x % pool.Count] : x >= guards - leaders && x < guards ? leaderPool[(firstLeader + x - guards + leaders) % leaderPool.Length] : regularPool[x % regularPool.Count];
            // Only the first reserve slot is replaced by an aerial enemy.
            if (useAerial && x == guards) id = aerial[SeededCombatSelection.Index(seed, "aerial-kind", aerial.Length)];
            result.Add((id, x >= guards ? "reserve" : "guard"));
        }
        if (boss) result.Add((JsonData.S(biome, "boss_id"), "boss"));
        return result;
    }
    public static JsonObject Plan(JsonObject population, JsonObject biome, JsonObject objective, string seed)
    {
        var roster = Build(population, biome, objective, SHA256.HashData(Encoding.UTF8.GetBytes(seed)), out _);
        var groups = new JsonArray();
        // Grouping keeps the order in which each pair first appears.
        foreach (var group in roster.GroupBy(entry => (entry.Id, entry.Role)))
            groups.Add(new JsonObject { ["enemy_id"] = group.Key.Id, ["table_id"] = "", ["count"] = group.Count(), ["role"] = group.Key.Role });
        return new JsonObject { ["enemy_groups"] = groups };
    }
}
