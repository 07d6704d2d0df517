/*
 * Builds a test RunState from editor input. Mode and biome default to the catalog's sortie
 * defaults, and the run rules are frozen for that pair. Depth, objective, team and starting
 * upgrades are then validated against that policy before the run is returned. Plan passes the seed
 * to RunRules.Plan as an invariant-culture string.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Protocol1401.Combat;
namespace Protocol1401.Domain;
/// <summary>Test sortie creation and zone planning.</summary>
public static class SortiePlanning
{
    public static RunState Create(ContentCatalog catalog,JsonObject input){
        var mode=JsonData.S(input,"mode",JsonData.S(JsonData.O(catalog.Rules,"sortie_defaults"),"mode_id"));
        var biome=JsonData.S(input,"biome",JsonData.S(JsonData.O(catalog.Rules,"sortie_defaults"),"biome_id"));
        var policy=RunRules.Freeze(catalog,mode,biome);
        int depth=JsonData.I(input,"depth",1);
        JsonData.Require(JsonData.Strings(JsonData.A(policy.Mode,"biomes")).Contains(biome),"selection","Select a region supported by this operation.");
        JsonData.Require(depth>=1 && depth<=JsonData.I(JsonData.O(policy.Mode,"progression"),"max_rounds"),"depth","Select a valid depth.");
        var objective=JsonData.S(input,"objective");
        // A chosen objective, whether listed or the checkpoint boss's, becomes the only objective
        // in this policy, and the checkpoint boss entry is removed.
        if(objective!=""){JsonData.Require(JsonData.Strings(JsonData.A(policy.Mode,"objectives")).Contains(objective)||JsonData.S(JsonData.O(policy.Mode,"checkpoint_boss"),"objective_id")==objective,"objective","Select an objective supported by this operation.");policy.Mode["objectives"]=new JsonArray(objective);policy.Mode.Remove("checkpoint_boss");}
        var team=JsonData.A(input,"team").OfType<JsonObject>().Select(b=>JsonData.Copy(b)).ToList();if(input["team"]==null)team=PlayerState.Create(catalog).Profile.Units.Select(u=>JsonData.Copy(u.Build)).ToList();int size=team.Count;
        // The count comparison rejects a supplied team whose non-object entries OfType dropped.
        // Each build is then checked by AssemblyRules.Validate.
        JsonData.Require(size>=1 && size<=3 && (input["team"]==null || team.Count==JsonData.A(input,"team").Count),"squad","Select one to three units.");foreach(var build in team)AssemblyRules.Validate(catalog,build);
        var run=new RunState{RunId="editor-test",AccountId="editor-test",ContentVersion=catalog.Version,Mode=mode,Biome=biome,StartDepth=depth,Policy=policy,Team=team,UnitIds=Enumerable.Range(0,team.Count).Select(i=>"test-unit-"+i).ToList()};
        // Starting levels run from 0 up to the upgrade's max_level, which defaults to 1, e.g.
        // max_level 3 allows 0 through 3.
        foreach(var entry in JsonData.O(input,"upgrades")){var upgrade=catalog.Get("upgrades",entry.Key);int level=(int)JsonData.Number(entry.Value!);JsonData.Require(level>=0&&level<=JsonData.I(upgrade,"max_level",1),"upgrade","Select a valid starting upgrade level.");run.BoostLevels[entry.Key]=level;}return run;
    }
    /// <summary>
    /// The invariant culture keeps the seed string the same on every locale, including the sign of
    /// negative seeds.
    /// </summary>
    public static ZonePlan Plan(RunState run,int index,long cursor,int seed,ZonePlan previous=null)=>RunRules.Plan(run,index,cursor,seed.ToString(CultureInfo.InvariantCulture),previous);
}
