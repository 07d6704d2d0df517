/*
 * Turns catalog content and player progress into deterministic sortie rules: it checks where a run
 * may start, freezes the content a run depends on into a RunPolicy, plans each zone, settles
 * results and offers between-zone boost cards. Every random choice comes from an HMAC seed built
 * from a server secret, the account, mode, biome, depth, content version and a cursor, and then
 * from per-purpose labels. The same inputs therefore always reproduce the same objective, graph,
 * roster, kill-drop schedule and rewards. Freeze runs once per run, and Plan, BoostChoices and
 * ReserveLoadouts read only that frozen policy. Settle then checks what the client reports against
 * the schedule Plan stored, and ApplySettlement writes the outcome into inventory and profile.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Protocol1401.Combat;
using static Protocol1401.Domain.JsonData;
using static Protocol1401.Domain.JsonFields;
namespace Protocol1401.Domain;
public static class RunRules
{
    /// <summary>
    /// Keys HMAC-SHA256 with the secret over the pipe-joined fields, formatting numbers with the
    /// invariant culture so every server locale derives the same 32 bytes; changing any field, such
    /// as the cursor, gives an unrelated seed.
    /// </summary>
    public static byte[] RewardSeed(string secret,string account,string mode,string biome,int depth,string version,long cursor)
    {
        string[] parts=[account,mode,biome,depth.ToString(System.Globalization.CultureInfo.InvariantCulture),version,cursor.ToString(System.Globalization.CultureInfo.InvariantCulture)];
        string message=string.Join("|",parts);
        return HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret),Encoding.UTF8.GetBytes(message));
    }
    /// <summary>
    /// Makes one uniform double in [0,1) per label: it MACs the label with the seed, reads the
    /// first 8 bytes big-endian and keeps the top 53 bits (value&gt;&gt;11), then scales by 2^53.
    /// That fills a double's mantissa exactly without ever reaching 1.0.
    /// </summary>
    static double Draw(byte[] seed,string label)
    {
        byte[] mac=HMACSHA256.HashData(seed,Encoding.UTF8.GetBytes(label));
        ulong value=BinaryPrimitives.ReadUInt64BigEndian(mac);
        return (value>>11)*(1.0/9007199254740992.0);
    }
    static int Index(byte[] seed,string label,int length)
        =>SeededCombatSelection.Index(seed,label,length);
    /// <summary>
    /// Cumulative weight pick: with weights 2,3,5 (total 10) and a draw of 0.45, threshold 4.5
    /// drops to 2.5 and then -0.5, so the second row wins. Returning the last row only covers
    /// floating-point residue left after the loop.
    /// </summary>
    static T Weighted<T>(IReadOnlyList<T> rows,Func<T,double> weight,byte[] seed,string label)
    {
        Require(rows.Count>0 && rows.Sum(weight)>0,"selection","No available weighted selection.");
        double threshold=Draw(seed,label)*rows.Sum(weight);
        foreach(T row in rows){threshold-=weight(row);if(threshold<=0)return row;}
        return rows[^1];
    }
    /// <summary>
    /// Highest checkpoint across every mode in this biome, because checkpoint keys are
    /// "mode:biome"; it is 0 when none exists.
    /// </summary>
    public static int Cleared(Profile p,string biome)=>p.Checkpoints.Where(k=>k.Key.EndsWith(":"+biome,StringComparison.Ordinal)).Select(k=>k.Value).DefaultIfEmpty(0).Max();
    /// <summary>
    /// Sits in front of run creation and enforces three gates in order. The biome must belong to
    /// the mode and the depth must lie within max_rounds. The region must be opened by a prior boss
    /// encounter, by any checkpoint here, or by every navigation requirement being met (an empty
    /// list passes). Finally the depth must be a legal start.
    /// </summary>
    public static void ValidateSelection(ContentCatalog c,Profile p,string modeId,string biomeId,int depth)
    {
        JsonObject mode=c.Get("mission_modes",modeId),biome=c.Get("biomes",biomeId);
        Require(Strings(A(mode,"biomes")).Contains(biomeId),"selection","Biome is unavailable in this operation.");
        Require(depth>=1 && depth<=I(O(mode,"progression"),"max_rounds"),"depth","Depth is outside this operation.");
        bool boss=p.BossEncounters.Any(e=>e.BiomeId==biomeId && e.BossId==S(biome,"boss_id"));
        int cleared=Cleared(p,biomeId);
        // Each requirement names another biome and a round, and is met when Cleared for that biome
        // reaches the round.
        Require(boss||cleared>0||A(O(biome,"navigation"),"requires").All(g=>Cleared(p,S(g,"biome_id"))>=I(g,"round")),"region_locked","Complete the connecting operation first.");
        // For non-boss modes the start must be depth 1 or one past an interval boundary, and no
        // higher than the stored checkpoint + 1. With interval 5 and checkpoint 10, starts 1, 6
        // and 11 pass and 16 fails.
        int interval=I(mode,"checkpoint_interval");
        if(S(mode,"kind")=="boss")
        {
            JsonObject source=c.Get("mission_modes",S(mode,"boss_source_mode"));
            int bossInterval=I(source,"checkpoint_interval");
            // Boss depths follow the source mode's interval and must be multiples of it. They
            // unlock once any checkpoint in the biome reaches the depth or a boss encounter was
            // already recorded at exactly that depth.
            Require(bossInterval>0 && depth%bossInterval==0 && (Cleared(p,biomeId)>=depth || p.BossEncounters.Any(e=>e.BiomeId==biomeId && e.BossId==S(biome,"boss_id") && e.Depth==depth)),"boss_locked","This boss depth has not been reached.");
        }
        else Require(depth==1 || (interval>0 && (depth-1)%interval==0 && depth<=p.Checkpoints.GetValueOrDefault(modeId+":"+biomeId)+1),"start_locked","This starting depth has not been reached.");
    }
    /// <summary>
    /// Snapshots everything later planning needs from the catalog, so Plan, RollRewards and
    /// BoostChoices never query the catalog again during the run.
    /// </summary>
    public static RunPolicy Freeze(ContentCatalog c,string modeId,string biomeId)
    {
        JsonObject mode=c.Get("mission_modes",modeId),biome=c.Get("biomes",biomeId);
        var p=new RunPolicy{EnemyPopulation=Copy(O(c.Rules,"enemy_population")),CurrencyId=c.CurrencyId,Mode=Copy(mode),Biome=Copy(biome),Objectives=c.All("objective_templates").Select(d=>Copy(d)).ToList(),Graphs=A(c.Get("room_profiles",S(biome,"room_profile_id")),"graphs").OfType<JsonObject>().Select(g=>Copy(g)).ToList(),Upgrades=c.All("upgrades").Select(u=>Copy(u)).ToList(),EnemyTables=c.All("enemies").ToDictionary(e=>S(e,"id"),e=>S(e,"drop_table_id")),ThreatCurve=Copy(c.Get("threat_curves",S(mode,"threat_curve"))),XpPerClear=RequiredI(O(c.Rules,"equipment_growth"),"xp_per_clear"),MaxLevel=I(O(c.Rules,"equipment_growth"),"max_level"),XpCap=AssemblyRules.EquipmentXpCap,AttackTags=c.All("attacks").ToDictionary(d=>S(d,"id"),d=>Strings(A(d,"tags")).ToArray()),PartCapabilities=c.All("parts").ToDictionary(d=>S(d,"id"),d=>Strings(A(d,"provides")).ToArray())};
        // Whitelist of assembly fields; all other keys in parts, modules, stats, skills and
        // attacks are dropped before the definitions are stored.
        HashSet<string> retained=["type","id","slot","assembly","assembly_conditions","provides","mounts","grid_cells","power_draw","power_capacity","weight","load_capacity","movement_profile","skill_pool","attack_pool","requires","shape","modifiers","attack_modifiers","growth","tags","adjacency","scope","minimum","maximum"];
        foreach(string family in new[]{"parts","modules","stats","skills","attacks"})foreach(JsonObject d in c.All(family))
        {var clean=new JsonObject();foreach(var kv in d.Where(k=>retained.Contains(k.Key)))clean[kv.Key]=kv.Value?.DeepClone();p.AssemblyDefinitions.Add(clean);}
        // One extra "rules" definition carries the module limits and equipment growth that
        // assembly validation needs.
        p.AssemblyDefinitions.Add(new JsonObject{["type"]="rules",["id"]=S(c.Rules,"id"),["module_limits"]=O(c.Rules,"module_limits").DeepClone(),["equipment_growth"]=O(c.Rules,"equipment_growth").DeepClone()});
        var materials=c.All("materials").Where(d=>S(d,"blueprint_recipe_id")!="" && c.Available("materials",S(d,"id"))).OrderBy(d=>S(d,"id"),StringComparer.Ordinal).ToArray();
        var materialPool=Strings(A(biome,"material_pool")).Where(id=>c.Available("materials",id)).Order(StringComparer.Ordinal).Select(id=>new AssetAmount("materials",id,1)).ToList();
        // Collects recipe ids offered by this biome's supply groups; regional blueprint pools keep
        // only recipes in this set.
        var biomeMaterials=A(O(biome,"navigation"),"supply_groups").SelectMany(g=>Strings(A(g,"recipe_ids"))).ToHashSet();
        var neededTables=p.EnemyTables.Values.ToHashSet();
        // Boss modes take their clear rewards from completion_rewards keyed by biome id, while
        // other modes use the biome's reward_tables. RewardTable repeats this same choice.
        var fixedRows=S(mode,"kind")=="boss"?A(O(mode,"completion_rewards"),biomeId):A(biome,"reward_tables");
        foreach(JsonNode? row in fixedRows)neededTables.Add(S(row,"table_id"));
        foreach(JsonNode? card in A(mode,"fallback_cards"))if(S(card,"kind")=="loot")neededTables.Add(S(card,"reward_table_id"));
        // Only tables that some enemy, clear reward or loot fallback card can reference are
        // frozen, and only if the catalog marks them available.
        foreach(JsonObject table in c.All("drop_tables").Where(t=>neededTables.Contains(S(t,"id")) && c.Available("drop_tables",S(t,"id"))))
        {
            var entries=new List<FrozenDropEntry>();
            foreach(JsonNode? row in A(table,"entries"))
            {
                string pool=S(row,"pool");int weight=I(row,"weight"),quantity=I(row,"quantity");
                switch(pool)
                {
                    case "regional_blueprints":
                    // Expands one abstract row into one entry per blueprint pool. The weight is
                    // the row weight times the pool weight, widened to long so the product cannot
                    // overflow int, and the pool's min_round (default 1) becomes the depth gate.
                    foreach(JsonNode? select in A(O(mode,"progression"),"blueprint_pools"))
                    {
                        var recipes=Strings(A(select,"recipe_ids")).Where(biomeMaterials.Contains).ToHashSet();
                        var items=materials.Where(d=>recipes.Contains(S(d,"blueprint_recipe_id"))).Select(d=>new AssetAmount("materials",S(d,"id"),1)).ToList();
                        // Pools whose recipes match no available blueprint material add no entry
                        // instead of an empty item list.
                        if(items.Count>0)entries.Add(new FrozenDropEntry((long)weight*I(select,"weight"),quantity,I(select,"min_round",1),items,B(row,"guaranteed")));
                    }
                    break;
                    case "all_blueprints":
                    var all=materials.Select(d=>new AssetAmount("materials",S(d,"id"),1)).ToList();
                    if(all.Count>0)entries.Add(new FrozenDropEntry(weight,quantity,1,all,B(row,"guaranteed")));
                    break;
                    case "biome_materials":
                    var pooled=materialPool.Where(a=>c.Available(a.Type,a.Id)).ToList();
                    if(pooled.Count>0)entries.Add(new FrozenDropEntry(weight,quantity,1,pooled,B(row,"guaranteed")));
                    break;
                    // An empty pool means the row names a single concrete asset by type and id,
                    // kept only when that asset is available.
                    case "":
                    var item=new AssetAmount(S(row,"type"),S(row,"id"),1);
                    if(c.Available(item.Type,item.Id))entries.Add(new FrozenDropEntry(weight,quantity,1,new List<AssetAmount>{item},B(row,"guaranteed")));
                    break;
                    default:throw new RuleException("drop_pool","Unknown drop pool.");
                }
            }
            // A table whose rows all expand to nothing is still stored, with an empty entry list.
            p.Tables[S(table,"id")]=new FrozenDropTable(I(table,"chance_per_million"),entries);
        }
        return p;
    }
    /// <summary>
    /// Plans zone number index of a run. With StartDepth 6 and index 3 the depth is 8, and the seed
    /// is derived for that depth and cursor. Boss runs allow only index 1, and any index past
    /// max_rounds reports the operation as finished.
    /// </summary>
    public static ZonePlan Plan(RunState run,int index,long cursor,string secret,ZonePlan? previous=null)
    {
        RunPolicy p=run.Policy;JsonObject mode=p.Mode,biome=p.Biome;int depth=run.StartDepth+index-1;
        Require(index>=1 && depth<=I(O(mode,"progression"),"max_rounds") && (S(mode,"kind")!="boss" || index==1),"finished","Operation has ended.");
        byte[] seed=RewardSeed(secret,run.AccountId,run.Mode,run.Biome,depth,run.ContentVersion,cursor);
        // Endless modes with a checkpoint boss replace the objective list on every interval
        // multiple: with interval 5, depths 5, 10, 15 offer only the checkpoint boss objective.
        bool checkpoint=S(mode,"kind")=="endless" && mode["checkpoint_boss"] is not null && I(mode,"checkpoint_interval")>0 && depth%I(mode,"checkpoint_interval")==0;
        string[] ids=checkpoint?[S(O(mode,"checkpoint_boss"),"objective_id")]:Strings(A(mode,"objectives")).ToArray();
        // An objective is eligible when it is listed, its min_depth (default 1) is reached, its
        // biome weight (default 1) is positive, and any mechanism it needs appears in some endless
        // graph's layouts.
        var eligible=p.Objectives.Where(o=>ids.Contains(S(o,"id")) && depth>=I(o,"min_depth",1) && FixedNode.Fixed(O(biome,"objective_weights"),S(o,"id"),(Fix)1)>(Fix)0 && (S(o,"mechanism_id")=="" || p.Graphs.Any(g=>S(g,"kind")=="endless" && A(g,"mechanism_layouts").Any(l=>S(l,"definition_id")==S(o,"mechanism_id"))))).ToList();
        // Avoids repeating the previous zone. It drops that objective id and then prefers a
        // different family when one remains, but only when more than one candidate exists, so a
        // single candidate is always kept.
        if(eligible.Count>1 && previous is not null)
        {
            eligible.RemoveAll(o=>S(o,"id")==S(previous.Objective,"id"));
            var differentFamily=eligible.Where(o=>S(o,"family")!=S(previous.Objective,"family")).ToList();
            if(differentFamily.Count>0)eligible=differentFamily;
        }
        JsonObject objective=SeededCombatSelection.Weighted(eligible,o=>FixedNode.Fixed(O(biome,"objective_weights"),S(o,"id"),(Fix)1),seed,"objective");
        bool boss=S(objective,"kind")=="boss";
        var graphs=p.Graphs.Where(g=>S(g,"kind")==(boss?"boss":S(mode,"kind")) && (S(objective,"mechanism_id")=="" || A(g,"mechanism_layouts").Any(l=>S(l,"definition_id")==S(objective,"mechanism_id")))).ToArray();
        Require(graphs.Length>0,"graph","No graph supports this objective.");
        JsonObject graph=graphs[Index(seed,"graph",graphs.Length)];
        // Layout seed and graph use their own labels, so they vary independently of the objective
        // pick while staying reproducible from the same seed.
        var zone=new ZonePlan{Index=index,Depth=depth,Seed=Index(seed,"layout-seed",int.MaxValue),GraphId=S(graph,"id"),Objective=Copy(objective),EnemyHealthScale=DepthScale(p.ThreatCurve,depth,"health")};
        JsonObject pressure=O(objective,"reinforcement_pressure");
        var roster=CombatPopulation.Build(p.EnemyPopulation,biome,objective,seed,out List<string> regularPool);
        bool replacedByMechanism=false;
        foreach(JsonNode? layout in A(graph,"mechanism_layouts"))
        {
            // Only the first layout matching the objective's mechanism counts as selected; ambient
            // layouts are applied as well. Each binding with a roster_slot overwrites that slot
            // with an objective-role enemy.
            bool selected=!replacedByMechanism && S(layout,"definition_id")==S(objective,"mechanism_id");
            if(!selected && !B(layout,"ambient"))continue;
            if(selected)replacedByMechanism=true;
            foreach(JsonNode? marker in A(layout,"instances").SelectMany(i=>O(i,"bindings").Select(kv=>kv.Value)))
            {
                if(marker?["roster_slot"] is null)continue;
                int slot=I(marker,"roster_slot");
                Require(slot>=0 && slot<roster.Count,"roster","Mechanism actor slot is outside the roster.");
                roster[slot]=(S(marker,"enemy_id"),"objective");
            }
        }
        // Roster entries collapse into one group per (enemy id, role); enemies missing from the
        // policy get an empty table id and later get no kill drops.
        foreach(var e in roster.GroupBy(e=>(e.Id,e.Role)))zone.EnemyGroups.Add(new EnemyGroup(e.Key.Id,p.EnemyTables.GetValueOrDefault(e.Key.Id,""),e.Count(),e.Key.Role));
        bool dynamicMinions=B(pressure,"enabled") && S(objective,"kind") is "defend" or "destroy";
        if(dynamicMinions)
        {
            // Defend and destroy objectives with pressure enabled split total_limit over the
            // distinct regular enemies in the roster, giving the remainder to the earliest. For
            // example 7 over 3 ids gives 3, 2, 2. With no regular ids nothing is added, so there
            // is no division by zero.
            int total=I(O(pressure,"periodic"),"total_limit");var regularIds=roster.Where(r=>r.Role!="objective" && regularPool.Contains(r.Id)).Select(r=>r.Id).Distinct().ToArray();
            for(int i=0;i<regularIds.Length;i++)
            {
                int count=total/regularIds.Length+(i<total%regularIds.Length?1:0);
                if(count>0)zone.EnemyGroups.Add(new EnemyGroup(regularIds[i],p.EnemyTables.GetValueOrDefault(regularIds[i],""),count,"reinforcement"));
            }
        }
        // Groups sharing a drop table share one kill counter, so kill numbers run 1..N across
        // every enemy, including reinforcements, that uses that table.
        foreach(var group in zone.EnemyGroups.Where(g=>g.TableId!="").GroupBy(g=>g.TableId))
        {
            if(!p.Tables.TryGetValue(group.Key,out var table))continue;
            var entries=table.Entries.Where(e=>depth>=e.MinDepth).ToArray();if(entries.Length==0)continue;
            string label;
            for(int kill=1;kill<=group.Sum(e=>e.Count);kill++)
            {
                label=group.Key+":"+kill;
                // Per-kill chance roll: a draw of 0.3 gives 300000, which drops only if
                // ChancePerMillion exceeds 300000. Labels include the table and kill number, so
                // each kill's outcome is fixed in advance.
                if(Draw(seed,label+":chance")*1000000>=table.ChancePerMillion)continue;
                var entry=Weighted(entries,e=>e.Weight,seed,label+":entry");
                var item=entry.Items[Index(seed,label+":item",entry.Items.Count)];
                zone.Drops.Add(new ScheduledDrop(group.Key,kill,item.Type,item.Id,entry.Quantity));
            }
        }
        // Clear rewards are rolled now and stored on the plan, so Settle only copies them.
        zone.RewardTableId=RewardTable(p,depth);
        Require(p.Tables.TryGetValue(zone.RewardTableId,out FrozenDropTable? reward),"reward_table","Missing clear reward table.");
        zone.ClearRewards=RollRewards(reward,depth,seed,"clear");
        return zone;
    }
    public static JsonObject PopulationPlan(JsonObject population,JsonObject biome,JsonObject objective,string seed)
        =>CombatPopulation.Plan(population,biome,objective,seed);
    public static Fix DepthScale(JsonObject curve,int depth,string field)
        =>CombatPreparationRules.DepthScale(curve,depth,field);
    /// <summary>
    /// Takes the last row whose min_depth is at or below depth and stops at the first row above it,
    /// so rows are read in ascending order. With rows at 1, 10 and 20, depth 15 selects the second.
    /// A depth below the first row fails.
    /// </summary>
    public static string RewardTable(RunPolicy policy,int depth)
    {
        var rows=S(policy.Mode,"kind")=="boss"?A(O(policy.Mode,"completion_rewards"),S(policy.Biome,"id")):A(policy.Biome,"reward_tables");
        string selected="";
        foreach(JsonNode? row in rows){if(depth<I(row,"min_depth"))break;selected=S(row,"table_id");}
        Require(selected.Length>0,"reward_table","Declare a reward table for this depth.");
        return selected;
    }
    /// <summary>
    /// Every depth-eligible guaranteed entry pays out. At most one weighted entry is added after
    /// that, and only if the table's chance roll passes.
    /// </summary>
    static List<AssetAmount> RollRewards(FrozenDropTable table,int depth,byte[] seed,string label)
    {
        var rewards=new List<AssetAmount>();
        foreach(var entry in table.Entries.Where(e=>e.Guaranteed && depth>=e.MinDepth))
        {
            // Single-item entries skip the draw. Multi-item entries label the draw with the number
            // of rewards so far, so two guaranteed entries never reuse one draw.
            var item=entry.Items[entry.Items.Count==1?0:Index(seed,label+":fixed:"+rewards.Count,entry.Items.Count)];
            rewards.Add(new AssetAmount(item.Type,item.Id,entry.Quantity));
        }
        var weighted=table.Entries.Where(e=>!e.Guaranteed && depth>=e.MinDepth).ToArray();
        if(weighted.Length>0 && Draw(seed,label+":chance")*1000000<table.ChancePerMillion)
        {
            var entry=Weighted(weighted,e=>e.Weight,seed,label+":entry");
            var item=entry.Items[Index(seed,label+":item",entry.Items.Count)];
            rewards.Add(new AssetAmount(item.Type,item.Id,entry.Quantity));
        }
        return rewards;
    }
    /// <summary>
    /// Checks client-reported results against the stored plan instead of trusting them.
    /// </summary>
    public static Settlement Settle(RunState run,ZonePlan plan,ZoneResult result)
    {
        var totals=plan.EnemyGroups.GroupBy(g=>g.TableId).ToDictionary(g=>g.Key,g=>g.Sum(e=>e.Count));
        // Kills per table are clamped to 0..planned count, so reporting 9 kills against 4 planned
        // enemies counts 4.
        var kills=totals.Where(g=>g.Key!="").ToDictionary(g=>g.Key,g=>Math.Clamp(result.KillsByTable.GetValueOrDefault(g.Key),0,g.Value));
        int completed=Math.Clamp(result.Objectives,0,plan.ObjectiveCount);
        // With an ObjectiveCount of 0, completed clamps to 0 and the zone counts as cleared.
        bool cleared=completed>=plan.ObjectiveCount;
        var grants=new List<AssetAmount>();var seen=new HashSet<(string,int)>();
        var scheduled=plan.Drops.ToDictionary(d=>(d.TableId,d.KillIndex));
        foreach(var collection in result.Collected)
        {
            var marker=(collection.TableId,collection.KillIndex);
            // A collection is granted only if it matches a scheduled drop key, compares equal to
            // that drop, lies within the clamped kills for its table and was not already granted.
            // With 2 kills counted, drop 3 is ignored.
            if(!scheduled.TryGetValue(marker,out ScheduledDrop? drop) || collection!=drop || collection.KillIndex>kills.GetValueOrDefault(collection.TableId) || !seen.Add(marker))continue;
            grants.Add(new AssetAmount(collection.Type,collection.Id,collection.Quantity));
        }
        if(cleared)grants.AddRange(plan.ClearRewards);
        return new Settlement(cleared,kills,completed,grants);
    }
    /// <summary>
    /// The patch receives a profile collection only when that collection changed, which tells the
    /// caller what to persist.
    /// </summary>
    public static ProfileProgressPatch ApplySettlement(PlayerState s,RunState run,ZonePlan zone,Settlement result)
    {
        ProfileProgressPatch patch=new();
        foreach(AssetAmount a in result.Grants)s.Inventory.Change(a);
        // Boss encounters are recorded once per biome and depth, before the cleared check, so a
        // failed boss fight still unlocks its boss depth in ValidateSelection.
        if(S(zone.Objective,"kind")=="boss" && !s.Profile.BossEncounters.Any(e=>e.BiomeId==run.Biome && e.Depth==zone.Depth))
        {s.Profile.BossEncounters.Add(new(run.Biome,S(run.Policy.Biome,"boss_id"),zone.Depth));patch.BossEncounters=s.Profile.BossEncounters;}
        if(!result.Cleared)return patch;
        var equipped=EquippedIds(run);
        // Experience goes only to lots equipped in this team, reserved to this run and below
        // MaxLevel; each gains XpPerClear capped at XpCap.
        foreach(EquipmentLot l in s.Inventory.Lots.Where(l=>equipped.Contains(l.LotId) && l.ReservedRun==run.RunId && l.Level<run.Policy.MaxLevel))l.Xp=Math.Min(run.Policy.XpCap,l.Xp+run.Policy.XpPerClear);
        if(S(run.Policy.Mode,"kind")=="endless")
        {
            int interval=I(run.Policy.Mode,"checkpoint_interval");
            // An endless checkpoint advances only on an interval multiple deeper than the stored
            // value, so clearing depth 5 after depth 10 keeps 10.
            if(interval>0 && zone.Depth%interval==0 && s.Profile.Checkpoints.GetValueOrDefault(run.Mode+":"+run.Biome)<zone.Depth)
            {
                s.Profile.Checkpoints[run.Mode+":"+run.Biome]=zone.Depth;patch.Checkpoints=s.Profile.Checkpoints;
            }
        }
        return patch;
    }
    /// <summary>
    /// Builds the boost card offer for a depth. Durability holds one fraction per team unit in
    /// [0,1], where 0 means destroyed; when omitted, every unit counts as intact.
    /// </summary>
    public static List<JsonObject> BoostChoices(RunState run,int depth,long cursor,string secret,IReadOnlyList<double>? durability=null)
    {
        durability??=Enumerable.Repeat(1.0,run.Team.Count).ToArray();
        Require(durability.Count==run.Team.Count && durability.All(v=>double.IsFinite(v) && v>=0 && v<=1),"durability","Supply one remaining durability fraction per sortie unit.");
        // This uses the same seed as Plan for an equal depth and cursor; the "cards:" and
        // "supply:" labels keep its draws separate.
        var seed=RewardSeed(secret,run.AccountId,run.Mode,run.Biome,depth,run.ContentVersion,cursor);
        JsonObject mode=run.Policy.Mode;
        var contexts=run.Team.Select(b=>new JsonObject{["skill_id"]=S(b,"active_skill_id"),["part_ids"]=Node(O(b,"parts").Select(kv=>kv.Value!.GetValue<string>())),["attack_ids"]=new JsonArray(S(b,"selected_attack_id")),["attack_tags"]=Node(run.Policy.AttackTags.GetValueOrDefault(S(b,"selected_attack_id"),Array.Empty<string>())),["capabilities"]=Node(O(b,"parts").SelectMany(p=>run.Policy.PartCapabilities.GetValueOrDefault(p.Value!.GetValue<string>(),Array.Empty<string>())))}).ToArray();
        var recipients=new Dictionary<JsonObject,List<int>>();var pool=new List<JsonObject>();
        // Upgrades below their max_level (default 1) join the pool only if some surviving unit
        // matches their context. Recipients remember which unit indexes qualify.
        foreach(JsonObject source in run.Policy.Upgrades.Where(u=>run.BoostLevels.GetValueOrDefault(S(u,"id"))<I(u,"max_level",1)))
        {
            var targets=Enumerable.Range(0,contexts.Length).Where(i=>durability[i]>0 && CombatPreparationRules.MatchesContext(source,contexts[i])).ToList();if(targets.Count==0)continue;
            var copy=Copy(source);copy["kind"]="upgrade";pool.Add(copy);recipients[copy]=targets;
        }
        foreach(JsonObject card in A(mode,"repair_cards").OfType<JsonObject>().Concat(A(mode,"fallback_cards").OfType<JsonObject>()))
        {
            var copy=Copy(card);
            // Repair cards are dropped when nobody needs repair. Fallback cards stay even with no
            // matching unit and record an empty recipient list.
            var targets=S(copy,"kind")=="repair"?RepairTargets(copy,durability):Enumerable.Range(0,contexts.Length).Where(i=>durability[i]>0 && CombatPreparationRules.MatchesContext(copy,contexts[i])).ToList();
            if(S(copy,"kind")=="repair" && targets.Count==0)continue;
            pool.Add(copy);recipients[copy]=targets;
        }
        var result=new List<JsonObject>();
        // A non-empty fixed repair_card is placed first and counts toward reward_choice_count, so
        // label indexes then start at 1.
        if(O(mode,"repair_card").Count>0)result.Add(Copy(O(mode,"repair_card")));
        var usedSets=new HashSet<string>();
        int target=RequiredI(mode,"reward_choice_count");
        Func<JsonObject,string> set=card=>string.Join(",",recipients[card]);
        while(result.Count<target && pool.Count>0)
        {
            int index=result.Count;
            var grades=O(mode,"card_grade_weights").Where(g=>pool.Any(c=>S(c,"rarity_id")==g.Key)).ToArray();
            // Picks a rarity first, only among grades that still have a card in the pool. With no
            // such grade, "" lets any card through.
            string grade=grades.Length==0?"":Weighted(grades,g=>g.Value!.GetValue<double>(),seed,"cards:grade:"+index).Key;
            var rows=pool.Where(c=>grade=="" || S(c,"rarity_id")==grade).ToList();
            // Under diverse_equipment_v1 the first pick prefers targeted cards that reach some but
            // not all units, then any targeted card with recipients.
            if(S(O(mode,"card_target_policy"),"kind")=="diverse_equipment_v1" && usedSets.Count==0)
            {
                var targeted=rows.Where(c=>c["target_filter"]is not null && recipients[c].Count>0 && recipients[c].Count<run.Team.Count).ToList();
                if(targeted.Count==0)targeted=rows.Where(c=>c["target_filter"]is not null && recipients[c].Count>0).ToList();
                if(targeted.Count>0)rows=targeted;
            }
            // Recipient sets are keyed like "0,2". A card whose set was already offered is
            // weighted by repeated_weight instead of new_weight, spreading picks across different
            // units.
            var card=Weighted(rows,c=>RequiredN(c,"selection_weight")*(S(O(mode,"card_target_policy"),"kind")=="diverse_equipment_v1"?(usedSets.Contains(set(c))?N(O(mode,"card_target_policy"),"repeated_weight"):N(O(mode,"card_target_policy"),"new_weight")):1),seed,"cards:item:"+index);
            result.Add(card);pool.Remove(card);usedSets.Add(set(card));
        }
        // Loot cards get their rewards rolled now, labelled by card id, so ApplyBoost later pays
        // exactly what was shown.
        foreach(JsonObject card in result.Where(c=>S(c,"kind")=="loot"))
        {
            string table=S(card,"reward_table_id");
            Require(run.Policy.Tables.TryGetValue(table,out FrozenDropTable? rewardTable),"reward_table","Missing supply reward table.");
            card["rewards"]=Node(RollRewards(rewardTable,depth,seed,"supply:"+S(card,"id")));
        }
        return result;
    }
    /// <summary>
    /// Reads back the rewards BoostChoices attached; a null deserialization yields an empty list.
    /// </summary>
    public static List<AssetAmount> BoostRewards(JsonObject card)
    {
        Require(card["rewards"] is JsonArray,"reward","Supply choice requires its prepared rewards.");
        return JsonSerializer.Deserialize<List<AssetAmount>>(A(card,"rewards"),JsonData.Options)??new();
    }
    public static List<int> RepairTargets(JsonObject card,IReadOnlyList<double> durability)
    {
        string mode=S(card,"repair_mode","living_fraction");
        var targets=Enumerable.Range(0,durability.Count).Where(i=>CombatCarryRules.IsRepairTarget(mode,durability[i]>0,durability[i]<1)).ToList();
        // revive_one keeps only the lowest-indexed qualifying unit.
        return mode=="revive_one"?targets.Take(1).ToList():targets;
    }
    /// <summary>
    /// Physical item ids in use by the team: equipment choice values plus non-empty module instance
    /// ids.
    /// </summary>
    public static HashSet<string> EquippedIds(RunState run)=>run.Team.SelectMany(b=>O(b,"equipment_choices").Select(p=>p.Value!.GetValue<string>()).Concat(A(b,"modules").Select(m=>S(m,"instance_id")).Where(id=>id!=""))).ToHashSet();
    public static Dictionary<string,int> TemporaryModules(RunState run)
    {
        var result=new Dictionary<string,int>();
        foreach(JsonObject u in run.Policy.Upgrades)
        {
            int level=run.BoostLevels.GetValueOrDefault(S(u,"id"));if(level==0)continue;
            // Module allowance from boosts grows with level: an upgrade granting 2 of a kind at
            // level 3 allows 6.
            foreach(var module in O(u,"grant_modules"))result[module.Key]=result.GetValueOrDefault(module.Key)+(int)Number(module.Value)*level;
        }
        return result;
    }
    /// <summary>
    /// Swaps module loadouts mid-run while keeping each unit's exterior and core. Every Require and
    /// assembly check comes before the first lot is changed, so a rejected request leaves the
    /// inventory as it was.
    /// </summary>
    public static void ReserveLoadouts(PlayerState s,RunState run,JsonArray loadouts)
    {
        Require(run.Status is "active" or "awaiting_advance","run","Change modules only on a running sortie.");
        Require(loadouts.Count==run.Team.Count && loadouts.Count is >=1 and <=3,"squad","Keep the original sortie units.");
        var content=run.Policy.AssemblyCatalog(run.ContentVersion);
        var temporary=TemporaryModules(run);var demand=new Dictionary<string,int>();var used=new Dictionary<string,int>();
        var selected=new List<JsonObject>();var reservations=new List<(JsonObject Marker,EquipmentLot Lot)>();
        for(int i=0;i<loadouts.Count;i++)
        {
            Require(loadouts[i] is JsonObject,"build","Supply a sortie loadout.");
            var chosen=Copy((JsonObject)loadouts[i]!);var original=run.Team[i];
            Require(JsonNode.DeepEquals(chosen["parts"],original["parts"]) && S(chosen,"blueprint_id")==S(original,"blueprint_id") && S(chosen,"personality_id")==S(original,"personality_id"),"exterior","A sortie cannot replace its exterior or core.");
            // Levels, craft scores and equipment choices always come from the original unit,
            // whatever the request contains.
            foreach(string key in new[]{"part_levels","part_craft_scores","equipment_choices"})chosen[key]=original[key]?.DeepClone();
            foreach(JsonObject m in A(chosen,"modules").OfType<JsonObject>())
            {
                string kind=S(m,"kind");string explicitId=S(m,"instance_id");
                // An explicit instance id must name a lot reserved to this run. Otherwise the
                // first reserved module lot of that kind with spare quantity is taken, counting
                // units already claimed in this call.
                EquipmentLot? lot=explicitId!=""
                    ?s.Inventory.Lots.FirstOrDefault(l=>l.LotId==explicitId && l.ReservedRun==run.RunId)
                    :s.Inventory.Lots.FirstOrDefault(l=>l.ReservedRun==run.RunId && l.Type=="modules" && l.ItemId==kind && l.Quantity>used.GetValueOrDefault(l.LotId));
                // Modules with no lot and no explicit id draw on the boost allowance and are built
                // at level 1 with craft score 0.
                if(lot is null && explicitId=="")
                {
                    demand[kind]=demand.GetValueOrDefault(kind)+1;
                    Require(demand[kind]<=temporary.GetValueOrDefault(kind),"insufficient","The sortie has no more temporary modules.");
                    m.Remove("instance_id");m["level"]=1;m["craft_score"]=0;
                }
                else
                {
                    Require(lot is not null && lot.Type=="modules" && lot.ItemId==kind,"equipment","Select modules reserved for this sortie.");
                    // Counting per lot stops one physical module from filling two slots: a lot of
                    // quantity 1 used twice fails here.
                    used[lot!.LotId]=used.GetValueOrDefault(lot.LotId)+1;Require(used[lot.LotId]<=lot.Quantity,"equipment","The same physical module cannot be used twice.");
                    m["level"]=lot.Level;m["craft_score"]=lot.CraftScore;reservations.Add((m,lot));
                }
            }
            AssemblyRules.Validate(content,chosen);selected.Add(chosen);
        }
        AssemblyRules.ValidateModuleLimits(content,selected,s.Inventory);
        foreach((JsonObject Marker,EquipmentLot Lot) reservation in reservations)
        {
            EquipmentLot lot=reservation.Lot;
            // A lot with more than one unit gives up one unit as a new lot reserved to this run.
            // With quantity 2 used twice, the first use splits off a new lot and the second takes
            // the remaining original lot.
            if(lot.Quantity>1)
            {
                lot.Quantity--;
                lot=new EquipmentLot{Type=reservation.Lot.Type,ItemId=reservation.Lot.ItemId,Level=reservation.Lot.Level,Xp=reservation.Lot.Xp,CraftScore=reservation.Lot.CraftScore,ReservedRun=run.RunId};
                s.Inventory.Lots.Add(lot);
            }
            reservation.Marker["instance_id"]=lot.LotId;
        }
        // The team changes only after all reservations are written.
        run.Team=selected;
    }
    /// <summary>
    /// Loot pays its prepared rewards and upgrades raise the boost level by one; other card kinds
    /// change nothing here.
    /// </summary>
    public static void ApplyBoost(PlayerState s,RunState run,JsonObject card)
    {
        if(S(card,"kind")=="loot")foreach(AssetAmount a in BoostRewards(card))s.Inventory.Change(a);
        if(S(card,"kind")=="upgrade"){string id=S(card,"id");run.BoostLevels[id]=run.BoostLevels.GetValueOrDefault(id)+1;}
    }
}
