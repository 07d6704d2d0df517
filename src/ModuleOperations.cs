/*
 * Enums naming finish outcomes and the operations and phases of terrain, equipment and
 * interactions.
 */
using Protocol1401.Domain;namespace Protocol1401.Combat;public enum FinishKind{Success,Defeat,Cancel}
public enum TerrainOperation{Open,Break,Install,Remove}
/// <summary>
/// No member is 0, so default(EquipmentKind) names no kind.
/// </summary>
public enum EquipmentKind{Anchor=1,Rescue=2}
public enum EquipmentOperation{Start,Fold,Cancel}
public enum EquipmentPhase{Deploy,Anchored,Fold,Reel}
public enum InteractionOperation{Start,Cancel,Complete}
