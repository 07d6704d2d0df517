/*
 * Immutable value records carry combat input data, and an ArgumentException subtype tags rejected
 * input with a ResultCode.
 */
using System;

namespace Protocol1401.Combat;

public readonly record struct HearingView(long ObserverId, long SourceId, long HeardTick, long ExpiresTick,
    V3d Position, Fix Uncertainty);

public sealed record PatrolRoute(long ActorId, V3d[] Points);

public readonly record struct CameraView(long ActorId, long Revision, Fix Facing, Fix EyeHeight,
    Fix ConeRadians, Fix Range, Fix[] Distances);

public readonly record struct ActorPoseView(long ActorId, bool Turning, bool HasGoal,
    long CommandSeq, bool DirectControl, Fix DesiredFacing, V3d Muzzle);

public sealed class CombatInputException : ArgumentException
{
    public ResultCode Code { get; }

    /// <summary>
    /// Code defaults to ResultCode.InvalidInput when a caller passes only a message; the message
    /// itself goes to the ArgumentException base.
    /// </summary>
    public CombatInputException(string message, ResultCode code = ResultCode.InvalidInput) : base(message)
    {
        Code = code;
    }
}
