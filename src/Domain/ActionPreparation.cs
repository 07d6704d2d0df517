/*
 * Rewrites a prepared combat program so that calls to known progress modules carry full argument
 * sets and every action reference gets a numeric action_index. Compile parses the output of
 * CombatInputPreparation.Program, walks it in place and serializes it again. The walk fills a name
 * table that Names exposes, so indices keep counting across repeated Compile calls on one
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Protocol1401.Combat;
namespace Protocol1401.Domain;

public sealed class ActionPreparation {
  private static readonly JsonObject Modules=JsonNode.Parse(AuthoringContract.Data.GetProperty("progress_modules").GetRawText())!.AsObject();
  /// <summary>
  /// names[i] is always the name whose index is i.
  /// </summary>
  private readonly StableMap<string,int> indices=new();private readonly List<string> names=new();
  public string[] Names()=>names.ToArray();
  /// <summary>
  /// Missing keys, nulls and non-string values read as the empty string.
  /// </summary>
  private static string Text(JsonObject item,string key)=>item[key] is JsonValue value&&value.TryGetValue<string>(out var text)?text:"";
  /// <summary>
  /// Indices follow first-seen order, e.g. names A, B, A get 0, 1, 0.
  /// </summary>
  private int Index(string name) {
    if(indices.TryGetValue(name,out var index))return index;
    index=names.Count;names.Add(name);indices.Add(name,index);return index;
  }
  public string Compile(string json) {
    var root=JsonNode.Parse(CombatInputPreparation.Program(json))!;
    Visit(root);
    return root.ToJsonString();
  }
  private void Visit(JsonNode node) {
    if(node is JsonArray array){foreach(var child in array)Visit(child);return;}
    if(node is not JsonObject item)return;
    if(Text(item,"op")=="call"&&Modules[Text(item,"module")] is JsonObject module&&(!item.ContainsKey("args")||item["args"] is JsonObject)) {
      // Module defaults are copied first, then the call's own args overwrite them key by key.
      var arguments=JsonData.Copy(JsonData.O(module,"args"));
      foreach(var pair in JsonData.O(item,"args"))arguments[pair.Key]=pair.Value?.DeepClone();
      item["args"]=arguments;
    }
    if(Text(item,"op")=="play_action")item["action_index"]=Index(Text(item,"id"));
    else if(Text(item,"action")=="PlayAction")item["action_index"]=Index(Text(item,"action_name"));
    else if(Text(item,"module")=="map.play_action")JsonData.O(item,"args")["action_index"]=Index(JsonData.S(JsonData.O(item,"args"),"action_name",""));
    // Children are visited in ordinal key order, so index assignment does not depend on property
    // order in the input.
    foreach(var pair in item.OrderBy(pair=>pair.Key,StringComparer.Ordinal))Visit(pair.Value);
  }
}
