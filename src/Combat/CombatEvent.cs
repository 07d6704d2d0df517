namespace Protocol1401.Combat;

/// <summary>
/// One ordered combat event emitted during a simulation tick.
/// </summary>
public readonly record struct CombatEvent(
    long Tick,
    long Seq,
    EventKind Kind,
    long SourceId,
    long TargetId,
    long CommandSeq,
    int DefinitionId,
    V3d Position,
    Fix Amount,
    long Flags,
    long Revision,
    ResultCode ResultCode);
