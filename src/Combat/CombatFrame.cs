/*
 * Compiles a JSON behavior description into a flat, preorder array of BehaviorNode records, plus
 * the variable defaults and declarations those nodes refer to by index. Compile is the entry
 * point: Parse reads and range-checks the variables and overrides, then a recursive compile walks
 * the "tree" element, adding each node before its children and patching its subtree end
 * afterwards. Any structural, limit or value error ends as a CombatInputException with
 * ResultCode.InvalidInput. A small camera rule picks a tracking target by priority.
 */
using Protocol1401;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Protocol1401.Combat;

/// <summary>
/// One compiled node. Child is the index of its first child and End is the exclusive end of its
/// subtree in BehaviorProgram.Nodes. A Sequence at 0 with two leaves gets Child 1 and End 3, and
/// each leaf's End is where its next sibling starts.
/// </summary>
public readonly record struct BehaviorNode(BehaviorOp Op, int Child, int End, BehaviorTest Test, BehaviorAction Action, BehaviorComparison Compare, BehaviorValue Value, BehaviorValue Min, BehaviorValue Max, BehaviorValue Duration, string Slot, BehaviorDirection Direction, BehaviorStatus Status, int ActionIndex = -1, bool RangeRatio = false);

/// <summary>Bounded sandboxed tree. Syntax and ordering are declarative.</summary>
public sealed class BehaviorProgram {
	/// <summary>
	/// These three limits are read once when the type initializes, while max_variables and
	/// max_repeat are looked up on every use.
	/// </summary>
	public static readonly int MaxDepth = AuthoringSyntax.Limit("behavior", "max_depth");
	public static readonly int MaxNodes = AuthoringSyntax.Limit("behavior", "max_nodes");
	public static readonly int MaxParallel = AuthoringSyntax.Limit("behavior", "max_parallel");
	/// <summary>
	/// Nodes are in preorder, so the root is at index 0.
	/// </summary>
	public BehaviorNode[] Nodes { get; }
	/// <summary>
	/// Defaults and Declarations share one order: the index a variable got in Parse is the Variable
	/// index stored in BehaviorValue operands. Each default already has its override applied.
	/// </summary>
	public Fix[] Defaults { get; }
	public VariableDeclaration[] Declarations { get; }
	BehaviorProgram(BehaviorNode[] nodes, Fix[] defaults, VariableDeclaration[] declarations) { Nodes = nodes; Defaults = defaults; Declarations = declarations; }
	/// <summary>
	/// Only the listed parsing and conversion exceptions are rewrapped, and their message is kept
	/// in the new one. Any other exception passes through unchanged.
	/// </summary>
	public static BehaviorProgram Compile(string json) { try { return Parse(json); } catch (Exception error) when (error is JsonException or InvalidOperationException or KeyNotFoundException or FormatException or OverflowException) { throw new CombatInputException($"Invalid behavior source: {error.Message}", ResultCode.InvalidInput); } }
	static BehaviorProgram Parse(string json) {
		using var document = JsonDocument.Parse(json); var root = document.RootElement; var names = new StableMap<string, int>(StringComparer.Ordinal); var defaults = new List<Fix>(); var variableDeclarations = new List<VariableDeclaration>();
		// A variable's index is the map's count before insertion. A duplicate name fails TryAdd
		// and throws the same error as the count limit. An override replaces the default, but both
		// the authored default and the override must lie within the authored min..max. With min 0,
		// max 10 and default 5, an override of 12 is rejected.
		if (root.TryGetProperty("variables", out var variables)) foreach (var variable in variables.EnumerateObject()) { if (names.Count >= AuthoringSyntax.Limit("behavior", "max_variables") || !names.TryAdd(variable.Name, names.Count)) throw new CombatInputException("Behavior variable limit/name", ResultCode.InvalidInput); var value = FixedJson.ReadFix(variable.Value.GetProperty("default")); if (root.TryGetProperty("overrides", out var overrideTable) && overrideTable.TryGetProperty(variable.Name, out var @override)) value = FixedJson.ReadFix(@override); var authoredMin = FixedJson.ReadFix(variable.Value.GetProperty("min")); var authoredMax = FixedJson.ReadFix(variable.Value.GetProperty("max")); if (!AuthoringSyntax.Accepts(JsonSerializer.SerializeToElement(variable.Name), "content.id")) throw new CombatInputException("Invalid behavior variable name", ResultCode.InvalidInput); var authoredDefault = FixedJson.ReadFix(variable.Value.GetProperty("default")); if (!Fix.IsFinite(authoredMin) || !Fix.IsFinite(authoredMax) || !Fix.IsFinite(authoredDefault) || authoredDefault < authoredMin || authoredDefault > authoredMax || !Fix.IsFinite(value) || authoredMin > authoredMax || value < authoredMin || value > authoredMax) throw new CombatInputException("Behavior variable range", ResultCode.InvalidInput); defaults.Add(value); variableDeclarations.Add(new(variable.Name, value, authoredMin, authoredMax, variable.Value.TryGetProperty("increase_only", out var increaseOnly) && increaseOnly.GetBoolean())); }
		// This check runs after the variables loop, so an override table with no "variables"
		// section fails on its first entry.
		if (root.TryGetProperty("overrides", out var overrides)) foreach (var pair in overrides.EnumerateObject()) if (!names.ContainsKey(pair.Name)) throw new CombatInputException("Undeclared behavior override", ResultCode.InvalidInput);
		// Depth starts at 1, so a tree with MaxDepth levels is allowed.
		var nodes = new List<BehaviorNode>(); Compile(root.GetProperty("tree"), 1, ref names, ref nodes, ref variableDeclarations);
		return new(nodes.ToArray(), defaults.ToArray(), variableDeclarations.ToArray());
	}
	/// <summary>
	/// An absent key yields the fallback constant. A finite number is a constant. A "$name" string
	/// naming a declared variable yields that variable's index with a zero constant. Anything else,
	/// including non-finite numbers and unknown names, throws.
	/// </summary>
	static BehaviorValue ReadOperand(JsonElement node, string key, Fix fallback, ref StableMap<string, int> names) { if (!node.TryGetProperty(key, out var value)) return new(fallback, -1); if (value.ValueKind == JsonValueKind.Number && Fix.IsFinite(FixedJson.ReadFix(value))) return new(FixedJson.ReadFix(value), -1); if (value.ValueKind == JsonValueKind.String && value.GetString() is { } text && text.StartsWith('$') && names.TryGetValue(text[1..], out var index)) return new(Fix.Zero, index); throw new CombatInputException("Invalid behavior operand/variable", ResultCode.InvalidInput); }
	/// <summary>
	/// Parsing is case-sensitive, and IsDefined rejects numeric strings such as "99" that TryParse
	/// would otherwise accept. GetString throws InvalidOperationException on a non-string value,
	/// which Compile turns into an input error.
	/// </summary>
	internal static T Enum<T>(JsonElement node, string key, T fallback) where T : struct, System.Enum => node.TryGetProperty(key, out var value) ? System.Enum.TryParse<T>(value.GetString(), false, out var parsed) && System.Enum.IsDefined(parsed) ? parsed : throw new CombatInputException($"Unknown behavior {key}", ResultCode.InvalidInput) : fallback;
	static void Compile(JsonElement node, int depth, ref StableMap<string, int> names, ref List<BehaviorNode> nodes, ref List<VariableDeclaration> variableDeclarations) {
		// Both limits are checked before this node is added, so MaxNodes caps the total across the
		// whole tree.
		if (depth > MaxDepth || nodes.Count >= MaxNodes) throw new CombatInputException("Behavior depth/node limit", ResultCode.InvalidInput);
		// The op's presence is checked first, so the Action fallback is never taken. The context
		// string joins the op with the raw action or test name, for example
		// "behavior.Action.Approach" or "behavior.Sequence", and Fields receives it. A missing
		// "action" or "test" throws KeyNotFoundException.
		int index = nodes.Count; if (!node.TryGetProperty("op", out _)) throw new CombatInputException("Behavior op required", ResultCode.InvalidInput); var operation = Enum(node, "op", BehaviorOp.Action); var category = operation switch { BehaviorOp.Action => ".", BehaviorOp.Condition or BehaviorOp.Check => "." , _ => "" }; var segment = operation switch { BehaviorOp.Action => node.GetProperty("action").GetString() ?? "", BehaviorOp.Condition or BehaviorOp.Check => node.GetProperty("test").GetString() ?? "", _ => "" }; var context = $"behavior.{operation}{category}{segment}"; AuthoringSyntax.Fields(context, node);
		// The node's own operands are read by ReadOperand; Number is given an object with no fields.
		using var empty = System.Text.Json.JsonDocument.Parse("{}"); var emptyObject = empty.RootElement;
		// Child is set to nodes.Count + 1 because this node takes index nodes.Count and its first
		// child is compiled right after it. End is a placeholder that gets patched once the
		// subtree is done. Status is read only when the raw test name is "Status".
		var element = new BehaviorNode(operation, nodes.Count + 1, 0, operation is BehaviorOp.Condition or BehaviorOp.Check ? Enum(node, "test", BehaviorTest.Target) : BehaviorTest.Target, operation == BehaviorOp.Action ? Enum(node, "action", BehaviorAction.Guard) : BehaviorAction.Guard, operation is BehaviorOp.Condition or BehaviorOp.Check ? Enum("compare", BehaviorComparison.GreaterEqual, context, node) : BehaviorComparison.GreaterEqual, ReadOperand(node, "value", AuthoringSyntax.Number(context, "value", emptyObject, Fix.One), ref names), ReadOperand(node, "min", AuthoringSyntax.Number(context, "min", emptyObject, Fix.Zero), ref names), ReadOperand(node, "max", AuthoringSyntax.Number(context, "max", emptyObject, Fix.Zero), ref names), ReadOperand(node, "duration", AuthoringSyntax.Number(context, "duration", emptyObject, Fix.Zero), ref names), AuthoringSyntax.Text(context, "slot", node, "basic"), Enum("direction", BehaviorDirection.Away, context, node), operation is BehaviorOp.Condition or BehaviorOp.Check && node.GetProperty("test").GetString() == "Status" ? Enum("status", BehaviorStatus.None, context, node) : BehaviorStatus.None, node.TryGetProperty("action_index", out var action) ? action.GetInt32() : -1, node.TryGetProperty("range_ratio", out var ratio) && ratio.GetBoolean());
	// Ability actions and Ready tests need the slot "basic", "special", or a name that starts with
	// a lowercase ASCII letter and continues with lowercase letters, digits or underscores.
	// "fire_2" passes, and "2fire" or "Fire" fail.
	var usesAbilityReadiness = (operation == BehaviorOp.Action && element.Action == BehaviorAction.Ability) || (operation is BehaviorOp.Condition or BehaviorOp.Check && element.Test == BehaviorTest.Ready); if (usesAbilityReadiness && element.Slot is not ("basic" or "special") && (!(element.Slot.Length > 0 && char.IsAsciiLetterLower(element.Slot[0])) || !element.Slot.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '_'))) throw new CombatInputException("Invalid behavior ability slot", ResultCode.InvalidInput);
		if (node.TryGetProperty("executor", out _)) throw new CombatInputException("Behavior executors were replaced by native abilities", ResultCode.InvalidInput);
		// Approach needs an authored max; KeepDistance and Follow need both min and max.
		if (operation == BehaviorOp.Action && element.Action is BehaviorAction.Approach or BehaviorAction.KeepDistance or BehaviorAction.Follow && (!node.TryGetProperty("max", out _) || (element.Action is BehaviorAction.KeepDistance or BehaviorAction.Follow && !node.TryGetProperty("min", out _)))) throw new CombatInputException("Behavior distances must be authored", ResultCode.InvalidInput);
		// The node is added before its children are compiled, which gives the preorder layout that
		// Child and End rely on.
		nodes.Add(element); int childCount = 0; if (node.TryGetProperty("children", out var children)) foreach (var child in children.EnumerateArray()) { childCount++; Compile(child, depth + 1, ref names, ref nodes, ref variableDeclarations); }
		// Condition falls into the decorator branch and needs exactly one child. Composites need at
		// least one child, and Parallel may have at most MaxParallel. For a variable operand, its
		// declared range is checked rather than its current value. A Repeat over "$n" declared
		// 1..3 passes, but one declared 0..3 fails the positive check.
		if (operation is BehaviorOp.Sequence or BehaviorOp.Selector or BehaviorOp.Parallel) { if (childCount == 0 || (operation == BehaviorOp.Parallel && childCount > MaxParallel)) throw new CombatInputException("Behavior composite arity", ResultCode.InvalidInput); } else if (operation is BehaviorOp.Action or BehaviorOp.Check) { if (childCount != 0) throw new CombatInputException("Behavior leaf children", ResultCode.InvalidInput); } else if (childCount != 1) throw new CombatInputException("Behavior decorator arity", ResultCode.InvalidInput); if (operation == BehaviorOp.Action && element.Action == BehaviorAction.PlayAction && string.IsNullOrWhiteSpace(AuthoringSyntax.Text(context, "action_name", node, ""))) throw new CombatInputException("Choose a named action", ResultCode.InvalidInput); if (operation is BehaviorOp.Condition or BehaviorOp.Check && element.Test == BehaviorTest.Variable && (!node.TryGetProperty("min", out var reference) || reference.ValueKind != JsonValueKind.String || !reference.GetString()!.StartsWith('$'))) throw new CombatInputException("Variable check requires min=$variable", ResultCode.InvalidInput); if (operation is BehaviorOp.Action or BehaviorOp.Repeat or BehaviorOp.Timeout) { var minimum = element.Value.Constant; var maximum = element.Value.Constant; if (element.Value.Variable >= 0) { var declaration = variableDeclarations[element.Value.Variable]; minimum = declaration.Min; maximum = declaration.Max; } if (minimum <= Fix.Zero || (operation == BehaviorOp.Repeat && (maximum > Fix.From(AuthoringSyntax.Limit("behavior", "max_repeat")) || minimum % Fix.One != Fix.Zero || maximum % Fix.One != Fix.Zero))) throw new CombatInputException("Behavior duration/repeat range", ResultCode.InvalidInput); }
		// After all descendants are added, nodes.Count is one past the last node of this subtree.
		// This node's record is replaced by a copy whose End holds that value.
		nodes[index] = element with { End = nodes.Count };
	}
	/// <summary>
	/// Unlike the JSON-only overload above, this one asks AuthoringSyntax for the value under the
	/// node's context. It falls back only when that lookup returns an undefined element.
	/// </summary>
	static T Enum<T>(string key, T fallback, string context, JsonElement node) where T : struct, System.Enum { var text = AuthoringSyntax.Value(context, key, node); return text.ValueKind == JsonValueKind.Undefined ? fallback : System.Enum.TryParse<T>(text.GetString(), false, out var parsed) && System.Enum.IsDefined(parsed) ? parsed : throw new CombatInputException($"Invalid behavior {key}", ResultCode.InvalidInput); }
}

public static class CameraTrackingRules {
	/// <summary>
	/// An active focus wins over a selection, and a selection wins over the centroid. The centroid
	/// is used only when neither flag is set.
	/// </summary>
	public static T Target<T>(T centroid, T selected, bool hasSelection, T focus, bool hasFocus) => hasFocus ? focus : hasSelection ? selected : centroid;
}
