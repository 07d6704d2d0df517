/*
 * Validates authoring JSON against rules in AuthoringContract.Data, and reads field values with
 * their defaults. Accepts checks a value against the schema-style "syntax" section through
 * Matches, which follows $ref links and keeps a stack of names to limit recursion. Fields checks a
 * node against the field table for its context and works out each field's expected type from its
 * default through FieldMatches. Value, Number and Text read a key, falling back to defaults, and
 * failures raise CombatInputException with ResultCode.InvalidInput.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Protocol1401.Combat;
internal static class AuthoringSyntax
{
    /// <summary>
    /// The stack starts out holding the root schema name, so a maxRecursion limit counts the root
    /// as one occurrence.
    /// </summary>
    internal static bool Accepts(JsonElement value,string name){var schemas=AuthoringContract.Data.GetProperty("syntax");return Matches(value,schemas.GetProperty(name),new List<string>{name},schemas);}
    internal static JsonElement Grammar(string domain)=>AuthoringContract.Data.GetProperty("grammar").GetProperty(domain);
    internal static int Limit(string domain,string key)=>Grammar(domain).GetProperty(key).GetInt32();
    internal static JsonElement Spec(string context,string key){JsonElement contexts=AuthoringContract.Data.GetProperty("contexts");return contexts.TryGetProperty(context,out JsonElement c)&&c.TryGetProperty(key,out JsonElement s)?s:default;}
    /// <summary>
    /// The node's own value wins. If the node lacks the key, a default_from naming another key in
    /// the same context is followed recursively, so a chain of links ends at the first key the node
    /// holds or one with a plain default. A dotted default_from is not followed, and the spec's
    /// default is read instead. With no spec at all, the result is Undefined.
    /// </summary>
    internal static JsonElement Value(string context,string key,JsonElement node)
    {
        if(node.TryGetProperty(key,out JsonElement exact))return exact;
        JsonElement spec=Spec(context,key);
        if(spec.ValueKind==JsonValueKind.Undefined)return default;
        if(spec.TryGetProperty("default_from",out JsonElement source)&&!source.GetString().Contains('.'))return Value(context,source.GetString(),node);
        return spec.GetProperty("default");
    }
    /// <summary>
    /// The fallback is used only when neither the node nor the context gives a value; whatever the
    /// result, even the fallback, it must be finite.
    /// </summary>
    internal static Fix Number(string context,string key,JsonElement node,Fix fallback=default)
    {JsonElement value=Value(context,key,node);Fix number=value.ValueKind==JsonValueKind.Undefined?fallback:FixedJson.ReadFix(value);
        if(!Fix.IsFinite(number))throw new CombatInputException(context+"."+key+": nonfinite number",ResultCode.InvalidInput);return number;
    }
    internal static string Text(string context,string key,JsonElement node,string fallback="")
    {JsonElement value=Value(context,key,node);return value.ValueKind==JsonValueKind.Undefined?fallback:value.GetString();}
    internal static bool Contains(JsonElement array,string value){foreach(JsonElement item in array.EnumerateArray())if(item.GetString()==value)return true;return false;}
    /// <summary>
    /// Only fields declared for the context are checked; other keys in the node are not examined
    /// here.
    /// </summary>
    internal static void Fields(string context,JsonElement node)
    {
        if(node.ValueKind!=JsonValueKind.Object)throw new CombatInputException(context+": expected object",ResultCode.InvalidInput);
        // Retired effect fields are rejected before the context lookup, so such a node fails even
        // if its context is unknown.
        if(context.StartsWith("effect.",StringComparison.Ordinal))foreach(JsonElement field in Grammar("effect").GetProperty("retired_fields").EnumerateArray())if(node.TryGetProperty(field.GetString(),out _))throw new CombatInputException("Removed effect field: "+field.GetString(),ResultCode.InvalidInput);
        JsonElement contexts=AuthoringContract.Data.GetProperty("contexts");if(!contexts.TryGetProperty(context,out JsonElement fields))throw new CombatInputException("Unknown authoring context: "+context,ResultCode.InvalidInput);
        // A field with required_unless needs itself or its alternative present: a spec requiring x
        // unless y rejects {} but accepts {"y":1}.
        foreach(JsonProperty property in fields.EnumerateObject())
        {JsonElement spec=property.Value;if(spec.TryGetProperty("required_unless",out JsonElement alternative)&&!node.TryGetProperty(property.Name,out _)&&!node.TryGetProperty(alternative.GetString(),out _))throw new CombatInputException(context+"."+property.Name+": explicit value required",ResultCode.InvalidInput);
            if(node.TryGetProperty(property.Name,out JsonElement value)&&!FieldMatches(context,property.Value,value))throw new CombatInputException(context+"."+property.Name+": invalid type, choice or structure",ResultCode.InvalidInput);
        }
    }
    /// <summary>
    /// The expected type follows the kind of the spec's default. With non-empty choices, a scalar
    /// default requires the value to equal the first element of some choice. An array default
    /// requires an array whose items each do.
    /// </summary>
    private static bool FieldMatches(string context,JsonElement spec,JsonElement value)
    {JsonElement defaultValue=spec.GetProperty("default");spec.TryGetProperty("choices",out JsonElement choices);
        if(choices.ValueKind==JsonValueKind.Array&&choices.GetArrayLength()>0)return defaultValue.ValueKind!=JsonValueKind.Array?ChoiceMatches(value,choices):value.ValueKind!=JsonValueKind.Array?false:Every(value,item=>ChoiceMatches(item,choices));
        if(defaultValue.ValueKind is JsonValueKind.True or JsonValueKind.False)return value.ValueKind is JsonValueKind.True or JsonValueKind.False;
        if(defaultValue.ValueKind==JsonValueKind.String)return value.ValueKind==JsonValueKind.String;
        // Unless the spec is marked literal, effect.action contexts also accept an object, and
        // behavior contexts a string starting with '$'. Otherwise the value must be a finite
        // number within the optional inclusive min and max.
        if(defaultValue.ValueKind==JsonValueKind.Number)
        {if(!(spec.TryGetProperty("literal",out JsonElement literal)&&literal.GetBoolean())){if(context.StartsWith("effect.action.",StringComparison.Ordinal)&&value.ValueKind==JsonValueKind.Object)return true;if(context.StartsWith("behavior.",StringComparison.Ordinal)&&value.ValueKind==JsonValueKind.String&&value.GetString().StartsWith('$'))return true;}return value.ValueKind==JsonValueKind.Number&&Fix.IsFinite(FixedJson.ReadFix(value))&&(!spec.TryGetProperty("min",out JsonElement minimum)||FixedJson.ReadFix(value)>=FixedJson.ReadFix(minimum))&&(!spec.TryGetProperty("max",out JsonElement maximum)||FixedJson.ReadFix(value)<=FixedJson.ReadFix(maximum));}
        // Length bounds are inclusive, and each item is checked recursively against the items
        // spec.
        if(defaultValue.ValueKind==JsonValueKind.Array)
        {if(value.ValueKind!=JsonValueKind.Array||spec.TryGetProperty("length_min",out JsonElement lenMinimum)&&value.GetArrayLength()<lenMinimum.GetInt32()||spec.TryGetProperty("length_max",out JsonElement lenMaximum)&&value.GetArrayLength()>lenMaximum.GetInt32())return false;
            if(spec.TryGetProperty("items",out JsonElement itemSpec))foreach(JsonElement item in value.EnumerateArray())if(!FieldMatches(context,itemSpec,item))return false;}
        // Members are checked only when present, so a missing member or an extra key still passes.
        if(defaultValue.ValueKind==JsonValueKind.Object)
        {if(value.ValueKind!=JsonValueKind.Object)return false;
            if(spec.TryGetProperty("members",out JsonElement members))foreach(JsonProperty member in members.EnumerateObject())if(value.TryGetProperty(member.Name,out JsonElement child)&&!FieldMatches(context,member.Value,child))return false;}
        // A default of any other kind, such as null, accepts any value.
        return true;
    }
    private static bool Every(JsonElement array,Func<JsonElement,bool> test){foreach(JsonElement item in array.EnumerateArray())if(!test(item))return false;return true;}
    private static Fix Bound(JsonElement spec,string key,Fix fallback)=>spec.TryGetProperty(key,out JsonElement bound)?FixedJson.ReadFix(bound):fallback;
    /// <summary>
    /// A $ref pushes the referenced name, checks against that schema, then pops it, so the stack
    /// mirrors the chain of schemas entered.
    /// </summary>
    private static bool Matches(JsonElement v,JsonElement spec,List<string> stack,JsonElement schemas)
    {if(spec.TryGetProperty("$ref",out JsonElement reference)){string name=reference.GetString();stack.Add(name);bool ok=Matches(v,schemas.GetProperty(name),stack,schemas);stack.RemoveAt(stack.Count-1);return ok;}
        // Counts how often the most recently entered name is on the stack. With maxRecursion 1,
        // [a, a] passes (count 2), but [a, a, a] fails (3 > 2).
        if(spec.TryGetProperty("maxRecursion",out JsonElement recursion)&&stack.FindAll(x=>x==stack[stack.Count-1]).Count>recursion.GetInt32()+1)return false;
        // The first matching alternative decides; other keys beside anyOf in this spec are not
        // checked.
        if(spec.TryGetProperty("anyOf",out JsonElement alternatives)){foreach(JsonElement candidate in alternatives.EnumerateArray())if(Matches(v,candidate,stack,schemas))return true;return false;}
        // Numbers compare by fixed-point value, so 2 equals 2.0; other kinds compare by JSON text.
        // A match does not end the check, because the type rules below still apply.
        if(spec.TryGetProperty("enum",out JsonElement allowed)){bool found=false;foreach(JsonElement candidate in allowed.EnumerateArray())if(v.ValueKind==candidate.ValueKind&&(v.ValueKind==JsonValueKind.Number?FixedJson.ReadFix(v)==FixedJson.ReadFix(candidate):v.ToString()==candidate.ToString()))found=true;if(!found)return false;}
        string type=spec.TryGetProperty("type",out JsonElement t)?t.GetString():"";
        switch(type)
        {case "object":if(v.ValueKind!=JsonValueKind.Object)return false;if(spec.TryGetProperty("required",out JsonElement required))foreach(JsonElement key in required.EnumerateArray())if(!v.TryGetProperty(key.GetString(),out _))return false;
            // Unknown keys fail only when additionalProperties is literally false; properties must
            // exist on every object schema.
            JsonElement properties=spec.GetProperty("properties");foreach(JsonProperty child in v.EnumerateObject())if(!properties.TryGetProperty(child.Name,out JsonElement childSpec)){if(spec.TryGetProperty("additionalProperties",out JsonElement additional)&&additional.ValueKind==JsonValueKind.False)return false;}else if(!Matches(child.Value,childSpec,stack,schemas))return false;break;
            case "array":if(v.ValueKind!=JsonValueKind.Array||(Fix)v.GetArrayLength()<Bound(spec,"minItems",(Fix)0)||(Fix)v.GetArrayLength()>Bound(spec,"maxItems",Fix.MaxValue))return false;foreach(JsonElement child in v.EnumerateArray())if(!Matches(child,spec.GetProperty("items"),stack,schemas))return false;break;
            // The integer flag tests value % 1 == 0, so 3.0 passes and 3.5 fails.
            case "number":if(v.ValueKind!=JsonValueKind.Number)return false;Fix value=FixedJson.ReadFix(v);return Fix.IsFinite(value)&&value>=Bound(spec,"minimum",Fix.MinValue)&&value<=Bound(spec,"maximum",Fix.MaxValue)&&(!(spec.TryGetProperty("integer",out JsonElement integer)&&integer.GetBoolean())||value%(Fix)1==(Fix)0);
            // Regex.IsMatch succeeds on a match anywhere in the string unless the pattern is
            // anchored.
            case "string":if(v.ValueKind!=JsonValueKind.String)return false;string s=v.GetString();return (Fix)s.Length>=Bound(spec,"minLength",(Fix)0)&&(Fix)s.Length<=Bound(spec,"maxLength",Fix.MaxValue)&&(!spec.TryGetProperty("pattern",out JsonElement pattern)||System.Text.RegularExpressions.Regex.IsMatch(s,pattern.GetString()));
            case "boolean":return v.ValueKind is JsonValueKind.True or JsonValueKind.False;}
        // An empty or unrecognised type adds no further constraint.
        return true;
    }
    /// <summary>
    /// Each choice is an array whose first element is the accepted value; values are compared the
    /// same way as in enum.
    /// </summary>
    private static bool ChoiceMatches(JsonElement value,JsonElement choices){foreach(JsonElement choice in choices.EnumerateArray())if(value.ValueKind==choice[0].ValueKind&&(value.ValueKind==JsonValueKind.Number?FixedJson.ReadFix(value)==FixedJson.ReadFix(choice[0]):value.ToString()==choice[0].ToString()))return true;return false;}
}
