/*
 * Holds one actor's variables in an array seeded from a program's defaults, with names mapped to
 * indices by ordinal comparison. Reads and writes by name throw for any name the program did not
 * declare.
 */
using System;
using System.Linq;
namespace Protocol1401.Combat;
/// <summary>Actor-local variables read only from declared command inputs.</summary>
public sealed class ActorVariables
{
    public static readonly ActorVariables Empty=new(null);
    private readonly StableMap<string,int>_indices=new(StringComparer.Ordinal);
    private readonly VariableDeclaration[]_declarations;
    private readonly Fix[]_values;
    public ActorVariables(BehaviorProgram program){
        // Cloning the defaults keeps writes here out of the program's array, and a null program
        // yields no variables.
        _declarations=program?.Declarations??Array.Empty<VariableDeclaration>();_values=program==null?Array.Empty<Fix>():(Fix[])program.Defaults.Clone();
        for(int i=0;i<_declarations.Length;i++)_indices.Add(_declarations[i].Name,i);
    }
    public Fix this[int index]=>_values[index];
    /// <summary>
    /// An empty name returns the fallback, and any other unknown name throws instead of falling
    /// back.
    /// </summary>
    public Fix GetValueOrDefault(string name,Fix fallback)=>name.Length==0?fallback:
        (_indices.TryGetValue(name,out int i)?_values[i]:throw new CombatInputException("Undeclared actor variable: "+name,ResultCode.InvalidInput));
    public Fix GetValueOrDefault(string name)=>GetValueOrDefault(name,Fix.Zero);
    public void Set(string name,Fix value)
    {
        if(!_indices.TryGetValue(name,out int i))throw new CombatInputException("Undeclared actor variable: "+name,ResultCode.InvalidInput);
        var d=_declarations[i];if(!Fix.IsFinite(value)||value<d.Min||value>d.Max)throw new CombatInputException("Actor variable outside range: "+name,ResultCode.InvalidInput);
        // The range is checked first, and an increase-only variable then ignores values not above
        // the current one, e.g. stored 5, Set 3 keeps 5 without an error.
        if(!d.IncreaseOnly||value>_values[i])_values[i]=value;
    }
}
