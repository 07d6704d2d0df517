/*
 * Immutable snapshot pairing an actor with a target, carrying stack count, group ids, tick stamps,
 * interval scale and heading.
 */
namespace Protocol1401.Combat
{
    public readonly record struct TraitView(
        long ActorId,
        long TargetId,
        int Stacks,
        long LastGroupId,
        long LastContactTick,
        long Generation,
        long CurrentGroupId,
        long LastAttackTick,
        bool HasDriveHeading,
        Fix IntervalScale,
        V2d DriveHeading);
}
