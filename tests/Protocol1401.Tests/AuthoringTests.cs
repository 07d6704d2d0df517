/*
 * Checks that the effect, behavior and progress parsers accept authored JSON at the edges of their
 * ranges and reject anything past them with one exact message. Small builders splice a single
 * action into a minimal effect program, or wrap it in nested delays. A theory row then changes one
 * field, and the test compares the text of the CombatInputException that the parser throws. The
 * progress checks first validate a fixed map document in both domains, then run it through
 * ProgressRules to see its notices, device actions and variables.
 */
using System.Text.Json;
using Protocol1401.Combat;
using Xunit;

namespace Protocol1401.Tests;

/// <summary>The authoring contract as the effect, behavior and progress compilers read it.</summary>
public class AuthoringTests
{
    /// <summary>
    /// One skill with a three-second cooldown: on cast, at 0.5 chance, it fires three projectiles,
    /// and each hit deals damage scaled from attack and applies a slow status.
    /// </summary>
    const string Bolt = """{"id":"bolt","use":"skill","cooldown":3,"rules":[{"event":"cast","when":{"op":"chance","value":0.5},"actions":[{"op":"projectile","speed":20,"seconds":2,"count":3,"rules":[{"event":"hit","actions":[{"op":"damage","amount":{"stat":"attack","scale":1.5}},{"op":"status","id":"slow","move_scale":0.5,"seconds":2}]}]}]}]}""";

    /// <summary>
    /// Wraps one action object in a program with id x and a single attack rule, so each row below
    /// differs from a valid program only in that action.
    /// </summary>
    static string Rule(string action) => """{"id":"x","rules":[{"event":"attack","actions":[""" + action + "]}]}";

    /// <summary>
    /// Builds depth delay actions, each holding the next, around one damage action; for example,
    /// Nested(1) gives a delay whose actions list holds the damage.
    /// </summary>
    static string Nested(int depth) => depth == 0 ? """{"op":"damage","amount":1}""" : """{"op":"delay","seconds":1,"actions":[""" + Nested(depth - 1) + "]}";

    [Fact]
    public void EffectProgramParsesEveryLevel()
    {
        // The parse walks every level: program, cast rule, condition, projectile action, hit rule
        // and hit actions.
        var program = EffectProgram.Parse(Bolt, (Fix)10);
        Assert.Equal(AbilityUse.Skill, program.Use);
        Assert.Equal((Fix)3, program.Cooldown);
        var cast = Assert.Single(program.Events[(int)EffectEvent.Cast]);
        Assert.Equal("chance", cast.Condition.Op);
        var projectile = Assert.Single(cast.Actions);
        Assert.Equal((EffectOp.Projectile, 3, (Fix)2), (projectile.Op, projectile.Count, projectile.Seconds));
        var hit = Assert.Single(projectile.Rules);
        Assert.Equal(EffectEvent.Hit, hit.Event);
        // Fix values are raw units of 65536 per one, so scale 1.5 reads as 98304, and the
        // move_scale of 0.5 on the next line reads as 32768.
        Assert.Equal(new EffectNumber(Fix.Zero, "attack", new Fix(98304)), hit.Actions[0].Amount);
        Assert.Equal((EffectOp.Status, new Fix(32768)), (hit.Actions[1].Op, hit.Actions[1].MoveScale));
        // Count 32 is the top of the range, and seven nested action lists stay inside depth 8.
        Assert.Equal(32, EffectProgram.Parse(Rule("""{"op":"damage","count":32}""")).Events[0][0].Actions[0].Count);
        EffectProgram.Parse(Rule(Nested(7)));
    }

