/*
 * Compiles JSON progress programs into trees of ProgressCondition and ProgressAction objects.
 * Before an op name is parsed into its enum, Require checks that the authoring contract's
 * program_symbols list has an entry of that kind and name whose systems object names the progress
 * system; for call actions the module name is checked instead. Nested conditions and the then,
 * else and actions lists compile recursively.
 */
using System.Text.Json;

namespace Protocol1401.Combat;

internal static class ProgramSymbols
{
    internal static int SignalIndex(string signal)
    {
        // Hashes the string's UTF-16 code units with xor and multiply in wrapping arithmetic, then
        // clears the sign bit so the index is never negative.
        uint hash = 2166136261;
        foreach (var character in signal)
            hash = unchecked((hash ^ character) * 16777619);
        return unchecked((int)(hash & int.MaxValue));
    }

    internal static void Require(string system, string kind, string name)
    {
        // Scans the whole symbol list on every call; a match needs the kind, the name and a
        // property named after the system.
        foreach (var symbol in AuthoringContract.Data.GetProperty("program_symbols").EnumerateArray())
        {
            if (symbol.GetProperty("kind").GetString() == kind
                && symbol.GetProperty("name").GetString() == name
                && symbol.GetProperty("systems").TryGetProperty(system, out _))
                return;
        }
        throw new CombatInputException($"Unsupported {system} {kind}: {name}", ResultCode.InvalidInput);
    }
}

internal sealed class ProgressCondition
{
    internal ProgressTest Op;
    internal string Entity = "";
    internal string State = "";
    internal string Key = "";
    internal Fix Value, Count;
    internal bool HasCount, Numeric;
    internal string Text = "";
    internal ProgressComparison Compare;
    internal ProgressCondition[] Children = Array.Empty<ProgressCondition>();

    internal static ProgressCondition Compile(JsonElement node)
    {
        var name = ProgressSource.Text(node, "op", "");
        ProgramSymbols.Require("progress", "condition", name);
        // HasCount records whether count_gte is present, telling an absent bound from a zero one;
        // compare defaults to eq, and enum names parse case-insensitively.
        var condition = new ProgressCondition
        {
            Op = Enum.Parse<ProgressTest>(name, true),
            Entity = ProgressSource.Text(node, "entity", ""),
            State = ProgressSource.Text(node, "state", ""),
            Key = ProgressSource.Text(node, "key", ""),
            Compare = Enum.Parse<ProgressComparison>(ProgressSource.Text(node, "compare", "eq"), true),
            Count = ProgressSource.Number(node, "count_gte"),
            HasCount = node.TryGetProperty("count_gte", out _)
        };
        // Value is read as Fix when it is a JSON number and kept as ToString text otherwise, with
        // Numeric recording which of the two was stored.
        if (node.TryGetProperty("value", out var value))
        {
            condition.Numeric = value.ValueKind == JsonValueKind.Number;
            if (condition.Numeric) condition.Value = value.ReadFix(); else condition.Text = value.ToString();
        }
        var children = new List<ProgressCondition>();
        if (node.TryGetProperty("children", out var nested))
            foreach (var child in nested.EnumerateArray()) children.Add(Compile(child));
        condition.Children = children.ToArray();
        return condition;
    }
}

internal sealed class ProgressAction
{
    internal ProgressOp Op;
    internal string Key = "";
    internal string Entity = "";
    internal string Module = "";
    internal Fix Value, Seconds;
    internal string Text = "";
    internal string Ability = "";
    internal string Group = "";
    internal int Count;
    internal long ActorId;
    /// <summary>
    /// Stays −1 when action_index is absent.
    /// </summary>
    internal int ActionIndex = -1;
    internal ProgressCondition When = new();
    internal ProgressAction[] Children = Array.Empty<ProgressAction>();
    internal ProgressAction[] Other = Array.Empty<ProgressAction>();

    internal static ProgressAction[] Compile(JsonElement actions)
    {
        var result = new List<ProgressAction>();
        foreach (var source in actions.EnumerateArray())
        {
            var opName = ProgressSource.Text(source, "op", "");
            var moduleName = ProgressSource.Text(source, "module", "");
            // A call is validated by its module name and reads its arguments from args, which must
            // then exist; other ops read arguments from the action itself, while count always
            // comes from the action.
            ProgramSymbols.Require("progress", "action", opName == "call" ? moduleName : opName);
            var args = opName == "call" ? source.GetProperty("args") : source;
            var action = new ProgressAction
            {
                Op = Enum.Parse<ProgressOp>(opName, true),
                Module = moduleName,
                Entity = ProgressSource.Text(args, "entity", ""),
                Key = ProgressSource.Text(args, "key", ""),
                Value = ProgressSource.Number(args, "value"),
                Seconds = ProgressSource.Number(args, "seconds"),
                Text = ProgressSource.Text(args, "text", ""),
                Ability = ProgressSource.Text(args, "ability_id", ""),
                Group = ProgressSource.Text(args, "group", ""),
                ActorId = (long)ProgressSource.Number(args, "actor_id"),
                ActionIndex = args.TryGetProperty("action_index", out var actionIndex)
                    ? actionIndex.GetInt32() : -1,
                Count = (int)ProgressSource.Number(source, "count")
            };
            if (source.TryGetProperty("when", out var when)) action.When = ProgressCondition.Compile(when);
            if (source.TryGetProperty("then", out var then)) action.Children = Compile(then);
            if (source.TryGetProperty("else", out var other)) action.Other = Compile(other);
            // Both then and actions fill Children, and actions is applied last, so it wins when
            // both are present.
            if (source.TryGetProperty("actions", out var nested)) action.Children = Compile(nested);
            result.Add(action);
        }
        return result.ToArray();
    }
}
