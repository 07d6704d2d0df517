/*
 * Checks content catalog definitions, which are JSON objects tagged with a type and an id, against
 * a contract and field specifications loaded from bundled resources. Problems are gathered as
 * "type/id.path: message" strings rather than stopping at the first one. Validate indexes every
 * row under a "type/id" key, checks categories, id patterns, duplicates and the single rules row,
 * then runs Diagnose on each row in ordinal type-then-id order. ValidateCandidate does the same
 * for one edited row over a set of reference rows. Diagnose runs Definition (schema contexts,
 * registered field consumers, per-kind structure checks, compiling effects and behaviors) and then
 * References (id lookups through the shared index). A lazily built consumer trie, made once from
 * the field resource, is shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Protocol1401.Combat;
namespace Protocol1401.Domain;
public static class CatalogValidation
{
    /// <summary>
    /// Field resource holding the "contexts", "catalog_validation" and "consumption" sections that
    /// drive most checks below. It is read once, when the type initializes.
    /// </summary>
    internal static readonly JsonObject Fields=ContentContracts.Resource("editor-fields");
    /// <summary>
    /// Shader registry resource used only by Shader and ShaderParameters to look up material
    /// parameter specs.
    /// </summary>
    private static readonly JsonObject Shaders=ContentContracts.Resource("shaders");
    /// <summary>
    /// Read through a property on each access, so the checks use whatever ContentContracts.Catalog
    /// returns at call time instead of a value captured when the type initializes.
    /// </summary>
    internal static JsonObject Contract { get { return ContentContracts.Catalog; } }
    /// <summary>
    /// Trie node for registered field paths. Children are keyed by exact path segment, and a "*"
    /// child matches any one segment (see Consumer). Group is set only on nodes where a registered
    /// path ends, so intermediate nodes keep a null Group.
    /// </summary>
    sealed class ConsumerNode{internal JsonObject Group;internal readonly Dictionary<string,ConsumerNode> Children=new(System.StringComparer.Ordinal);}
    /// <summary>
    /// Built on first use: one trie root per entry in consumption.kinds. Each kind maps to an array
    /// of groups, and each group lists slash-separated paths whose end node points back to that
    /// group object.
    /// </summary>
    private static readonly Lazy<Dictionary<string,ConsumerNode>> Consumers=new(()=>{
        var roots=new Dictionary<string,ConsumerNode>(System.StringComparer.Ordinal);
        foreach(var kind in JsonData.O(JsonData.O(Fields,"consumption"),"kinds")){
            var root=new ConsumerNode();roots.Add(kind.Key,root);
            foreach(JsonObject group in kind.Value.AsArray().OfType<JsonObject>())
                foreach(var path in JsonData.Strings(JsonData.A(group,"paths"))){
                    var node=root;
                    // Segments are unescaped in JSON Pointer order, "~1" first and then "~0". For
                    // example "~01" is left alone by the first replace and becomes the literal
                    // "~1" after the second. Reversing the order would turn it into "/".
                    foreach(string raw in path.Split('/').Select(s=>s.Replace("~1","/").Replace("~0","~")))
                    {
                        // Paths that share a prefix reuse the same nodes, so the trie branches
                        // only where paths diverge.
                        if(!node.Children.TryGetValue(raw,out var child))node.Children.Add(raw,child=new ConsumerNode());
                        node=child;
                    }
                    // If two groups register the same path, the one processed later overwrites
                    // Group on the shared end node.
                    node.Group=group;
                }
        }
        return roots;
    });
    /// <summary>
    /// The contract pattern is wrapped in a group between \A and \z, so an alternation such as
    /// "a|b" must match the whole id. Without the group, "\Aa|b\z" would accept any id that starts
    /// with "a". \z also refuses a trailing newline, which $ would allow. Stat ids use
    /// stat_id_pattern instead.
    /// </summary>
    public static bool ValidId(string id,bool stat=false)=>Regex.IsMatch(id,"\\A(?:"+JsonData.S(Contract,stat?"stat_id_pattern":"id_pattern","")+")\\z");
    /// <summary>
    /// Runs the full validation and hands JsonData.Require the success condition together with
    /// every message joined by newlines, under the "catalog_validation" code.
    /// </summary>
    public static void RequireValid(ContentCatalog catalog){var errors=Validate(catalog.Definitions);JsonData.Require(errors.Count==0,"catalog_validation",string.Join("\n",errors));}
    public static List<string> Validate(IEnumerable<JsonObject> definitions)
    {
        // The input is materialized once because it is enumerated several times: for indexing, for
        // the rules count and for the sorted diagnosis pass.
        var errors=new List<string>();var rows=definitions.ToArray();
        var index=new Dictionary<string,JsonObject>(System.StringComparer.Ordinal);
        foreach(var row in rows){
            var key=JsonData.S(row,"type","")+"/"+JsonData.S(row,"id","");
            // A row with an unknown category or an id that fails its pattern is reported but still
            // indexed and diagnosed, so one row can produce this error plus its detailed errors.
            // Rows of type "stats" are matched against the stat id pattern.
            if(!JsonData.Strings(JsonData.A(Contract,"categories")).Contains(JsonData.S(row,"type","")) || !ValidId(JsonData.S(row,"id",""),JsonData.S(row,"type","")=="stats"))errors.Add(key+": invalid type or ID");
            // TryAdd keeps the first row for a repeated key. Later duplicates are reported, still
            // diagnosed in the loop below, and resolve references against the first row.
            if(!index.TryAdd(key,row))errors.Add(key+": duplicate definition");
        }
        // Exactly one rules row is required: zero rows and two rows both produce this error.
        if(rows.Count(r=>JsonData.S(r,"type","")=="rules")!=1)errors.Add("rules: one rules definition is required");
        // Ordinal sorting makes the order of error messages independent of input order, which
        // keeps the output stable from run to run.
        foreach(var row in rows.OrderBy(r=>JsonData.S(r,"type",""),System.StringComparer.Ordinal).ThenBy(r=>JsonData.S(r,"id",""),System.StringComparer.Ordinal))Diagnose(row,index,errors);
        return errors;
    }
    /// <summary>
    /// Validates one edited definition against existing rows without the whole-catalog checks
    /// (duplicates, rules count).
    /// </summary>
    public static List<string> ValidateCandidate(JsonObject candidate,IEnumerable<JsonObject> references)
    {
        var errors=new List<string>();var index=new Dictionary<string,JsonObject>(System.StringComparer.Ordinal);
        // The indexer assignment lets later reference rows replace earlier ones with the same key,
        // without reporting duplicates.
        foreach(var row in references)index[JsonData.S(row,"type","")+"/"+JsonData.S(row,"id","")]=row;
        // The candidate is written last, so it replaces any reference row with the same key and
        // references resolve to the edited version.
        index[JsonData.S(candidate,"type","")+"/"+JsonData.S(candidate,"id","")]=candidate;
        // A candidate with a bad type or id is not diagnosed at all, so it yields only this one
        // message.
        if(!JsonData.Strings(JsonData.A(Contract,"categories")).Contains(JsonData.S(candidate,"type","")) || !ValidId(JsonData.S(candidate,"id",""),JsonData.S(candidate,"type","")=="stats"))errors.Add("candidate: invalid type or ID");
        else Diagnose(candidate,index,errors);
        return errors;
    }
    static void Diagnose(JsonObject row,Dictionary<string,JsonObject> index,List<string> errors)
    {
        string path=JsonData.S(row,"type","")+"/"+JsonData.S(row,"id","");
        // Definition runs before References. An exception from a compiler or parser inside
        // Definition therefore skips the rest of Definition and all reference checks for this row.
        // Only the listed exception types become an error message; any other type propagates to
        // the caller. Errors added before the throw are kept.
        try{Definition(row,index,path,errors);References(row,row,index,path,errors);}
        catch(Exception e) when(e is RuleException or Protocol1401.Combat.CombatInputException or InvalidOperationException or System.ArgumentException or KeyNotFoundException or System.Text.Json.JsonException or System.OverflowException){errors.Add(path+": "+e.Message);}
    }
    static void Definition(JsonObject row,Dictionary<string,JsonObject> index,string path,List<string> errors)
    {
        string kind=JsonData.S(row,"type","");
        // The "definition" context applies to every row whatever its type.
        Context("definition",row,path,errors);
        ConsumedFields(row,path,errors);
        // Per-kind rules from catalog_validation. Each one names a slash path (with "*" wildcards)
        // and the field spec to apply at every place it matches.
        foreach(var rule in JsonData.A(JsonData.O(Fields,"catalog_validation"),kind).OfType<JsonObject>())
        {
            // A "when" object makes a rule conditional. Each key is a slash path into the row, and
            // its value is compared with the row value by serialized JSON, so any mismatch skips
            // the rule. For example when {"mode":"fit"} applies only if mode is the string "fit".
            // A missing field and a JSON null both compare as null, so a when value of null
            // matches an absent field.
            if(rule["when"] is JsonObject when && when.Any(p=>AtPath(row,p.Key)?.ToJsonString()!=p.Value?.ToJsonString()))continue;
            CheckPath(row,JsonData.S(rule,"path","").Split('/'),0,JsonData.O(rule,"field"),path,errors);
        }
        // Retired paths are listed per kind. Any row that still carries one is reported unless its
        // id appears in that path's exceptions list.
        foreach(string retired in JsonData.Strings(JsonData.A(JsonData.O(JsonData.O(Fields,"consumption"),"retired"),kind)))
        {
            var exempt=JsonData.Strings(JsonData.A(JsonData.O(JsonData.O(JsonData.O(JsonData.O(Fields,"consumption"),"exceptions"),kind),retired),"ids"));
            if(!exempt.Contains(JsonData.S(row,"id","")))RejectPath(row,retired.Split('/'),0,path,errors);
        }
        var abilityIds=new HashSet<string>(System.StringComparer.Ordinal);
        // Each ability id must match the general id pattern and be unique within this row. Every
        // bad entry adds its own message.
        foreach(var ability in JsonData.A(row,"abilities").OfType<JsonObject>())
            if(!ValidId(JsonData.S(ability,"id","")) || !abilityIds.Add(JsonData.S(ability,"id","")))errors.Add(path+".abilities: invalid or duplicate ID");
        // The rules row must declare both content contract markers exactly.
        if(kind=="rules" && (JsonData.S(row,"data_contract","")!="current_v1" || JsonData.S(row,"equipment_items","")!="independent_v1"))errors.Add(path+": current content contract required");
        // Assembly conditions are checked against every parts row in the index, and each returned
        // message is prefixed with this row's path.
        if(kind=="parts")errors.AddRange(PartConditionRules.Validate(row,index.Values.Where(r=>JsonData.S(r,"type","")=="parts")).Select(e=>path+".assembly_conditions: "+e));
        if(kind=="modules")
        {
            var shape=JsonData.A(row,"shape").OfType<JsonArray>().ToArray();
            // Shape cells must be non-empty, two-element arrays, distinct by serialized form, and
            // touch zero on both axes. For example [[0,0],[1,0],[0,1]] passes, while [[1,0],[1,1]]
            // fails because its smallest x is 1.
            bool normalized=shape.Length>0 && shape.All(c=>c.Count==2) && shape.Select(c=>c.ToJsonString()).Distinct().Count()==shape.Length && shape.Min(c=>JsonData.Number(c[0]))==0 && shape.Min(c=>JsonData.Number(c[1]))==0;
            if(!normalized)errors.Add(path+".shape: unique cells normalized to the top-left origin required");
        }
        if(kind=="render_materials")Material(row,index,path,errors);
        if(row["vfx"] is JsonObject vfx)Context("battle.attack_visual",vfx,path+".vfx",errors);
        // Skill programs are compiled with their own parameters substituted. The style check
        // prefers the row-level vfx and falls back to ability.vfx.
        if(kind=="skills")Program(row["ability"],JsonData.O(row,"parameters"),path+".ability",errors);
        if(kind=="skills")DisplayStyle(row["ability"],row["vfx"]??(row["ability"] as JsonObject)?["vfx"],path+".vfx",errors);
        if(kind=="skills")SkillTint(row,path,errors);
        // Attack profiles are compiled without parameters, so any parameter binding inside them
        // fails in ApplyParameters.
        if(kind=="attacks")Program(row["profile"],null,path+".profile",errors);
        if(kind=="attacks")DisplayStyle(row["profile"],(row["profile"] as JsonObject)?["vfx"],path+".profile.vfx",errors);
        if(kind is "enemies" or "installations")
        {
            if(row["attack"]!=null)Program(row["attack"],null,path+".attack",errors);
            if(row["attack"]!=null)DisplayStyle(row["attack"],(row["attack"] as JsonObject)?["vfx"],path+".attack.vfx",errors);
            // Every entry of the abilities array is compiled, including entries that are not
            // objects, which Program reports as missing programs.
            foreach(var ability in JsonData.A(row,"abilities"))Program(ability,null,path+".abilities",errors);
            foreach(var ability in JsonData.A(row,"abilities"))DisplayStyle(ability,(ability as JsonObject)?["vfx"],path+".abilities."+(ability is JsonObject entry?JsonData.S(entry,"id",""):null)+".vfx",errors);
        }
        // An append_actions entry applies to a skill either by exact skill_id, or by "*". "*"
        // matches every skill when requires_skills is empty and only the listed skills otherwise.
        // Because && binds tighter than ||, the requires_skills test belongs only to the "*"
        // branch.
        foreach(var extra in JsonData.A(row,"append_actions").OfType<JsonObject>())
            foreach(var skill in index.Values.Where(d=>JsonData.S(d,"type","")=="skills" && (JsonData.S(extra,"skill_id","")==JsonData.S(d,"id","") || JsonData.S(extra,"skill_id","")=="*" && (JsonData.A(row,"requires_skills").Count==0 || JsonData.Strings(JsonData.A(row,"requires_skills")).Contains(JsonData.S(d,"id",""))))))
            {
                // A missing actions field is reported once for each matching skill, not once per
                // entry.
                if(extra["actions"]==null){errors.Add(path+".append_actions."+JsonData.S(skill,"id","")+": actions required");continue;}
                // The actions are wrapped in a synthetic skill program with one cast rule, so they
                // are compiled in the same way as a real skill ability. DeepClone is needed
                // because a System.Text.Json node can only have one parent.
                var upgrade=new JsonObject{["id"]="upgrade",["use"]="skill",["rules"]=new JsonArray(new JsonObject{["event"]="cast",["actions"]=extra["actions"].DeepClone()})};
                // The wrapper is compiled with each matched skill's parameters, so every parameter
                // the appended actions bind must exist in every skill they match.
                Program(upgrade,JsonData.O(skill,"parameters"),path+".append_actions."+JsonData.S(skill,"id",""),errors);
            }
        // The compiled behavior is discarded. Only a thrown exception, which Diagnose turns into
        // an error, matters here.
        if(kind=="behaviors")BehaviorProgram.Compile(row.ToJsonString());
        if(kind=="encounter_mechanisms")
        {
            // The rules are serialized and parsed into a JsonDocument because
            // ProgressSyntax.Validate takes a JsonElement. The using declaration disposes the
            // document when the block ends.
            using var progress=System.Text.Json.JsonDocument.Parse(JsonData.O(row,"progress_rules").ToJsonString());
            ProgressSyntax.Validate(progress.RootElement,"map");
            // Device ids declared in this mechanism form the set that every "entity" field in the
            // progress rules and in each device must name.
            var local=JsonData.A(row,"entities").OfType<JsonObject>().Select(e=>JsonData.S(e,"id","")).ToHashSet();
            LocalEntities(JsonData.O(row,"progress_rules"),local,path,errors);
            foreach(var device in JsonData.A(row,"entities").OfType<JsonObject>())LocalEntities(device,local,path,errors);
        }
        if(kind=="event_programs")
        {
            using var story=System.Text.Json.JsonDocument.Parse(JsonData.O(row,"story_rules").ToJsonString());
            ProgressSyntax.Validate(story.RootElement,"story");
        }
        // Material slots are checked at the row root, under visual.binding and in each named
        // model.
        MaterialBindings(row,path,errors);
        MaterialBindings(JsonData.O(JsonData.O(row,"visual"),"binding"),path+".visual.binding",errors);
        foreach(var model in JsonData.O(row,"models"))MaterialBindings(model.Value,path+".models."+model.Key,errors);
        NamedActions(row,path,errors);
        Presentation(row,index,path,errors);
        Relationships(row,index,path,errors);
        if(row["senses"] is JsonObject senses)
        {
            Context("actor.senses",senses,path+".senses",errors);
            // Installations must satisfy both the general actor senses context and the
            // installation-specific one.
            if(kind=="installations")Context("installation.senses",senses,path+".senses",errors);
            // Equal altitude bounds are allowed. Only a minimum above the maximum is reported.
            if(JsonData.N(senses,"min_altitude",-100)>JsonData.N(senses,"max_altitude",100))errors.Add(path+".senses: altitude bounds reversed");
        }
    }
    /// <summary>
    /// Checks one object against a named context of field specs. Fields present on the object but
    /// absent from the context are not reported here, since unregistered fields are ConsumedFields'
    /// concern.
    /// </summary>
    internal static void Context(string context,JsonObject value,string path,List<string> errors)
    {
        foreach(var field in JsonData.O(JsonData.O(Fields,"contexts"),context))
        {
            // Context entries that are not objects carry no spec and are skipped.
            if(field.Value is not JsonObject spec)continue;
            // A missing field is an error only when its spec sets required. Present fields get the
            // full type, range and nested-member check.
            if(value[field.Key]==null){if(JsonData.B(spec,"required",false))errors.Add(path+"."+field.Key+": required field missing");}
            else Check(value[field.Key],spec,path+"."+field.Key,errors);
        }
    }
    static void CheckPath(JsonNode node,string[] segments,int depth,JsonObject spec,string path,List<string> errors)
    {
        if(depth==segments.Length){Check(node,spec,path,errors);return;}
        string segment=segments[depth];
        // "*" fans out over object members (adding ".key" to the path) or array elements (adding
        // "[i]"). On any other value it matches nothing.
        if(segment=="*")
        {
            if(node is JsonObject obj)foreach(var child in obj)CheckPath(child.Value,segments,depth+1,spec,path+"."+child.Key,errors);
            else if(node is JsonArray array)for(int i=0;i<array.Count;i++)CheckPath(array[i],segments,depth+1,spec,path+"["+i+"]",errors);
        }
        else CheckPath(node is JsonObject item?item[segment]:null,segments,depth+1,spec,path+"."+segment,errors);
    }
    /// <summary>
    /// Reports a retired field wherever its path ends on a present value. Unlike CheckPath, it
    /// stops quietly when a named segment meets a non-object.
    /// </summary>
    static void RejectPath(JsonNode node,string[] segments,int depth,string path,List<string> errors)
    {
        // A JSON null member reads back as a null node in System.Text.Json, so an explicit null
        // counts as absent and is not reported.
        if(depth==segments.Length){if(node!=null)errors.Add(path+": retired field");}
        else if(segments[depth]=="*")
        {
            // Array elements under "*" keep the parent path without an index, so several offending
            // elements produce the same message text.
            if(node is JsonArray array)foreach(var item in array)RejectPath(item,segments,depth+1,path,errors);
            else if(node is JsonObject obj)foreach(var child in obj)RejectPath(child.Value,segments,depth+1,path+"."+child.Key,errors);
        }
        else if(node is JsonObject next)RejectPath(next[segments[depth]],segments,depth+1,path+"."+segments[depth],errors);
    }
    /// <summary>
    /// Applies one field spec, returning after the first failure at this level so nested members
    /// and items of an invalid value are not checked.
    /// </summary>
    static void Check(JsonNode value,JsonObject spec,string path,List<string> errors)
    {
        if(value==null){if(JsonData.B(spec,"required",false))errors.Add(path+": required field missing");return;}
        var choices=JsonData.A(spec,"choices");
        // Choices are compared by serialized JSON, and a choice may be a [value, label] pair whose
        // first element is the accepted value. With choices [["a","Alpha"],"b"], both "a" and "b"
        // pass.
        if(choices.Count>0 && !choices.Any(c=>(c is JsonArray pair?pair[0]:c)?.ToJsonString()==value.ToJsonString())){errors.Add(path+": unsupported choice");return;}
        string type=JsonData.S(spec,"type","");
        // When the spec has no explicit type, it is inferred from the JSON kind of its default. A
        // null default or no default leaves the type empty, which accepts any value.
        if(type.Length==0 && spec["default"] is {} fallback)
            type=fallback.GetValueKind() switch{
                System.Text.Json.JsonValueKind.String=>"string",
                System.Text.Json.JsonValueKind.Number=>"number",
                System.Text.Json.JsonValueKind.Array=>"array",
                System.Text.Json.JsonValueKind.Object=>"object",
                System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False=>"boolean",
                _=>""
            };
        // Numbers must be finite, fall inside min/max (with "minimum"/"maximum" as alternative
        // names), and, when the integer flag is set, have no fraction. For example, with min 0,
        // max 1 and integer set, 0.5 fails because 0.5 % 1 is 0.5.
        bool valid=type switch{
            "number"=>value.GetValueKind()==System.Text.Json.JsonValueKind.Number && double.IsFinite(JsonData.Number(value)) && JsonData.Number(value)>=JsonData.N(spec,"min",JsonData.N(spec,"minimum",double.NegativeInfinity)) && JsonData.Number(value)<=JsonData.N(spec,"max",JsonData.N(spec,"maximum",double.PositiveInfinity)) && (!JsonData.B(spec,"integer",false) || JsonData.Number(value)%1==0),
            "string"=>value.GetValueKind()==System.Text.Json.JsonValueKind.String && (!JsonData.B(spec,"nonempty",false) || value.GetValue<string>().Length>0),
            "boolean"=>value.GetValueKind() is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False,
            "array"=>value is JsonArray list && list.Count>=JsonData.I(spec,"length_min",0) && list.Count<=JsonData.I(spec,"length_max",int.MaxValue),
            "object"=>value is JsonObject,
            _=>true
        };
        // The positive flag is applied to any numeric value whatever the declared type, and it
        // rejects zero as well as negatives.
        if(!valid || JsonData.B(spec,"positive",false) && value.GetValueKind()==System.Text.Json.JsonValueKind.Number && JsonData.Number(value)<=0){errors.Add(path+": invalid "+type+", range or size");return;}
        if(value is JsonObject obj)
            foreach(var member in JsonData.O(spec,"members"))
            {
                // AsObject throws InvalidOperationException when a member spec is not an object,
                // and Diagnose reports that as an error for the row.
                var memberSpec=member.Value.AsObject();
                // Optional members that are absent are skipped. Required ones go through Check,
                // where the null value produces the missing-field message.
                if(obj[member.Key]!=null || JsonData.B(memberSpec,"required",false))Check(obj[member.Key],memberSpec,path+"."+member.Key,errors);
            }
        if(value is JsonArray items && spec["items"] is JsonObject itemSpec)
            for(int i=0;i<items.Count;i++)Check(items[i],itemSpec,path+"["+i+"]",errors);
    }
    /// <summary>
    /// Lets skeletal kinds author blend trees under actions without registering each field. A path
    /// qualifies when it starts with "actions" and every segment after the first "tree" is "[]" or
    /// a blend field. For example actions/[]/tree/children/[]/clip passes, while
    /// actions/[]/tree/foo does not.
    /// </summary>
    private static bool AnimationField(string kind,List<string> path)
    {
        var skeletal=kind=="assets"||kind=="enemies"||kind=="parts"||kind=="units";
        if(!skeletal||path.Count<3||path[0]!="actions")return false;
        var tree=path.IndexOf("tree");if(tree<0)return false;
        return path.Skip(tree+1).All(k=>k=="[]"||BlendFields.Contains(k));
    }
    /// <summary>
    /// Field names allowed on blend tree nodes. Both NamedActions and AnimationField rely on this
    /// set, so the two stay consistent.
    /// </summary>
    static readonly HashSet<string> BlendFields=new(System.StringComparer.Ordinal){
        "kind","parameter","children","asset_id","clip","source","condition","condition_skeletons","value","angle","speed","weight","bones","parts","part"
    };
    static void NamedActions(JsonObject row,string path,List<string> errors)
    {
        // This local Check hides the class-level Check within NamedActions, so calls here only
        // append "actions" messages.
        void Check(bool valid,string message){if(!valid)errors.Add(path+".actions: "+message);}
        void BlendTree(JsonNode raw,int depth=0)
        {
            // Nesting is limited: the root has depth 0, so a node at depth 17 is reported as
            // invalid and recursion stops there.
            if(raw is not JsonObject node||depth>16){Check(false,"invalid blend tree");return;}
            // A node with no kind is treated as a clip leaf.
            string kind=JsonData.S(node,"kind","clip");
            Check(new[]{"clip","blend1d","direction2d","additive","mask"}.Contains(kind),"unknown blend node");
            foreach(string key in node.Select(p=>p.Key))Check(BlendFields.Contains(key),"unknown blend field "+key);
            foreach(string field in new[]{"value","angle","speed","weight"})if(node[field]!=null)Check(double.IsFinite(JsonData.Number(node[field])),"finite blend value required");
            var children=JsonData.A(node,"children");
            // A clip leaf needs both an asset id and a clip name and must have no children.
            if(kind=="clip")Check(JsonData.S(node,"asset_id","").Length>0 && JsonData.S(node,"clip","").Length>0 && children.Count==0,"select a leaf asset and clip");
            else
            {
                // Non-leaf nodes default to the "speed" parameter, and the empty string is an
                // accepted parameter value.
                Check(new[]{"","speed","move_angle","aim_height","state_time"}.Contains(JsonData.S(node,"parameter","speed")),"unknown blend parameter");
                Check(children.Count>0 && children.Count<=128,"blend inputs required");
                // Additive and mask nodes take exactly two inputs on top of the general 1 to 128
                // bound.
                if(kind=="additive"||kind=="mask")Check(children.Count==2,"two blend inputs required");
                // Errors do not stop recursion, so one faulty tree can add several messages.
                foreach(var child in children)BlendTree(child,depth+1);
            }
        }
        var actions=JsonData.A(row,"actions").OfType<JsonObject>().ToArray();var ids=new HashSet<string>();
        foreach(var action in actions)
        {
            // Action ids must match the id pattern and be unique within the row.
            Check(ValidId(JsonData.S(action,"id",""))&&ids.Add(JsonData.S(action,"id","")),"unique action name required");
            if(action["tree"]!=null)BlendTree(action["tree"]);
            foreach(var clip in JsonData.A(action,"clips").OfType<JsonObject>())if(clip["tree"]!=null)BlendTree(clip["tree"]);
            if(action["playback"] is JsonObject playback){
                Check(playback.All(p=>p.Key=="channel"||p.Key=="windup_fraction"),"unknown playback field");
                // Both ends of the 0 to 1 windup range are accepted.
                Check(JsonData.N(playback,"windup_fraction")>=0 && JsonData.N(playback,"windup_fraction")<=1,"windup fraction must be 0..1");
            }
        }
    }
    /// <summary>
    /// Reports every authored field whose path is not registered for the row's kind, and every
    /// registered field marked generated. Kinds without a trie skip the check entirely.
    /// </summary>
    static void ConsumedFields(JsonObject row,string owner,List<string> errors)
    {
        var kind=JsonData.S(row,"type","");
        if(!Consumers.Value.TryGetValue(kind,out var root))return;
        // A single mutable path stack is shared by the recursive Walk. Every push is matched by a
        // pop, so sibling members see the same prefix.
        var path=new List<string>();
        void Walk(JsonNode value)
        {
            if(value is JsonObject node)
            {
                // An object with a string "op" pushes an "op=value" segment before its members, so
                // registrations can tell op variants apart. For
                // {"ability":{"op":"damage","amount":3}} the paths checked are ability,
                // ability/op=damage/op and ability/op=damage/amount.
                string op=node["op"] is JsonValue v&&v.GetValueKind()==System.Text.Json.JsonValueKind.String?JsonData.S(node,"op",""):"";
                if(op.Length>0)path.Add("op="+op);
                foreach(var child in node){
                    path.Add(child.Key);
                    var spec=Consumer(root,path,0);
                    // Fields with no registered group are still accepted when EffectField or
                    // MaterialField recognizes them.
                    if(spec == null && !EffectField(kind,path)&&!MaterialField(row,path))errors.Add(owner+"/"+string.Join('/',path)+": unregistered field consumer");
                    else if(spec!=null && JsonData.B(spec,"generated"))errors.Add(owner+"/"+string.Join('/',path)+": generated field cannot be authored");
                    // Recursion continues after an error, so fields nested under an unregistered
                    // key are reported too.
                    Walk(child.Value);
                    path.RemoveAt(path.Count-1);
                }
                if(op.Length>0)path.RemoveAt(path.Count-1);
            }
            else if(value is JsonArray array){path.Add("[]");foreach(var child in array)Walk(child);path.RemoveAt(path.Count-1);}
        }
        Walk(row);
    }
    /// <summary>
    /// Looks up the group for a path, trying the exact child first and falling back to the "*"
    /// branch if the exact subtree yields nothing. The Group at the end node may be null, so a
    /// prefix of a registered path counts as unregistered unless it is registered itself.
    /// </summary>
    static JsonObject Consumer(ConsumerNode node,List<string> path,int at)
    {
        if(at==path.Count)return node.Group;
        if(node.Children.TryGetValue(path[at],out var child) && Consumer(child,path,at+1)is JsonObject direct)return direct;
        return node.Children.TryGetValue("*",out var star) ? Consumer(star,path,at+1):null;
    }
    static bool EffectField(string kind,List<string> path)
    {
        // Each kind allows effect fields only under specific top-level keys, and kinds not listed
        // here get no effect allowance.
        var prefixes=kind=="skills"?new[]{"ability"}:kind=="attacks"?new[]{"profile"}:(kind=="enemies"||kind=="installations")?new[]{"attack","abilities"}:kind=="upgrades"?new[]{"append_actions"}:System.Array.Empty<string>();
        if(AnimationField(kind,path))return true;
        if(path.Count==0||!prefixes.Contains(path[0]))return false;
        // The last "op=" segment marks the innermost effect node that owns the field being
        // checked.
        var contexts=JsonData.O(Fields,"contexts");int at=path.FindLastIndex(s=>s.StartsWith("op=",System.StringComparison.Ordinal));
        if(at>=0){
            // A when, condition or children segment before that op puts the node in a condition
            // context. Otherwise it is an action. For example skills path ability/op=damage/amount
            // looks up "effect.action.damage".
            string contextKind=path.Take(at).Any(s=>s=="when"||s=="condition"||s=="children")?"condition.":"action.";
            string key="effect."+contextKind+path[at][3..];var fields=JsonData.O(contexts,key);
            // A context that is missing means the op is unknown. A context that exists but is
            // empty still allows the structural relations below.
            if(fields.Count==0 && !contexts.ContainsKey(key))return false;
            string relation=path.Count>at+1?path[at+1]:"";
            if(relation=="op" || relation=="actions" || relation=="rules" || relation=="when" || relation=="children")return true;
            // Beyond structural keys, the field must belong to the op's context and end there, or
            // go one level deeper into a parameter, stat or scale binding. For example
            // ability/op=damage/amount/parameter is accepted.
            return fields.ContainsKey(relation) && (path.Count==at+2 || (path.Count==at+3 && (path[^1]=="parameter"||path[^1]=="stat"||(path[^1]=="scale"))));
        }
        // With no op in the path, a two-segment path must be an effect root field. Deeper paths
        // are accepted only for rule trigger keys under "rules".
        if(path.Count==2)return JsonData.O(contexts,"effect.root").ContainsKey(path[^1]);
        return path.Contains("rules")&&(new[]{"event","once","threshold","when","actions"}.Contains(path[^1]));
    }
    /// <summary>
    /// True when any object in the tree is a projectile, a beam, or an area whose warning is not
    /// the JSON literal true. So {"op":"area","warning":true} alone is not drawn, while
    /// "warning":"yes" still counts as drawn.
    /// </summary>
    static bool DrawnObject(JsonNode node)
    {
        return node switch
        {
            JsonArray array=>array.Any(DrawnObject),
            JsonObject o=>((JsonData.S(o,"op","")=="projectile"||JsonData.S(o,"op","")=="beam"||
                (JsonData.S(o,"op","")=="area" && (o["warning"] is not {} warning || warning.GetValueKind()!=System.Text.Json.JsonValueKind.True)))||o.Any(p=>DrawnObject(p.Value))),
            _=>false
        };
    }
    static void DisplayStyle(System.Text.Json.Nodes.JsonNode ability,System.Text.Json.Nodes.JsonNode style,string path,List<string> errors)
    {
        bool hasStyle=style is JsonObject o&&o.Count>0;
        // A style counts only if it is a non-empty object, so an empty vfx object does not satisfy
        // a drawn effect.
        if(!hasStyle && DrawnObject(ability))errors.Add(path+": projectile/beam/area needs a display style (vfx)");
    }
    static void SkillTint(JsonObject row,string path,List<string> errors)
    {
        // Only six hex digits with an optional leading '#' are accepted, unlike the shader color
        // rule, which also allows 3, 4 or 8 digits.
        if(!System.Text.RegularExpressions.Regex.IsMatch(JsonData.S(row,"color",""),"^#?[0-9a-fA-F]{6}$"))
            errors.Add(path+".color: a skill needs its own color (HUD icon and effects)");
        // Color must come only from the skill row, so a color on the row vfx or the ability vfx is
        // reported at that location.
        foreach(var style in new[]{(row["vfx"],".vfx"),(row["ability"] is JsonObject ab?ab["vfx"]:null,".ability.vfx")})
            if(style.Item1 is JsonObject o&&o.ContainsKey("color"))errors.Add(path+style.Item2+".color: skill effects use the skill color");
        var presentation=JsonData.A(row,"presentation");
        for(int i=0;i<presentation.Count;i++)
            if(presentation[i] is JsonObject step&&JsonData.A(step,"components").OfType<JsonObject>().Any(part=>part.ContainsKey("color")))
                errors.Add(path+".presentation."+i+".components.color: skill effects use the skill color");
    }
    /// <summary>
    /// Runs two passes: path-based reference specs from the contract, then a walk over every nested
    /// object for typed pairs and known reference fields.
    /// </summary>
    static void References(JsonObject owner,JsonNode node,Dictionary<string,JsonObject> index,string path,List<string> errors)
    {
        // Specs apply when their owner is "*" or the row's type. A target of "$self" means the
        // referenced rows share the owner's type.
        foreach(var spec in JsonData.A(Contract,"reference_paths").OfType<JsonObject>().Where(r=>JsonData.S(r,"owner","")=="*" || JsonData.S(r,"owner","")==JsonData.S(owner,"type","")))
            ReferencePath(owner,JsonData.S(spec,"path","").Split('/'),0,JsonData.S(spec,"target","")=="$self"?JsonData.S(owner,"type",""):JsonData.S(spec,"target",""),
                JsonData.Strings(JsonData.A(spec,"ignore")).ToHashSet(),index,path,errors);
        void Walk(JsonNode value,string p)
        {
            if(value is JsonArray array){for(int i=0;i<array.Count;i++)Walk(array[i],p+"["+i+"]");}
            else if(value is JsonObject obj)
            {
                // Any nested object whose scalar type is a category or an ownership kind has its
                // id resolved. Ownership kinds map to a target category, with the type itself as
                // fallback. The row's own type/id pair passes through this check as well.
                if(obj["type"] is JsonValue && obj["id"] is JsonValue &&
                    (JsonData.Strings(JsonData.A(Contract,"categories")).Contains(JsonData.S(obj,"type","")) || JsonData.O(Contract,"ownership_kinds").ContainsKey(JsonData.S(obj,"type","")))
                ) CheckReference(obj["id"],JsonData.S(JsonData.O(Contract,"ownership_kinds"),JsonData.S(obj,"type",""),JsonData.S(obj,"type","")),new HashSet<string>(),index,p+".id",errors);
                foreach(var pair in obj)
                {
                    // Keys listed in reference_fields name the category their values point to.
                    // reference_wildcards lists values under that key that are exempt from lookup.
                    string field=JsonData.S(JsonData.O(Contract,"reference_fields"),pair.Key,"");
                    if(field.Length>0)CheckReference(pair.Value,field,JsonData.Strings(JsonData.A(JsonData.O(Contract,"reference_wildcards"),pair.Key)).ToHashSet(),index,p+"."+pair.Key,errors);
                    // The walk continues into every value, so a key can be checked as a reference
                    // and still be searched for nested references.
                    Walk(pair.Value,p+"."+pair.Key);
                }
            }
        }
        Walk(node,path);
    }
    /// <summary>
    /// Resolves string ids against the index. Arrays and objects check only their direct string
    /// members, one level deep. Non-strings, empty strings and ignored ids are skipped.
    /// </summary>
    static void CheckReference(JsonNode value,string kind,HashSet<string> ignored,Dictionary<string,JsonObject> index,string path,List<string> errors)
    {
        if(value is JsonArray array){foreach(var item in array)if(item is JsonValue v&&v.GetValueKind()==System.Text.Json.JsonValueKind.String)CheckReference(item,kind,ignored,index,path,errors);return;}
        if(value is JsonObject obj){foreach(var pair in obj)if(pair.Value is JsonValue v&&v.GetValueKind()==System.Text.Json.JsonValueKind.String)CheckReference(pair.Value,kind,ignored,index,path+"."+pair.Key,errors);return;}
        if(value is not JsonValue scalar||scalar.GetValueKind()!=System.Text.Json.JsonValueKind.String)return;
        string id=value.GetValue<string>();
        if(id.Length==0||ignored.Contains(id))return;
        // "$qualified" values carry their category before the first colon: "skills:fireball" looks
        // up skills/fireball, and "a:b:c" looks up a/b:c. A value with no colon is not checked.
        if(kind=="$qualified")
        {
            if(!id.Contains(':'))return;
            var split=id.Split(':',2);
            kind=split[0];id=split[1];
        }
        if(!index.ContainsKey(kind+"/"+id))errors.Add(path+": unknown "+kind+"/"+id);
    }
    static void ReferencePath(JsonNode value,string[] parts,int at,string kind,HashSet<string> ignored,Dictionary<string,JsonObject> index,string path,List<string> errors)
    {
        if(at==parts.Length){CheckReference(value,kind,ignored,index,path,errors);return;}
        string segment=parts[at];
        if(segment=="@keys" && value is JsonObject ownerKeys)
        {
            foreach(var key in ownerKeys)CheckReference(JsonValue.Create(key.Key),kind,ignored,index,path+"."+key.Key,errors);
            return;
        }
        if(segment.StartsWith('?'))
        {
            var test=segment[1..].Split('=',2);
            if(value is JsonObject c&&JsonData.S(c,test[0],"")==test[1])ReferencePath(value,parts,at+1,kind,ignored,index,path,errors);
            return;
        }
        if(segment=="**")ReferencePath(value,parts,at+1,kind,ignored,index,path,errors);
        if(value is JsonObject obj)
        {
            foreach(var child in obj)if(segment=="**"||segment=="*"||segment==child.Key)ReferencePath(child.Value,parts,segment=="**"?at:at+1,kind,ignored,index,path+"."+child.Key,errors);
        }
        else if(value is JsonArray array)
        {
            for(int i=0;i<array.Count;i++)if(segment=="**"||segment=="*"||segment==i.ToString())ReferencePath(array[i],parts,segment=="**"?at:at+1,kind,ignored,index,path+"["+i+"]",errors);
        }
    }
    /// <summary>
    /// Returns the first registered shader whose id equals the row's shader_id, or null when none
    /// matches.
    /// </summary>
    static JsonObject Shader(JsonObject row) => JsonData.A(Shaders,"shaders").OfType<JsonObject>().FirstOrDefault(s=>JsonData.S(s,"id","")==JsonData.S(row,"shader_id",""));
    /// <summary>
    /// Shaders that name a parameter_set take their specs from the shared set instead of their
    /// inline parameters.
    /// </summary>
    static JsonObject ShaderParameters(JsonObject shader) => shader["parameter_set"]==null ? JsonData.O(shader,"parameters") : JsonData.O(JsonData.O(Shaders,"parameter_sets"),JsonData.S(shader,"parameter_set",""));
    /// <summary>
    /// Accepts parameters/&lt;name&gt; and mesh_parameters/&lt;name&gt; when &lt;name&gt; is a
    /// parameter of the row's shader. One level deeper, vec parameters allow "[]" elements and
    /// texture parameters allow asset_id.
    /// </summary>
    static bool MaterialField(JsonObject row,List<string> path)
    {
        if(JsonData.S(row,"type","")!="render_materials" || path.Count<2 || (path[0]!="parameters" && path[0]!="mesh_parameters"))return false;
        var shader=Shader(row);if(shader==null)return false;
        if(ShaderParameters(shader)[path[1]] is not JsonObject spec)return false;
        return path.Count==2 || (path.Count==3 && (path[2]=="[]" && JsonData.S(spec,"kind","").StartsWith("vec",StringComparison.Ordinal) || (path[2]=="asset_id" && JsonData.S(spec,"kind","")=="texture")));
    }
    static void Material(JsonObject row,Dictionary<string,JsonObject> index,string path,List<string> errors)
    {
        var shader=Shader(row);
        // An unknown shader leaves nothing to check the parameters against, so every other
        // material check is skipped.
        if(shader==null){errors.Add(path+".shader_id: unknown registered shader");return;}
        if(string.IsNullOrWhiteSpace(JsonData.S(row,"name","")))errors.Add(path+".name: material display name required");
        var specs=ShaderParameters(shader);
        foreach(string field in new[]{"parameters","mesh_parameters"})
        {
            // mesh_parameters is optional, but when present it must be an object. parameters is
            // always required.
            if(row[field]==null && field=="mesh_parameters")continue;
            if(row[field] is not JsonObject values)errors.Add(path+"."+field+": object required");
            else
            {
                foreach(var value in values)
                {
                    string valuePath=path+"."+field+"."+value.Key;
                    // Each value must be a known parameter with a valid type and range before the
                    // texture rules below apply.
                    if(specs[value.Key] is not JsonObject spec)errors.Add(valuePath+": unknown shader parameter");
                    else if(!ShaderValue(spec,value.Value))errors.Add(valuePath+": invalid shader parameter type or range");
                    else
                    {
                        // Texture switch parameters cannot be authored because the message states
                        // they are derived from asset references.
                        if(JsonData.O(shader,"texture_switches").ContainsKey(value.Key))errors.Add(valuePath+": texture switches are derived from asset references");
                        if(JsonData.S(spec,"kind","")!="texture")continue;
                        if(field == "mesh_parameters")errors.Add(valuePath+": mesh overrides cannot change texture references");
                        // AsObject cannot fail here because ShaderValue's texture case has already
                        // required an object.
                        string assetId=JsonData.S(value.Value.AsObject(),"asset_id","");
                        // The empty texture object {} passes ShaderValue and carries no asset, so
                        // there is nothing to look up.
                        if(assetId.Length==0)continue;
                        if(!index.TryGetValue("assets/"+assetId,out var asset) || new[]{".png",".jpg",".jpeg",".webp"}.All(ext=>!Path.GetExtension(JsonData.S(asset,"path","")).Equals(ext,StringComparison.OrdinalIgnoreCase)))
                            errors.Add(valuePath+": material texture requires a PNG/JPG/WebP asset");
                    }
                }
                // When the shader defines projection_mode among its mesh parameters, a numeric
                // projection_mode of 0 in parameters is rejected.
                if(field=="parameters" && JsonData.O(shader,"mesh_parameters").ContainsKey("projection_mode") && values["projection_mode"] is {} projection && projection.GetValueKind()==System.Text.Json.JsonValueKind.Number && JsonData.N(values,"projection_mode")==0)
                    errors.Add(path+": terrain material requires world projection; mesh UV is selected by the output");
            }
        }
        if(row["source_policy"] is JsonObject policy)
        {
            if(policy.Any(p=>p.Key!="inherit"&&p.Key!="selection"&&p.Key!="color_lift"))errors.Add(path+".source_policy: unknown source policy");
            // An empty policy object is accepted with no further checks.
            if(policy.Count>0)
            {
                if(shader["surface"]==null || policy["inherit"]?.GetValueKind() is not (System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False))errors.Add(path+".source_policy: registered shared surface and boolean inheritance required");
                if(policy["selection"]!=null && JsonData.S(policy,"selection","") is not ("all" or "opaque_untextured"))errors.Add(path+".source_policy.selection: invalid selection");
                // color_lift must lie in 0 to 1 inclusive, and inherit must be set as well.
                if(policy["color_lift"]!=null && (!ShaderNumber(policy["color_lift"],0,1) || !JsonData.B(policy,"inherit")))errors.Add(path+".source_policy.color_lift: source color requires inheritance and range 0..1");
            }
        }
        else if(row["source_policy"] != null)errors.Add(path+".source_policy: object required");
    }
    /// <summary>
    /// Recurses through arrays, but for an object it inspects only its own material_slots and does
    /// not descend into nested objects.
    /// </summary>
    static void MaterialBindings(JsonNode node,string path,List<string> errors)
    {
        if(node is JsonArray items)
            for(int i=0;i<items.Count;i++)MaterialBindings(items[i],path+"["+i+"]",errors);
        else if(node is JsonObject obj)
        {
            if(obj["material_slots"]!=null)
            {
                if(obj["material_slots"] is not JsonArray slots)errors.Add(path+".material_slots: array required");
                else
                {
                    var seen=new HashSet<string>(System.StringComparer.Ordinal);
                    foreach(var item in slots)
                    {
                        // A slot is valid only with exactly the mesh, surface and
                        // render_material_id keys, a non-empty relative mesh path with no leading
                        // '/' and no ".." segment, and an integer surface from 0 to int.MaxValue.
                        // "a/../b" fails, but "a/..b" passes because segments are compared whole.
                        if(item is not JsonObject slot || slot.Any(p=>p.Key!="mesh"&&p.Key!="surface"&&p.Key!="render_material_id") || slot["mesh"] is not {} mesh || mesh.GetValueKind()!=System.Text.Json.JsonValueKind.String || JsonData.S(slot,"mesh","").Length==0 || JsonData.S(slot,"mesh","").StartsWith('/') || JsonData.S(slot,"mesh","").Split('/').Contains("..") || !ShaderNumber(slot["surface"],0,int.MaxValue) || JsonData.Number(slot["surface"])%1!=0 || slot["render_material_id"] is not {} materialId || materialId.GetValueKind()!=System.Text.Json.JsonValueKind.String)
                            errors.Add(path+".material_slots: relative mesh path, integer surface and material reference required");
                        else if(!seen.Add(JsonData.S(slot,"mesh","")+":"+((int)JsonData.Number(slot["surface"])).ToString(System.Globalization.CultureInfo.InvariantCulture)))errors.Add(path+".material_slots: duplicate material surface "+JsonData.S(slot,"mesh","")+":"+((int)JsonData.Number(slot["surface"])).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }
                }
            }
        }
    }
    /// <summary>
    /// Rejects null, non-numbers, NaN and infinities. Both bounds are inclusive.
    /// </summary>
    static bool ShaderNumber(JsonNode value,double min,double max)=>value!=null && value.GetValueKind()==System.Text.Json.JsonValueKind.Number && double.IsFinite(JsonData.Number(value)) && JsonData.Number(value)>=min && JsonData.Number(value)<=max;
    static bool ShaderValue(JsonObject spec,JsonNode value)
    {
        string kind=JsonData.S(spec,"kind","");double min=JsonData.N(spec,"min",-10000),max=JsonData.N(spec,"max",10000);
        // An unrecognized shader parameter kind is always invalid.
        return kind switch{
            "float"=>ShaderNumber(value,min,max),
            "int"=>ShaderNumber(value,min,max)&&JsonData.Number(value)%1==0,
            "bool"=>value?.GetValueKind() is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False,
            "color"=>value!=null && value.GetValueKind()==System.Text.Json.JsonValueKind.String && Regex.IsMatch(value.GetValue<string>(),"^#?(?:[0-9a-fA-F]{3}|[0-9a-fA-F]{4}|[0-9a-fA-F]{6}|[0-9a-fA-F]{8})$"),
            "vec2" or "vec3" or "vec4"=>value is JsonArray a&&a.Count==kind[^1]-'0'&&a.All(v=>ShaderNumber(v,min,max)),
            "texture"=>value is JsonObject o&&(o.Count==0||(o.Count==1&&o["asset_id"] is {} assetNode && assetNode.GetValueKind()==System.Text.Json.JsonValueKind.String && JsonData.S(o,"asset_id","").Length>0)),
            _=>false
        };
    }
    static void Presentation(JsonObject row,Dictionary<string,JsonObject> index,string path,List<string> errors)
    {
        // Local helpers report at the row path. Pair builds an ad hoc spec for arrays of exactly
        // two numbers within given bounds.
        void Check(bool ok,string message){if(!ok)errors.Add(path+": "+message);}
        void Pair(JsonNode value,double low,double high)=>CatalogValidation.Check(value,new JsonObject{["type"]="array",["required"]=true,["length_min"]=2,["length_max"]=2,["items"]=new JsonObject{["type"]="number",["min"]=low,["max"]=high}},path,errors);
        // Looks up the asset row and tests its path extension. A missing asset gives an empty
        // string, which matches no extension.
        bool AssetModel(string id)=>new[]{".glb",".gltf",".tscn",".scn"}.Any(ext=>((index.GetValueOrDefault("assets/"+id) is {} entry?JsonData.S(entry,"path",""):null)??"").EndsWith(ext,System.StringComparison.OrdinalIgnoreCase));
        if(JsonData.S(row,"type","")=="parts" && JsonData.O(row,"visual")["emitter"] is JsonObject emitter)
        {
            // The emitter position must be three numbers, each from -4 to 4.
            CatalogValidation.Check(emitter["position"],new JsonObject{["type"]="array",["required"]=true,["length_min"]=3,["length_max"]=3,["items"]=new JsonObject{["required"]=true,["type"]="number",["min"]=-4,["max"]=4}},path+".visual.emitter.position",errors);
            string rigPath=JsonData.S(emitter,"rig_path","");
            Check(JsonData.S(row,"slot","")=="weapon" && emitter.All(p=>p.Key is "bone" or "position" or "rig_path") && JsonData.S(emitter,"bone","").Length>0,"invalid weapon emitter");
            // The rig path must be local: non-empty, not rooted, with no "..", drive colon or
            // backslash.
            Check(rigPath.Length>0 && !rigPath.StartsWith('/') && !rigPath.Contains("..", StringComparison.Ordinal) && !rigPath.Contains(':') && !rigPath.Contains('\\'),"weapon emitter requires a local skeleton path");
        }
        if(JsonData.S(row,"type","")=="environments")
        {
            var models=JsonData.O(row,"models");
            // cover_model and visual_variants must name keys in this row's models object.
            if(row["cover_model"]!=null)Check(models.ContainsKey(JsonData.S(row,"cover_model","")),"unknown cover model");
            if(row["vegetation_style"]!=null)Check(new[]{"wild","reeds","planter"}.Contains(JsonData.S(row,"vegetation_style","")),"unknown vegetation style");
            foreach(var model in models.Select(p=>p.Value).OfType<JsonObject>()){
                if(model["orient_to_footprint"]!=null)CatalogValidation.Check(model["orient_to_footprint"],new JsonObject{["type"]="boolean"},path+".models.orient_to_footprint",errors);
                foreach(string variant in JsonData.Strings(JsonData.A(model,"visual_variants")))Check(models.ContainsKey(variant),"unknown architectural variant");
            }
            if(row["landmark"] is JsonObject landmark){
                Check(AssetModel(JsonData.S(landmark,"asset_id","")),"landmark requires a model asset");
                Pair(landmark["base_size"],0.1,100);
                // Landmark scales are optional, but when present they must lie from 0.1 to 2.
                foreach(string field in new[]{"normal_scale","boss_scale"})if(landmark[field]!=null)CatalogValidation.Check(landmark[field],new JsonObject{["type"]="number",["min"]=0.1,["max"]=2},path+".landmark."+field,errors);
            }
        }
        if(JsonData.S(row,"type","")=="rules" && JsonData.O(JsonData.O(JsonData.O(row,"presentation"),"lobby"),"rig")["ambient_reaction"] is JsonObject ambient)
        {
            var rig=JsonData.O(JsonData.O(JsonData.O(row,"presentation"),"lobby"),"rig");
            // The ambient clip must match the id of one of the lobby rig's clips, and only the
            // clip, interval and spread keys are allowed.
            Check(ambient.All(p=>p.Key is "clip" or "interval" or "spread") && JsonData.A(rig,"clips").OfType<JsonObject>().Any(c=>JsonData.S(c,"id","")==JsonData.S(ambient,"clip","")),"unknown ambient clip or field");
            CatalogValidation.Check(ambient["interval"],new JsonObject{["type"]="number",["required"]=true,["min"]=30,["max"]=1800},path+".ambient.interval",errors);
            if(ambient["spread"]!=null)CatalogValidation.Check(ambient["spread"],new JsonObject{["type"]="number",["min"]=0,["max"]=300},path+".ambient.spread",errors);
        }
        if(JsonData.S(row,"type","")=="illustrations")
        {
            var sockets=JsonData.O(row,"socket_bones");
            foreach(var layer in JsonData.A(row,"layers").OfType<JsonObject>()){
                // Socket conditions must name a key in socket_bones, and one layer cannot require
                // a socket to be both free and occupied.
                foreach(string field in new[]{"requires_free_socket","requires_occupied_socket"})if(layer[field]!=null)Check(sockets.ContainsKey(JsonData.S(layer,field,"")),"unknown illustration socket");
                Check(layer["requires_free_socket"]==null || layer["requires_occupied_socket"]==null,"conflicting socket conditions");
                foreach(string field in new[]{"flip_h","flip_v"})if(layer[field]!=null)CatalogValidation.Check(layer[field],new JsonObject{["type"]="boolean"},path+".layers."+field,errors);
                // Feathering either edge needs key_color.
                Check(!(layer["feather_bottom"]!=null || layer["feather_top"]!=null) || layer["key_color"]!=null,"feather seam requires key color");
            }
        }
        // Validates a region page and its child pages. Child pages are not allowed their own
        // pages, so nesting stops at two levels.
        void CheckRegionPage(JsonObject page,bool nested)
        {
            Check(page.All(p=>p.Key=="id"||p.Key=="name"||p.Key=="background"||p.Key=="images"||p.Key=="pages")&&(!nested || !page.ContainsKey("pages")),"invalid region page fields");
            Check(page["background"] is JsonObject,"one region background required");
            Pair(JsonData.O(page,"background")["size"],1,16384);
            // "background" is seeded into the id set, so no image may use that id.
            var seen=new HashSet<string>(System.StringComparer.Ordinal){"background"};
            foreach(var image in JsonData.A(page,"images").OfType<JsonObject>())
            {
                Check(JsonData.S(image,"id","").Length>0 && seen.Add(JsonData.S(image,"id","")),"unique region image ID required");
                Pair(image["position"],-100000,100000);
                Pair(image["size"],1,16384);
                string asset=(index.GetValueOrDefault("assets/"+JsonData.S(image,"asset_id","")) is {} assetRow?JsonData.S(assetRow,"path",""):null)??"";
                // Region images also accept SVG assets, unlike material textures.
                Check(new[]{".png",".jpg",".jpeg",".webp",".svg"}.Any(ext=>asset.EndsWith(ext,System.StringComparison.OrdinalIgnoreCase)),"region requires an image asset");
            }
            // The count limits are checked after the images loop, so per-image errors are reported
            // even on an oversized page.
            Check(JsonData.A(page,"images").Count<=512 && JsonData.A(page,"pages").Count<=128,"region page size exceeds limit");
            var ids=new HashSet<string>(System.StringComparer.Ordinal);
            foreach(var child in JsonData.A(page,"pages").OfType<JsonObject>())
            {
                Check(ValidId(JsonData.S(child,"id","")) && ids.Add(JsonData.S(child,"id","")),"unique region page ID required");
                CheckRegionPage(child,true);
            }
        }
        if(new[]{"biomes","assets"}.Contains(JsonData.S(row,"type","")) && row["region_layout"] is JsonObject region)CheckRegionPage(region,false);
    }
    /// <summary>
    /// Follows a slash path through objects and returns null as soon as a segment is missing or
    /// meets a non-object.
    /// </summary>
    static JsonNode AtPath(JsonObject row,string path)
    {
        JsonNode value=row;foreach(string segment in path.Split('/'))value=value is JsonObject item?item[segment]:null;return value;
    }
    /// <summary>
    /// Cross-field and cross-row rules that depend on the row's kind. Most of them use local Check,
    /// which prefixes messages with the row path.
    /// </summary>
    static void Relationships(JsonObject row,Dictionary<string,JsonObject> index,string path,List<string> errors)
    {
        void Check(bool valid,string message){if(!valid)errors.Add(path+": "+message);}
        JsonObject Row(string category,string id)=>index.GetValueOrDefault(category+"/"+id);
        string kind=JsonData.S(row,"type","");
        if(kind=="rules")
        {
            // Crafting errors carry their own "crafting..." prefix, so they are joined to the row
            // path with a dot.
            errors.AddRange(ValidateCrafting(JsonData.O(row,"crafting")).Select(e=>path+"."+e));
            Context("rules.population",JsonData.O(row,"enemy_population"),path+".enemy_population",errors);
            Context("rules.equipment_timing",JsonData.O(row,"equipment_timing"),path+".equipment_timing",errors);
            Context("rules.product",JsonData.O(row,"product"),path+".product",errors);
            var population=JsonData.O(row,"enemy_population");
            // Guards must satisfy minimum ≤ maximum < total population. For example minimum 2,
            // maximum 5 and population 5 fails because 5 < 5 is false.
            Check(JsonData.N(population,"minimum_guards")<=JsonData.N(population,"maximum_guards") && JsonData.N(population,"maximum_guards")<JsonData.N(population,"maximum_population"),"guard limits must fit total population");
            // Counted over the whole index: exactly one currency must use credits storage, so zero
            // and two both fail.
            Check(index.Values.Count(d=>JsonData.S(d,"type","")=="currencies" && JsonData.S(d,"storage","")=="credits")==1,"one primary currency with storage=credits required");
            Check(JsonData.O(JsonData.O(row,"combat"),"part_hit_weights").Sum(p=>JsonData.Number(p.Value))>0,"part hit weights require a positive total");
            Context("battle.runtime",JsonData.O(row,"battle_runtime"),path+".battle_runtime",errors);
            var notices=JsonData.A(JsonData.O(row,"presentation"),"battle_notices").OfType<JsonObject>().ToArray();
            foreach(string status in new[]{"clear","defeat"})
            {
                // Both "clear" and "defeat" need at least one status notice, and every matching
                // notice must use a non-blank battle_text key and the center channel.
                var matching=notices.Where(n=>JsonData.S(n,"source","")=="status" && JsonData.S(n,"value","")==status).ToArray();
                Check(matching.Length>0,"terminal notice required for "+status);
                foreach(var notice in matching){
                    Check(!JsonData.B(notice,"literal") && !string.IsNullOrWhiteSpace(JsonData.S(JsonData.O(row,"battle_text"),JsonData.S(notice,"text_key",""))),"terminal notice requires authored nonempty battle_text for "+status);
                    Check(notice["center"] is {} center && center.GetValueKind()==System.Text.Json.JsonValueKind.True,"terminal notice must connect to the center channel for "+status);
                }
            }
            // The ally behavior may use only the basic, skill1 and special slots. A missing slot
            // throws, which ends this row's checks in Diagnose.
            if(Row("behaviors",JsonData.S(row,"ally_behavior","")) is {} allyBehavior)
                RequireBehaviorSlots(BehaviorProgram.Compile(allyBehavior.ToJsonString(null)),new[]{"basic","skill1","special"});
        }
        if(kind=="encounters")
        {
            foreach(var phase in JsonData.A(row,"phases").OfType<JsonObject>())Check(!phase.ContainsKey("objective"),"phase.objective is retired; author a mechanism objective");
        }
        if(kind=="recipes")
        {
            var output=JsonData.O(row,"output");var target=Row(JsonData.S(output,"type",""),JsonData.S(output,"id",""));
            var blueprint=Row("materials",JsonData.S(row,"blueprint_id",""));
            // The blueprint material must point back to this recipe's exact id. A missing
            // blueprint compares null to the id and fails.
            Check((blueprint!=null?JsonData.S(blueprint,"blueprint_recipe_id",""):null)==JsonData.S(row,"id",""),"consumable blueprint must point to its exact recipe");
            var costs=JsonData.A(row,"costs").OfType<JsonObject>().Where(c=>JsonData.S(c,"type","")=="materials" && JsonData.S(c,"id","")==JsonData.S(row,"blueprint_id","")).ToArray();
            // && short-circuits, so costs[0] is read only when exactly one matching cost exists.
            // Its quantity must equal the output quantity.
            Check(costs.Length==1 && JsonData.N(costs[0],"quantity")==JsonData.N(output,"quantity"),"one consumable blueprint per output required");
            Check((target!=null?JsonData.S(target,"crafting_mode",""):null) is "fit" or "circuit" or "calibration","explicit crafting mode required");
        }
        if(kind is "recipes" or "offers")
        {
            foreach(string field in new[]{"costs","grants"})
            {
                var objects=JsonData.A(row,field).OfType<JsonObject>().ToArray();
                // Entries are compared by type/id, so two costs for the same item are reported
                // even with different quantities.
                Check(objects.Select(e=>JsonData.S(e,"type","")+"/"+JsonData.S(e,"id","")).Distinct().Count()==objects.Length,"duplicate "+field+" item");
            }
            if(kind=="offers"){
                // An offer without costs must be marked free or use play_billing payment.
                Check(JsonData.A(row,"costs").Count>0||JsonData.B(row,"free") || JsonData.S(row,"payment","")=="play_billing","free offer must be explicit");
                Check(!JsonData.B(row,"unique") || JsonData.A(row,"grants").All(g=>JsonData.N(g,"quantity")==1),"unique offer grants one item");
            }
        }
        if(kind=="biomes")
        {
            var pool=JsonData.Strings(JsonData.A(row,"installation_pool")).ToArray();
            var weights=JsonData.O(row,"installation_weights");
            // Every pooled installation needs a weight entry, and the weights must sum to more
            // than zero unless the pool is empty.
            Check(pool.All(id=>weights[id]!=null) && (pool.Length==0 || pool.Sum(id=>JsonData.N(weights,id))>0),"installation pool needs explicit nonnegative weights and a positive total");
        }
        if(kind=="terrain_materials"){
            var layers=JsonData.A(row,"layers").OfType<JsonObject>().ToArray();
            Check(layers.Select(l=>JsonData.S(l,"id","")).Distinct(System.StringComparer.Ordinal).Count()==layers.Length,"duplicate terrain layer ID");
            // Channels must be unique across layers, and default_channel must be the channel of
            // some layer.
            Check(layers.Select(l=>JsonData.I(l,"channel")).Distinct().Count()==layers.Length,"duplicate terrain channel");
            Check(layers.Any(l=>JsonData.I(l,"channel")==JsonData.I(row,"default_channel")),"default channel must have a layer");
        }
        if(kind=="room_profiles")
        {
            var rooms=JsonData.A(row,"rooms").OfType<JsonObject>().ToArray();
            var ids=rooms.Select(r=>JsonData.S(r,"id","")).ToHashSet();
            Check(ids.Count==rooms.Length,"duplicate room id");
            var objects=new JsonObject();
            // Map objects are collected into one object keyed by id for the placement rules. They
            // are cloned because a node already inside a catalog row cannot be added under a
            // second parent.
            foreach(var definition in index.Values.Where(d=>JsonData.S(d,"type","")=="map_objects"))objects[JsonData.S(definition,"id","")]=definition.DeepClone();
            var installationTags=index.Values.Where(d=>JsonData.S(d,"type","")=="installations").SelectMany(d=>JsonData.Strings(JsonData.A(d,"tags"))).ToHashSet(System.StringComparer.Ordinal);
            foreach(var candidate in rooms)
            {
                Check(!candidate.ContainsKey("camera_anchors"),"retired camera anchors");
                foreach(var anchor in JsonData.A(candidate,"installation_anchors").OfType<JsonObject>())
                    foreach(string tag in JsonData.Strings(JsonData.A(anchor,"tags")))Check(installationTags.Contains(tag),"unknown installation tag: "+tag);
                var placement=new RoomPlacementRules(candidate,objects,JsonData.O(row,"placement_policy"));
                // Each authored objective anchor's point is tested with the room's placement rules
                // and must be reported safe.
                foreach(var anchor in JsonData.A(candidate,"objective_anchors").OfType<JsonObject>()){var p=JsonData.A(anchor,"p");Check(placement.Safe(new V2d(FixedNode.Number(p[0]),FixedNode.Number(p[1]))),"unsafe authored objective anchor in "+JsonData.S(candidate,"id",""));}
            }
            foreach(var graph in JsonData.A(row,"graphs").OfType<JsonObject>())
            {
                // Rooms and mechanisms are cloned into fresh lookup objects for each graph and
                // passed to AnchorPreparation.Constrain.
                var rooms_by_id=new JsonObject();foreach(var room in rooms)rooms_by_id[JsonData.S(room,"id","")]=room.DeepClone();
                var mechanismDefinitions=new JsonObject();
                foreach(var mechanism in index.Values.Where(d=>JsonData.S(d,"type","")=="encounter_mechanisms"))mechanismDefinitions[JsonData.S(mechanism,"id","")]=mechanism.DeepClone();
                var regions=index.Values.Where(d=>JsonData.S(d,"type","")=="biomes" && JsonData.S(d,"room_profile_id","")==JsonData.S(row,"id","")).ToArray();
                // The objectives to prepare are those with positive weight in biomes using this
                // profile, plus the objectives of boss mission modes that run on those biomes.
                var references=new HashSet<string>(regions.SelectMany(d=>JsonData.O(d,"objective_weights").Where(p=>JsonData.Number(p.Value)>0).Select(p=>p.Key)),System.StringComparer.Ordinal);
                foreach(var mode in index.Values.Where(d=>JsonData.S(d,"type","")=="mission_modes" && JsonData.S(d,"kind","")=="boss" && JsonData.Strings(JsonData.A(d,"biomes")).Any(id=>regions.Any(r=>JsonData.S(r,"id","")==id))))
                    foreach(string id in JsonData.Strings(JsonData.A(mode,"objectives")))references.Add(id);
                foreach(string id in references)
                {
                    var definition=Row("objective_templates",id);
                    // Unknown objectives are skipped, and so are objectives whose boss kind
                    // differs from the graph's.
                    if(definition==null || (JsonData.S(definition,"kind","")=="boss")!=(JsonData.S(graph,"kind","")=="boss"))continue;
                    string wanted=JsonData.S(definition,"mechanism_id","");
                    // An objective that names a mechanism with no layout in this graph is skipped
                    // rather than reported.
                    if(wanted.Length>0 && !AnchorPreparation.Layouts(graph,wanted).Any(l=>JsonData.S(l,"definition_id","")==wanted))continue;
                    var prepared=AnchorPreparation.Constrain(graph,rooms_by_id,JsonData.S(definition,"kind",""),wanted,mechanismDefinitions,JsonData.O(row,"placement_policy"));
                    // Constrain signals failure through an "error" member, whose text becomes the
                    // message.
                    Check(!prepared.ContainsKey("error"),JsonData.S(prepared,"error",""));
                }
                foreach(string roomId in JsonData.Strings(JsonData.A(JsonData.O(graph,"generation"),"room_pool")))
                    Check(ids.Contains(roomId),"unknown room "+roomId);
                foreach(var role in JsonData.A(JsonData.O(graph,"generation"),"roles").OfType<JsonObject>())
                    foreach(string roomId in JsonData.Strings(JsonData.A(role,"room_pool")))Check(ids.Contains(roomId),"unknown room "+roomId);
                foreach(var layout in JsonData.A(graph,"mechanism_layouts").OfType<JsonObject>())
                {
                    var mechanism=Row("encounter_mechanisms",JsonData.S(layout,"definition_id",""));
                    if(mechanism==null)continue;
                    foreach(var instance in JsonData.A(layout,"instances").OfType<JsonObject>())
                    {
                        var bindings=JsonData.O(instance,"bindings");
                        // Each layout instance must give every device of its mechanism an object
                        // binding keyed by the device id.
                        Check(JsonData.A(mechanism,"entities").All(e=>bindings[JsonData.S(e,"id","")] is JsonObject),"every device needs an authored binding");
                    }
                }
            }
        }
        if(kind=="encounter_mechanisms")
        {
            var entities=JsonData.A(row,"entities").OfType<JsonObject>().ToArray();
            var identifiers=entities.Select(e=>JsonData.S(e,"id","")).ToHashSet(System.StringComparer.Ordinal);
            Check(entities.Length>0 && identifiers.Count==entities.Length,"unique nonempty device list required");
            foreach(var entity in entities){
                if(entity["body"] is JsonObject body)
                {
                    // Each device body must give positive hp, radius and height values.
                    Check(JsonData.RequiredN(body,"hp")>0 && JsonData.RequiredN(body,"radius")>0 && JsonData.RequiredN(body,"height")>0,"device body must have positive authored dimensions and HP");
                }
                foreach(string nodePath in new[]{"cargo/receiver","cargo/source","motion/target"})
                {
                    // Local links between devices must name a device id in this mechanism.
                    // GetValue<string> throws on a non-string value, and Diagnose turns that into
                    // an error.
                    if(AtPath(entity,nodePath) is JsonValue value)Check(identifiers.Contains(value.GetValue<string>()),"unknown local device "+value.GetValue<string>());
                }
            }
        }
        bool objectiveTemplate=kind=="objective_templates";
        // Defend and destroy objectives must name a mechanism. When it exists, entity references
        // in the objective must name its devices.
        if(objectiveTemplate && JsonData.S(row,"kind","") is "defend" or "destroy")
            Check((JsonData.S(row,"mechanism_id","").Length>0),"protect/destroy objectives require mechanism_id");
        if(objectiveTemplate && JsonData.S(row,"mechanism_id","").Length>0 && Row("encounter_mechanisms",JsonData.S(row,"mechanism_id",""))!=null)
        {
            var mechanism=Row("encounter_mechanisms",JsonData.S(row,"mechanism_id",""));
            LocalEntities(JsonData.O(row,"objective"),JsonData.A(mechanism,"entities").Select(e=>JsonData.S(e,"id","")).ToHashSet(),path+".objective",errors);
        }
        if(kind=="parts"){
            var persistent=JsonData.O(JsonData.O(row,"movement_profile"),"persistent_flight");
            // A non-empty persistent flight policy needs positive altitude, ceiling and load
            // capacity scale, and may not reserve more power than the part draws.
            if(persistent.Count>0)Check(JsonData.RequiredN(persistent,"altitude")>0 && JsonData.RequiredN(persistent,"ceiling")>0 && JsonData.RequiredN(persistent,"power_reserved")<=JsonData.RequiredN(row,"power_draw") && JsonData.RequiredN(persistent,"load_capacity_scale")>0,"invalid persistent flight policy");
        }
        if(row["combat_traits"] is JsonObject traits)
        {
            foreach(var pair in traits)
            {
                string contextName="combat.traits."+pair.Key;
                // Each trait key needs a matching "combat.traits.<key>" context, and its value
                // must be an object checked against it.
                Check(JsonData.O(Fields,"contexts").ContainsKey(contextName),"unknown equipment trait "+pair.Key);
                if(pair.Value is JsonObject trait)Context(contextName,trait,path+".combat_traits."+pair.Key,errors);
                else Check(false,"equipment trait object required");
            }
        }
        if(kind is "enemies" or "installations" or "parts")
        {
            string behaviorId=JsonData.S(row,"behavior","");
            var declarations=new JsonObject();
            if(behaviorId.Length>0 && Row("behaviors",behaviorId) is JsonObject behaviorRow)
            {
                // The behavior is compiled with this row's behavior_vars as overrides, so
                // per-actor variable values are included.
                var behaviorSource=JsonData.Copy(behaviorRow);behaviorSource["overrides"]=JsonData.O(row,"behavior_vars").DeepClone();
                var behavior=BehaviorProgram.Compile(behaviorSource.ToJsonString(null));
                declarations=JsonData.O(behaviorRow,"variables");
                // Builds the slots this actor can fill. For attack id "bite" and skill abilities
                // "roar" and "leap", the slots are basic, bite, skill1, roar, skill2, leap,
                // special.
                var slots=new List<string>{"basic"};
                if(JsonData.S(JsonData.O(row,"attack"),"id","").Length>0)slots.Add(JsonData.S(JsonData.O(row,"attack"),"id",""));
                int numbered=0;foreach(var ability in JsonData.A(row,"abilities").OfType<JsonObject>().Where(a=>JsonData.S(a,"use","")=="skill")){slots.Add("skill"+ ++numbered);slots.Add(JsonData.S(ability,"id",""));}
                if(numbered>0)slots.Add("special");
                // Parts and actors with a skill pool also provide skill1 and special.
                if(kind=="parts" || JsonData.A(row,"skill_pool").Count>0){slots.Add("skill1");slots.Add("special");}
                RequireBehaviorSlots(behavior,slots);
            }
            // Without a behavior row the declarations stay empty, so any variable used in attack
            // or abilities is reported as undeclared.
            var referenced=new HashSet<string>(System.StringComparer.Ordinal);
            void Scan(JsonNode node)
            {
                if(node is JsonArray array)foreach(var item in array)Scan(item);
                else if(node is JsonObject o)
                {
                    string variable=JsonData.S(o,"op","")=="set_variable"?JsonData.S(o,"id",""):JsonData.S(o,"op","")=="variable"?JsonData.S(o,"key",""):"";
                    if(variable.Length>0)Check(declarations.ContainsKey(variable),"undeclared actor variable "+variable);
                    foreach(string field in new[]{"interval_variable","range_variable"})if(JsonData.S(o,field,"").Length>0)Check(declarations.ContainsKey(JsonData.S(o,field,"")),"undeclared actor variable "+JsonData.S(o,field,""));
                    // A qualified "category:id" ability is followed into the referenced skill's
                    // ability or attack's profile. The referenced set visits each one once, which
                    // also stops reference cycles.
                    if(JsonData.S(o,"op","")=="ability" && JsonData.S(o,"ability","") is {} qualifiedAbility && qualifiedAbility.Contains(':') && referenced.Add(qualifiedAbility))
                    {
                        var split=qualifiedAbility.Split(':',2);
                        if(Row(split[0],split[1]) is {} referencedDefinition)Scan(referencedDefinition[split[0]=="skills"?"ability":"profile"]);
                    }
                    foreach(var child in o)Scan(child.Value);
                }
            }
            Scan(row["attack"]);Scan(row["abilities"]);
        }
    }
    /// <summary>
    /// An empty slot list skips the check. Otherwise every ability action and every Ready test on a
    /// condition or check node must name an available slot, and the first one that does not throws
    /// a 422 RuleException.
    /// </summary>
    public static void RequireBehaviorSlots(BehaviorProgram program,IEnumerable<string> available)
    {
        var slots=available.ToHashSet(System.StringComparer.Ordinal);if(slots.Count==0)return;
        foreach(var node in program.Nodes)
            if((node.Op==BehaviorOp.Action&&node.Action==BehaviorAction.Ability||(node.Op is BehaviorOp.Condition or BehaviorOp.Check&&node.Test==BehaviorTest.Ready)) && !slots.Contains(node.Slot))
                throw new RuleException("behavior_slot","Missing behavior ability slot "+node.Slot,422);
    }
    /// <summary>
    /// Recurses through objects and arrays. Any object with an "entity" member must name a local
    /// entity, and array elements keep their parent path.
    /// </summary>
    static void LocalEntities(JsonNode node,HashSet<string> entities,string path,List<string> errors)
    {
        if(node is JsonObject o)
        {
            if(o["entity"]!=null && !entities.Contains(JsonData.S(o,"entity","")))errors.Add(path+": unknown local entity "+JsonData.S(o,"entity",""));
            foreach(var p in o)LocalEntities(p.Value,entities,path+"."+p.Key,errors);
        }
        else if(node is JsonArray a)foreach(var n in a)LocalEntities(n,entities,path,errors);
    }
    public static List<string> ValidateCrafting(JsonObject policy)
    {
        var errors=new List<string>();
        Context("rules.crafting",policy,"crafting",errors);
        foreach(string context in new[]{"fit","circuit","calibration","refund"})Context("rules.crafting."+context,JsonData.O(policy,context),"crafting."+context,errors);
        // Cross-field checks run only after the schema contexts pass, so the numeric comparisons
        // below never see missing or mistyped fields.
        if(errors.Count>0)return errors;
        var fit=JsonData.O(policy,"fit");var circuit=JsonData.O(policy,"circuit");var calibration=JsonData.O(policy,"calibration");var refund=JsonData.O(policy,"refund");
        void Check(bool valid,string message){if(!valid)errors.Add("crafting: "+message);}
        // More than one socket needs a positive step so the sockets get distinct positions.
        Check(JsonData.N(fit,"count")<=1 || JsonData.N(fit,"x_step")>0,"multiple sockets require distinct positions");
        // The last socket sits at x_start + (count−1)·x_step and must not exceed 1. For example
        // start 0.2, count 3 and step 0.4 gives 1.0 and passes, while step 0.5 gives 1.2 and
        // fails.
        Check(JsonData.N(fit,"x_start")+(JsonData.N(fit,"count")-1)*JsonData.N(fit,"x_step")<=1,"socket coordinates exceed normalized surface");
        Check(JsonData.N(fit,"feedback_tolerance")<=JsonData.N(fit,"error_distance"),"feedback tolerance exceeds scoring distance");
        // Consecutive route points are compared by serialized JSON. Repeats that are not adjacent
        // are allowed.
        JsonNode? previous=null;foreach(var point in JsonData.A(circuit,"route")){Check(previous==null || previous.ToJsonString()!=point.ToJsonString(),"consecutive circuit points must differ");previous=point;}
        Check(JsonData.N(calibration,"duration")<=JsonData.N(calibration,"maximum_time"),"duration exceeds accepted proof time");
        Check(JsonData.N(calibration,"feedback_precise_ms")<=JsonData.N(calibration,"error_ms"),"feedback window exceeds scoring window");
        // The −1 sentinel means the first beat is checked only against the duration.
        double previousBeat=-1;
        foreach(var beatNode in JsonData.A(calibration,"beats"))
        {
            double beat=JsonData.Number(beatNode);
            // Beats must not decrease and must be spaced at least minimum_spacing apart. With
            // spacing 0.4, beats [0,0.5,0.8] fail at 0.8 because 0.8 − 0.5 is 0.3.
            Check(beat<=JsonData.N(calibration,"duration") && (previousBeat<0 || beat>=previousBeat && beat-previousBeat>=JsonData.N(calibration,"minimum_spacing")),"beats exceed duration or minimum spacing");
            previousBeat=beat;
        }
        Check(JsonData.N(refund,"minimum")<=JsonData.N(refund,"maximum"),"minimum refund exceeds maximum");
        return errors;
    }
    /// <summary>
    /// Validates one effect program outside the catalog pass. Caught exception messages are added
    /// without a path prefix.
    /// </summary>
    public static List<string> ValidateEffect(JsonObject program,JsonObject? parameters=null)
    {var errors=new List<string>();try{Program(program,parameters,"effect",errors);}catch(Exception e) when(e is RuleException or Protocol1401.Combat.CombatInputException or InvalidOperationException or KeyNotFoundException or System.ArgumentException or System.OverflowException){errors.Add(e.Message);}return errors;}
    static void Program(JsonNode node,JsonObject? parameters,string path,List<string> errors)
    {
        if(node is not JsonObject o){errors.Add(path+": effect program required");return;}
        if(o["vfx"] is JsonObject vfx)Context("battle.attack_visual",vfx,path+".vfx",errors);
        // ApplyParameters rewrites the nodes it is given, so it runs on the JsonData.Copy result
        // instead of o.
        var concrete=JsonData.Copy(o);ApplyParameters(concrete,parameters);
        // The parsed program is discarded. Parsing succeeds or throws, and the callers' filters
        // turn the exception into a message.
        EffectProgram.Parse(concrete.ToJsonString());
    }
    static void ApplyParameters(JsonNode value,JsonObject? parameters)
    {
        if(value is JsonArray array)foreach(var item in array)ApplyParameters(item,parameters);
        else if(value is JsonObject node)
        {
            // Compiled binding fields are rejected anywhere in the program, and one throw aborts
            // the whole program.
            if(node.ContainsKey("action_index") || node.ContainsKey("definition_id"))throw new RuleException("compiled_field","Compiled binding fields cannot be authored",422);
            if(JsonData.S(node,"op","")=="equipment" && JsonData.S(node,"id","")=="rescue" && (node["max_weight"]==null||node["stop_distance"]==null))throw new RuleException("required","Rescue equipment requires max_weight and stop_distance",422);
            // Keys are snapshotted with ToArray because members are reassigned inside the loop,
            // which would otherwise change the object during enumeration.
            foreach(string key in node.Select(p=>p.Key).ToArray())
                if(node[key] is JsonObject binding && binding.ContainsKey("parameter"))
                {
                    string name=JsonData.S(binding,"parameter","");
                    // A binding must contain only "parameter" and name a parameter that exists.
                    // With null parameters, every binding fails.
                    if(binding.Count!=1 || parameters?[name]==null)throw new RuleException("parameter","Unknown parameter "+name,422);
                    // The binding is replaced by a clone of the parameter value, and the
                    // replacement is not searched for further bindings. For example
                    // {"amount":{"parameter":"dmg"}} with parameters {"dmg":12} becomes
                    // {"amount":12}.
                    node[key]=parameters[name].DeepClone();
                }
                else ApplyParameters(node[key],parameters);
        }
    }
}
