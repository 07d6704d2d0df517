/*
 * Declares two value types: a named variable's default, bounds and IncreaseOnly flag, and an
 * operand that is either a constant or a variable index.
 */
using System.Collections.Immutable;

namespace Protocol1401.Combat;

public readonly record struct VariableDeclaration
{
    public string Name { get; init; }
    public Fix Default { get; init; }
    public Fix Min { get; init; }
    public Fix Max { get; init; }
    public bool IncreaseOnly { get; init; }

    public VariableDeclaration(string Name, Fix Default, Fix Min, Fix Max, bool IncreaseOnly)
    {
        this.Name = Name;
        this.Default = Default;
        this.Min = Min;
        this.Max = Max;
        this.IncreaseOnly = IncreaseOnly;
    }

    public void Deconstruct(out string Name, out Fix Default, out Fix Min, out Fix Max, out bool IncreaseOnly)
    {
        Name = this.Name;
        Default = this.Default;
        Min = this.Min;
        Max = this.Max;
        IncreaseOnly = this.IncreaseOnly;
    }
}

/// <summary>
/// A negative Variable, -1 by default, makes Read return Constant. Otherwise Read indexes the given
/// ActorVariables or array, so the index must be in range for it.
/// </summary>
public readonly record struct BehaviorValue(Fix Constant, int Variable = -1)
{
    public Fix Read(ActorVariables variables) => Variable < 0 ? Constant : variables[Variable];
    public Fix Read(Fix[] variables) => Variable < 0 ? Constant : variables[Variable];
}
