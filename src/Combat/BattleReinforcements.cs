namespace Protocol1401.Combat;

/// <summary>
/// One pending reinforcement wave as trigger bookkeeping sees it: the identity
/// of the request behind it, how many waves it has yet to produce, and how many
/// enemies it is still waiting to spawn.
///
/// <para>These are plain value copies. Nothing here owns a map node.</para>
/// </summary>
public readonly record struct BattleReinforcements(int Serial, int Waves, int Deferred);
