/*
 * Turns a JSON objective into flags, a survival time and optional success and failure condition
 * trees; Condition recurses through nested "all" and "any" arrays down to entity-state leaves.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Text.Json;
namespace Protocol1401.Combat
{

internal sealed class ProgressObjective
{
    internal ProgressCondition Success, Failure;
    internal Fix SurviveSeconds;
    internal bool FinishWhenAttackersCleared;
    internal static ProgressObjective Compile(JsonElement raw)
    {
        // A missing "finish_when_attackers_cleared" gives false, and a missing "success" or
        // "failure" leaves that tree null.
        return new ProgressObjective { SurviveSeconds=ProgressSource.Number(raw,"survive_seconds"), FinishWhenAttackersCleared=raw.TryGetProperty("finish_when_attackers_cleared",out var clear)&&clear.GetBoolean(), Success=raw.TryGetProperty("success",out var s)?Condition(s):null, Failure=raw.TryGetProperty("failure",out var f)?Condition(f):null };
    }
    internal static ProgressCondition Condition(JsonElement value)
    {
        // "all" is tried before "any", so an object holding both keys becomes an All node and its
        // "any" array is ignored.
        foreach (var pair in new[]{("all",ProgressTest.All),("any",ProgressTest.Any)})
            if (value.TryGetProperty(pair.Item1,out var arm))
            {
                var children=new List<ProgressCondition>();
                foreach (var child in arm.EnumerateArray()) children.Add(Condition(child));
                return new ProgressCondition{Op=pair.Item2,Children=children.ToArray()};
            }
        // Any object without "all" or "any" becomes a leaf; HasCount records whether "count_gte"
        // was present, apart from the value read into Count.
        return new ProgressCondition{Op=ProgressTest.Entity,Entity=ProgressSource.Text(value,"entity",""),State=ProgressSource.Text(value,"state",""),HasCount=value.TryGetProperty("count_gte",out _),Count=ProgressSource.Number(value,"count_gte")};
    }
}
}
