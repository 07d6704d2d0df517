using System.Runtime.CompilerServices;
using Godot;
using GArray = Godot.Collections.Array;
using GDictionary = Godot.Collections.Dictionary;

namespace Protocol1401.Host;

/// <summary>
/// The scene side that GDScript would hold: answers the presentation_* calls of CombatEventConsumer
/// and the per-actor presentation_terrain_height of RigContacts (a Node3D, so it can stand as that
/// actor too). It records every call and answers with what the script gave it; no game logic.
/// </summary>
public class SceneHost : Node3D
{
    readonly GArray _calls = new();
    readonly Dictionary<string, Variant> _answers = new(StringComparer.Ordinal);

    /// <summary>
    /// Sets what every later call of <paramref name="method"/> returns (Nil until set). Each call gets
    /// its own copy of a Dictionary/Array answer, as GDScript would build a fresh one.
    /// </summary>
    public void Answer(string method, Variant answer) => _answers[method] = answer;

    /// <summary>
    /// The calls so far, in order, each as {"method": name, "args": [...], "answer": returned}. The
    /// arguments are copies taken at the call; the answer is the returned object, so later writes
    /// into it by the caller show.
    /// </summary>
    public GArray Calls() => _calls;

    Variant Record(Variant[] args, [CallerMemberName] string method = "")
    {
        var list = new GArray();
        foreach (var arg in args) list.Add(Copy(arg));
        var answer = Copy(_answers.GetValueOrDefault(method));
        _calls.Add(new GDictionary { ["method"] = method, ["args"] = list, ["answer"] = answer });
        return answer;
    }

    static Variant Copy(Variant v) => v.VariantType switch
    {
        Variant.Type.Dictionary => v.AsGodotDictionary().Duplicate(true),
        Variant.Type.Array => v.AsGodotArray().Duplicate(true),
        _ => v,
    };

    public Variant presentation_context() => Record([]);
    public Variant presentation_metric(Variant actor, Variant field, Variant value) => Record([actor, field, value]);
    public Variant presentation_effect(Variant kind, Variant from, Variant to, Variant duration, Variant color, Variant radius, Variant source) => Record([kind, from, to, duration, color, radius, source]);
    public Variant presentation_spatial(Variant kind, Variant source, Variant from, Variant to, Variant duration, Variant color, Variant radius) => Record([kind, source, from, to, duration, color, radius]);
    public Variant presentation_bind_spawn(Variant commandSeq, Variant definitionId, Variant targetId, Variant enemy) => Record([commandSeq, definitionId, targetId, enemy]);
    public Variant presentation_command_event(Variant commandSeq, Variant frameEvent) => Record([commandSeq, frameEvent]);
    public Variant presentation_command_result(Variant frameEvent) => Record([frameEvent]);
    public Variant presentation_interaction_result(Variant frameEvent) => Record([frameEvent]);
    public Variant presentation_melee_contact(Variant frameEvent) => Record([frameEvent]);
    public Variant presentation_projectile_contact(Variant frameEvent, Variant previousProjectiles) => Record([frameEvent, previousProjectiles]);
    public Variant presentation_smoke_radius(Variant commandSeq, Variant size) => Record([commandSeq, size]);
    public Variant presentation_corpse(Variant dead, Variant point, Variant time) => Record([dead, point, time]);
    public Variant presentation_finish(Variant outcome) => Record([outcome]);
    public Variant presentation_signal(Variant revision) => Record([revision]);
    public Variant presentation_attack_vfx(Variant actor, Variant profile) => Record([actor, profile]);
    public Variant presentation_authored(Variant name, Variant profile, Variant source, Variant point, Variant subject) => Record([name, profile, source, point, subject]);
    public Variant presentation_terrain_height(Variant point) => Record([point]);
}
