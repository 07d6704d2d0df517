using System.Collections.Generic;
using System.Text.Json.Nodes;
using Protocol1401.Combat;

namespace Protocol1401.Domain;

/// <summary>One scheduled loot grant, fixed at plan time.</summary>
public sealed record ScheduledDrop(
   string TableId,
   int KillIndex,
   string Type,
   string Id,
   long Quantity
);

/// <summary>Concrete plan for one zone, sealed by the server before play.</summary>
public sealed class ZonePlan
{
   public int Index { get; set; }
   public int Depth { get; set; }
   public int Seed { get; set; }
   /// <summary>
   /// Explicitly one rather than default(Fix).
   /// </summary>
   public Fix EnemyHealthScale { get; set; } = (Fix)1;
   /// <summary>
   /// String and collection members start empty rather than null.
   /// </summary>
   public string GraphId { get; set; } = "";
   public JsonObject Objective { get; set; } = new();
   public int ObjectiveCount { get; set; } = 1;
   public List<EnemyGroup> EnemyGroups { get; set; } = new();
   public List<ScheduledDrop> Drops { get; set; } = new();
   public string RewardTableId { get; set; } = "";
   public List<AssetAmount> ClearRewards { get; set; } = new();
}

/// <summary>Server-held run state; authoritative for every settlement decision.</summary>
public sealed class RunState
{
   /// <summary>
   /// Each new instance gets a fresh GUID in "N" form, 32 hex digits with no hyphens; a
   /// deserialized RunId replaces it.
   /// </summary>
   public string RunId { get; set; } = System.Guid.NewGuid().ToString("N");
   public string AccountId { get; set; } = "";
   public string ContentVersion { get; set; } = "";
   public string Mode { get; set; } = "";
   public string Biome { get; set; } = "";
   public string Status { get; set; } = "active";
   /// <summary>
   /// StartDepth and CurrentZone both default to 1, so a fresh run counts from one, not zero.
   /// </summary>
   public int StartDepth { get; set; } = 1;
   public int CurrentZone { get; set; } = 1;
   public List<string> UnitIds { get; set; } = new();
   public List<JsonObject> Team { get; set; } = new();
   public Dictionary<string, int> BoostLevels { get; set; } = new();
   public RunPolicy Policy { get; set; } = new();
}

/// <summary>A completed attempt; authoritative kills and drops for settlement.</summary>
public sealed record ZoneResult(
   Dictionary<string, int> KillsByTable,
   int Objectives,
   List<ScheduledDrop> Collected,
   List<double>? Durability = null
);

/// <summary>Settlement outcome for one zone attempt.</summary>
public sealed record Settlement(
   bool Cleared,
   Dictionary<string, int> AcceptedKills,
   int Objectives,
   List<AssetAmount> Grants
);

/// <summary>
/// The profile fields a settlement changed. A field stays null when the settlement left it as it
/// was, so only changed fields are sent on.
/// </summary>
public sealed class ProfileProgressPatch
{
   public List<BossEncounter>? BossEncounters { get; set; }
   public Dictionary<string, int>? Checkpoints { get; set; }
}
