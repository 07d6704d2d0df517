namespace Protocol1401.Combat;

/// <summary>
/// A status (buff, debuff, aura) that is currently on someone, and how much of
/// its life remains.
///
/// <para><see cref="Id"/> is the status id.</para>
/// </summary>
public readonly record struct EffectStatusView(long Actor, string Id, Fix Seconds);

/// <summary>
/// A standing visual for someone, described by three axes:
/// <see cref="Family"/> (the effect that makes it), <see cref="Color"/>
/// (which element or status it is wearing) and <see cref="Size"/>.
/// </summary>
public readonly record struct EffectVisualView(long Id, string Family, string Color, Fix Size);

/// <summary>
/// One number and, beside it, the stat and scale that decide how it scales.
/// </summary>
public readonly record struct EffectNumber(Fix Fixed, string Stat, Fix Scale)
{
    /// <summary>
    /// A number that is what it is, before anything asks.
    /// </summary>
    public EffectNumber(Fix value) : this(value, "", (Fix)1)
    {
    }

    /// <summary>
    /// A number that scales with stat <paramref name="stat"/> at a scale of one.
    /// </summary>
    public EffectNumber(Fix value, string stat) : this(value, stat, (Fix)1)
    {
    }
}

/// <summary>
/// One node of a condition tree: a comparison over one number (see
/// <see cref="Compare"/>) against a <see cref="Value"/>, or (when the op is a
/// combinator) the trees it is over.
/// </summary>
public sealed record EffectCondition
{
    /// <summary>
    /// An unconditioned node: op <c>"always"</c>, compare <c>"eq"</c>, no key
    /// and no children.
    /// </summary>
    public EffectCondition()
    {
        // These are only defaults: an object initializer runs after this constructor and can
        // replace any of them, while Value keeps the default of Fix unless it is set.
        Op = "always";
        Key = "";
        Compare = "eq";
        // Children starts as an empty array, not null, so code walking the tree can iterate it
        // without a check. Record equality compares this array by reference, and a with-copy
        // shares the same array, so two trees holding equal operands in separate arrays are not
        // equal.
        Children = [];
    }

    /// <summary>
    /// The op name of this node, leaf or combinator alike.
    /// </summary>
    public string Op { get; init; }

    /// <summary>The stat or event number a comparison reads.</summary>
    public string Key { get; init; }

    /// <summary>How the number is compared with <see cref="Value"/>.</summary>
    public string Compare { get; init; }

    /// <summary>The threshold a comparison is made against.</summary>
    public Fix Value { get; init; }

    /// <summary>
    /// Operands of a combinator — nested trees the enclosing op is over. An
    /// empty array unless the creator passes operands.
    /// </summary>
    public EffectCondition[] Children { get; init; }
}

/// <summary>
/// One rule: on <see cref="Event"/>, if <see cref="Condition"/> holds, run every
/// action in <see cref="Actions"/> in order.
///
/// <para>
/// <see cref="Once"/> fires this rule a single time per actor.
/// </para>
/// </summary>
public sealed record EffectRule(EffectEvent Event, EffectCondition Condition, EffectAction[] Actions, Fix Threshold, bool Once);
