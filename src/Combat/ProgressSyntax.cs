/*
 * Reads typed values from progress JSON, and checks and normalizes progress programs. Validate
 * checks a program against the authoring grammar for a domain, then walks each rule for a unique
 * id, a bounded action count, known symbols, compilable conditions and event-specific fields.
 * Prepare validates a copy from which the call arguments action_index and actor_id are removed. It
 * then fills module default arguments into the unstripped program and returns that, so the
 * returned JSON keeps those two arguments.
 */
using System; using System.Linq; using System.Text.Json; using System.Text.Json.Nodes;
namespace Protocol1401.Combat;
internal static class ProgressSource
{
 /// <summary>
 /// A missing property, a JSON null or any other non-string value gives the fallback.
 /// </summary>
 internal static string Text(JsonElement e,string name,string fallback="")=>e.TryGetProperty(name,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString():fallback;
 /// <summary>
 /// Compares the raw UTF-8 bytes without building a string; a missing or non-string property gives
 /// false.
 /// </summary>
 internal static bool TextIs(JsonElement e,string name,ReadOnlySpan<byte> text)=>e.TryGetProperty(name,out var v)&&v.ValueKind==JsonValueKind.String&&v.ValueEquals(text);
 internal static Fix Number(JsonElement e,string name)=>e.TryGetProperty(name,out var v)&&v.ValueKind==JsonValueKind.Number?FixedJson.ReadFix(v):(Fix)0;
}
internal static class ProgressSyntax
{
 internal static void Validate(JsonElement program,string domain)
 { if(!AuthoringSyntax.Accepts(program,"progress."+domain))throw new CombatInputException("Invalid progress syntax",ResultCode.InvalidInput);
   // Each rule id must be new to the set, and its expanded action count must stay within the
   // grammar limit. Map programs also need registered event and action symbols and conditions that
   // compile. In the grammar, event_fields lists the fields an event requires, and field_events
   // lists which events may carry a field.
   StableSet<string> ids=new(); foreach(var r in program.GetProperty("rules").EnumerateArray()) { if(!ids.Add(r.GetProperty("id").GetString())||Actions(r.GetProperty("actions"),domain)>AuthoringSyntax.Limit("progress","max_actions"))throw new CombatInputException("Duplicate progress rule or action bound",ResultCode.InvalidInput); var ev=r.GetProperty("event").GetString(); if(domain=="map") ProgramSymbols.Require("progress","event",ev); if(domain=="map"&&r.TryGetProperty("when",out var cond)) ProgressCondition.Compile(cond); foreach(var fields in AuthoringSyntax.Grammar("progress").GetProperty("event_fields").EnumerateObject()) if(ev==fields.Name) foreach(var f in fields.Value.EnumerateArray()) if(!r.TryGetProperty(f.GetString(),out _)) throw new CombatInputException("Missing progress event field",ResultCode.InvalidInput); foreach(var fields in AuthoringSyntax.Grammar("progress").GetProperty("field_events").EnumerateObject()) if(r.TryGetProperty(fields.Name,out _)&&!AuthoringSyntax.Contains(fields.Value,ev)) throw new CombatInputException("Unused progress event field",ResultCode.InvalidInput); } }
 internal static JsonElement Prepare(JsonElement program) { var source=JsonNode.Parse(program.GetRawText())!; var prepared=source.DeepClone(); Strip(prepared); Validate(JsonSerializer.SerializeToElement(prepared),"map"); Defaults(source); return JsonSerializer.SerializeToElement(source); }
 /// <summary>
 /// Counts actions with repeats expanded. Each action counts one, a repeat adds its count times its
 /// body, and an if adds both branches. For example, a repeat with count 3 over two plain actions
 /// gives 1 + 3*2 = 7.
 /// </summary>
 static int Actions(JsonElement actions,string domain) { int n=0; foreach(var a in actions.EnumerateArray()) { n++; var op=a.GetProperty("op").GetString(); if(domain=="map") ProgramSymbols.Require("progress","action",op=="call"?a.GetProperty("module").GetString():op); if(op=="repeat") n+=(int)FixedJson.ReadFix(a.GetProperty("count"))*Actions(a.GetProperty("actions"),domain); if(domain=="map"&&a.TryGetProperty("when",out var when)) ProgressCondition.Compile(when); if(op=="if") { n+=Actions(a.GetProperty("then"),domain); if(a.TryGetProperty("else",out var other)) n+=Actions(other,domain); } } return n; }
 /// <summary>
 /// Default arguments are parsed fresh from the contract for each insertion, so no node gets two
 /// parents. The contents of a call object are not searched further.
 /// </summary>
 internal static void Defaults(JsonNode value) { if(value is JsonArray values) foreach(var item in values) Defaults(item); else if(value is JsonObject o) { if(o["op"]?.GetValue<string>()=="call") { var module=o["module"].GetValue<string>(); var args=o["args"] as JsonObject??new JsonObject(); if(o["args"]==null) o["args"]=args; foreach(var defaultArg in AuthoringContract.Data.GetProperty("progress_modules").GetProperty(module).GetProperty("args").EnumerateObject()) if(!args.ContainsKey(defaultArg.Name)) args[defaultArg.Name]=JsonNode.Parse(defaultArg.Value.GetRawText()); } else foreach(var item in o) Defaults(item.Value); } }
 internal static void Strip(JsonNode value) { if(value is JsonArray values) foreach(var item in values) Strip(item); else if(value is JsonObject o) { if(o["op"]?.GetValue<string>()=="call"&&o["args"] is JsonObject args) { args.Remove("action_index");args.Remove("actor_id"); } else foreach(var item in o) Strip(item.Value); } }
}