    /// <summary>
    /// Each row breaks a single limit; "nest" stands for Nested(8), one delay deeper than the seven
    /// that parse.
    /// </summary>
    [Theory]
    [InlineData("""{"op":"damage","count":33}""", "Effect count outside 1..32")]
    [InlineData("nest", "Effect nesting depth > 8")]
    [InlineData("""{"op":"explode"}""", "Unsupported effect action: explode")]
    [InlineData("""{"op":"area","radius":-1,"seconds":1}""", "Negative effect number: radius")]
    [InlineData("""{"op":"damage","count":1.5}""", "Expected integer: count")]
    [InlineData("""{"op":"damage","amount":{"stat":"speed"}}""", "Invalid effect stat")]
    [InlineData("""{"op":"damage","radius":{"stat":"hp"}}""", "Expected attack stat for effect scalar: radius")]
    [InlineData("""{"op":"projectile","seconds":1,"count":32,"rules":[{"event":"hit","actions":[{"op":"area","seconds":1,"count":2}]}]}""", "Effect object bound exceeded")]
    [InlineData("""{"op":"summon","seconds":5}""", "Actor definition id required")]
    [InlineData("""{"op":"area","radius":2}""", "Effect object duration must be positive")]
    [InlineData("""{"op":"ability","id":"a","ability":"b","seconds":0.05,"chain_limit":2}""", "Ability chain requires delay and limit")]
    [InlineData("""{"op":"damage","accuracy":1}""", "Removed effect field: accuracy")]
    public void EffectProgramRejectsPastItsContract(string action, string message)
    {
        // Every row must fail with the exact message, so rewording an error in the parser breaks
        // the matching row.
        var error = Assert.Throws<CombatInputException>(() => EffectProgram.Parse(Rule(action == "nest" ? Nested(8) : action)));
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public void EffectRulesAndConditionsAreChecked()
    {
        // An unknown event name, a not with no child and a periodic use with no period are each
        // refused before any rule is stored.
        Assert.Equal("Unsupported effect event: tick", Assert.Throws<CombatInputException>(() => EffectProgram.Parse("""{"id":"x","rules":[{"event":"tick","actions":[]}]}""")).Message);
        Assert.Equal("Not requires one condition", Assert.Throws<CombatInputException>(() => EffectProgram.Parse("""{"id":"x","rules":[{"event":"attack","when":{"op":"not"},"actions":[]}]}""")).Message);
        Assert.Equal("Effect period must be positive", Assert.Throws<CombatInputException>(() => EffectProgram.Parse("""{"id":"x","use":"periodic","rules":[]}""")).Message);
        // An hp_below rule keeps its threshold (0.5, raw 32768), its once flag and the not
        // condition's single child.
        var program = EffectProgram.Parse("""{"id":"x","rules":[{"event":"hp_below","threshold":0.5,"once":true,"when":{"op":"not","children":[{"op":"moving"}]},"actions":[]}]}""");
        var rule = Assert.Single(program.Events[(int)EffectEvent.HpBelow]);
        Assert.Equal((new Fix(32768), true, "moving"), (rule.Threshold, rule.Once, rule.Condition.Children[0].Op));
    }

    /// <summary>
    /// gap has default 2, range 1 to 5 and an override of 3, so the compiled default is 3, and
    /// "$gap" refers to variable slot 0.
    /// </summary>
    const string Tree = """{"variables":{"gap":{"default":2,"min":1,"max":5}},"overrides":{"gap":3},"tree":{"op":"Selector","children":[{"op":"Condition","test":"Distance","compare":"Less","value":"$gap","children":[{"op":"Action","action":"Retreat","max":3}]},{"op":"Cooldown","value":2,"children":[{"op":"Check","test":"Ready","slot":"skill1"}]},{"op":"Repeat","value":3,"children":[{"op":"Action","action":"Approach","max":4}]}]}}""";

    [Fact]
    public void BehaviorProgramCompilesInPreorder()
    {
        var program = BehaviorProgram.Compile(Tree);
        // Nodes are stored in preorder: Child is the index of the first child and End is one past
        // the subtree. Selector at index 0 spans 1-7, Condition at 1 spans 2-3, and a leaf such as
        // the Action at 2 has Child equal to End.
        Assert.Equal("Selector 1-7,Condition 2-3,Action 3-3,Cooldown 4-5,Check 5-5,Repeat 6-7,Action 7-7", string.Join(",", program.Nodes.Select(n => $"{n.Op} {n.Child}-{n.End}")));
        Assert.Equal(new[] { (Fix)3 }, program.Defaults);
        // Nodes[1] is the Condition, whose value reads variable 0 instead of a constant.
        Assert.Equal((BehaviorTest.Distance, BehaviorComparison.Less, 0), (program.Nodes[1].Test, program.Nodes[1].Compare, program.Nodes[1].Value.Variable));
        Assert.Equal(("skill1", BehaviorAction.Approach, (Fix)4), (program.Nodes[4].Slot, program.Nodes[6].Action, program.Nodes[6].Max.Constant));
    }

    /// <summary>
    /// Rows cover, in turn: a move action with no max, repeat 17 and timeout 0 out of range, a
    /// Parallel with five children, a leaf with a child, a decorator with none, an unknown action,
    /// eight nested Inverts over a leaf, and a capitalised variable name.
    /// </summary>
    [Theory]
    [InlineData("""{"tree":{"op":"Action","action":"Approach"}}""", "Behavior distances must be authored")]
    [InlineData("""{"tree":{"op":"Repeat","value":17,"children":[{"op":"Action","action":"Guard"}]}}""", "Behavior duration/repeat range")]
    [InlineData("""{"tree":{"op":"Timeout","value":0,"children":[{"op":"Action","action":"Guard"}]}}""", "Behavior duration/repeat range")]
    [InlineData("""{"tree":{"op":"Parallel","children":[{"op":"Action","action":"Guard"},{"op":"Action","action":"Guard"},{"op":"Action","action":"Guard"},{"op":"Action","action":"Guard"},{"op":"Action","action":"Guard"}]}}""", "Behavior composite arity")]
    [InlineData("""{"tree":{"op":"Check","test":"Target","children":[{"op":"Action","action":"Guard"}]}}""", "Behavior leaf children")]
    [InlineData("""{"tree":{"op":"Condition","test":"Target"}}""", "Behavior decorator arity")]
    [InlineData("""{"tree":{"op":"Action","action":"Dance"}}""", "Unknown authoring context: behavior.Action.Dance")]
    [InlineData("""{"tree":{"op":"Invert","children":[{"op":"Invert","children":[{"op":"Invert","children":[{"op":"Invert","children":[{"op":"Invert","children":[{"op":"Invert","children":[{"op":"Invert","children":[{"op":"Invert","children":[{"op":"Action","action":"Guard"}]}]}]}]}]}]}]}]}}""", "Behavior depth/node limit")]
    [InlineData("""{"variables":{"Gap":{"default":1,"min":0,"max":2}},"tree":{"op":"Action","action":"Guard"}}""", "Invalid behavior variable name")]
    public void BehaviorProgramRejectsPastItsContract(string json, string message)
        => Assert.Equal(message, Assert.Throws<CombatInputException>(() => BehaviorProgram.Compile(json)).Message);

    /// <summary>
    /// Three rules: once the gate is destroyed, open the door and then either set won or add to n;
    /// after a 30-second timer, call spawn three times; when something comes within 5 of the gate,
    /// raise an alarm.
    /// </summary>
    const string Map = """{"rules":[{"id":"open","event":"state_changed","when":{"op":"entity","entity":"gate","state":"destroyed"},"once":true,"actions":[{"op":"call","module":"map.open","args":{"entity":"door"}},{"op":"if","when":{"op":"variable","key":"n","compare":"ge","value":1},"then":[{"op":"set","key":"won","value":1}],"else":[{"op":"add","key":"n","value":1}]}]},{"id":"t","event":"timer","seconds":30,"once":true,"actions":[{"op":"repeat","count":3,"actions":[{"op":"call","module":"map.spawn","args":{"group":"wave"}}]}]},{"id":"a","event":"area_entered","area":{"entity":"gate","radius":5},"actions":[{"op":"alarm","entity":"gate"}]}]}""";

    /// <summary>
    /// Runs only the syntax check on a parsed document, for the map domain unless one is given.
    /// </summary>
    static void Validate(string json, string domain = "map")
    {
        using var document = JsonDocument.Parse(json);
        ProgressSyntax.Validate(document.RootElement, domain);
    }

    [Fact]
    public void ProgressRulesValidateAndRun()
    {
        // The same document is accepted in both the map and the story domain.
        Validate(Map);
        Validate(Map, "story");
        // One progress instance m with two entities, gate and door, carrying the map rules.
        string config = """[{"id":"m","entities":[{"id":"gate","definition":{},"binding":{},"p":[1,2]},{"id":"door","definition":{},"binding":{}}],"progress_rules":""" + Map + "}]";
        var applied = new List<string>();
        // The first callback logs each device action as id:action; the second is ignored.
        var rules = new ProgressRules(config, (device, action) => applied.Add(device.Id + ":" + action), (_, _) => { });
        rules.Start();
        // After this Advance the timer rule has fired, as the three spawn notices below show.
        rules.Advance(900, new List<CombatEvent>());
        // Publishing the gate's destroyed state fires the open rule: n starts below 1, so the else
        // branch adds 1, leaving n at 1.
        rules.Publish("m", "state_changed", "gate", "destroyed", "", Fix.Zero);
        var notices = new List<ProgressRules.Notice>();
        rules.Flush(notices.Add);
        Assert.Equal(3, notices.Count(n => n.op == "spawn" && n.group == "wave"));
        Assert.Contains(notices, n => n.entity == "door" && n.op == "open" && n.state == "opened");
        // Both entities get their initial action before door:open.
        Assert.Equal(new[] { "door:initial", "gate:initial", "door:open" }, applied);
        Assert.Equal(Fix.One, rules.Instances.Single().Variables["n"]);
    }

    /// <summary>
    /// Each row replaces one substring of Map: a second rule id open, a repeat of 64, a timer with
    /// no seconds, a signal rule that still has seconds, an unknown module, an unknown event, a not
    /// with no child, an unknown comparison and an unknown call argument.
    /// </summary>
    [Theory]
    [InlineData("\"id\":\"t\"", "\"id\":\"open\"", "Duplicate progress rule or action bound")]
    [InlineData("\"count\":3", "\"count\":64", "Duplicate progress rule or action bound")]
    [InlineData("\"seconds\":30,", "", "Missing progress event field")]
    [InlineData("\"event\":\"timer\"", "\"event\":\"signal\"", "Unused progress event field")]
    [InlineData("map.spawn", "map.nuke", "Unsupported progress action: map.nuke")]
    [InlineData("state_changed", "door_opened", "Unsupported progress event: door_opened")]
    [InlineData("{\"op\":\"entity\",\"entity\":\"gate\",\"state\":\"destroyed\"}", "{\"op\":\"not\"}", "Invalid progress syntax")]
    [InlineData("\"ge\"", "\"gte\"", "Invalid progress syntax")]
    [InlineData("{\"entity\":\"door\"}", "{\"entity\":\"door\",\"action_index\":1}", "Invalid progress syntax")]
    public void ProgressValidationRejectsPastItsContract(string from, string to, string message)
        => Assert.Equal(message, Assert.Throws<CombatInputException>(() => Validate(Map.Replace(from, to))).Message);
}
