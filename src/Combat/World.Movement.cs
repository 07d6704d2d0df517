/*
 * Runs squad movement for the combat world: choosing a selected ally and a squad mode, keeping
 * followers in slots around a leader, and finishing moves. It also sweeps actor bodies along
 * paths, pushes them clear of blocking peers, checks wall placements and traces shots, and answers
 * queued geometry requests. SetSquad releases the old formation, sets the selection and the mode,
 * and may start a new formation through BeginFormation. UpdateFormation then reassigns follower
 * goals each pass through FormationSlot. FormationSlot reads the scratch lists _formation and
 * _formationSlots, which UpdateFormation fills in order with the leader first. Body separation,
 * sweeps and shot traces share the actor spatial index and ActorShape's cached world shapes.
 */
namespace Protocol1401.Combat;

using Protocol1401;

public sealed partial class CombatWorld : System.IDisposable
{
    /// <summary>
    /// True when an actor has a movement order it should keep through squad changes. That is either
    /// an explicit progress-device assignment, or a player command (generation above zero) that has
    /// a goal, attacks a target that exists and is enabled, or is an interact. ReleaseFormation and
    /// SetSquad use it to avoid wiping those orders.
    /// </summary>
    private bool PlayerMovementPending(ActorState actor)
    {
        ProgressRules.Device progress;
        ActorState target;
        return (_progressAssignments.TryGetValue(actor.Id, out progress)
                && progress.ExplicitAssignment)
               || (actor.Issuer == CommandIssuer.Player
                   && actor.CommandGeneration > 0
                   && ((actor.HasGoal
                           || (actor.CommandKind == CommandKind.Attack
                               && TryActor(actor.DirectTargetId, out target)
                               && target.Enabled))
                       || actor.CommandKind == CommandKind.Interact));
    }

    /// <summary>
    /// Non-player actors always move on their own. Player actors do so only in Auto mode, and never
    /// the selected one.
    /// </summary>
    private bool AutonomousMovement(ActorState actor)
        => actor.Team != Team.Allies
           || (_movementMode == SquadMovementMode.Auto && actor.Id != _selectedActorId);

    /// <summary>
    /// Takes every ally out of its move group. Allies with a pending player movement keep their
    /// goal and route. Others lose the goal, their navigation request and their route, so they do
    /// not keep heading to an old formation slot.
    /// </summary>
    private void ReleaseFormation()
    {
        foreach (var actor in _actors)
        {
            if (actor.Team != Team.Allies || actor.MoveGroup == 0)
                continue;
            actor.MoveGroup = 0;
            actor.GroupArrived = false;
            if (PlayerMovementPending(actor))
                continue;
            actor.HasGoal = false;
            CancelNavigation(actor.Id);
            actor.Route = System.Array.Empty<V3d>();
            actor.RouteCursor = 0;
        }
    }

    /// <summary>
    /// Flags selects the squad mode, and only 0 to 2 pass. TargetId 0 means no selected actor. Any
    /// other id must be an enabled ally, or the input is rejected before any state changes.
    /// </summary>
    private ResultCode SetSquad(Command command)
    {
        if ((uint)command.Flags > 2)
            return ResultCode.InvalidInput;
        ActorState selected = null;
        if (command.TargetId != 0
            && (!TryActor(command.TargetId, out selected)
                || selected.Team != Team.Allies
                || !selected.Enabled))
            return ResultCode.InvalidInput;
        var mode = (SquadMovementMode)command.Flags;
        // Repeating the current selection and mode is a no-op, so the formation is not torn down
        // and rebuilt.
        if (_selectedActorId == command.TargetId && _movementMode == mode)
            return ResultCode.Ok;
        ReleaseFormation();
        _selectedActorId = command.TargetId;
        _movementMode = mode;
        // Only Follow mode has a formation leader, and it is the selected actor; with no selection
        // the leader id stays 0.
        _formationLeaderId = mode == SquadMovementMode.Follow ? _selectedActorId : 0;
        foreach (var actor in _actors)
        {
            if (actor.Team != Team.Allies)
                continue;
            actor.DirectControl = actor.Id == _selectedActorId;
            // Allies with no pending player order are stopped with an AI Stop when they may no
            // longer move on their own, or when they hold a Move that came from the previous mode.
            // Their progress device is cancelled first.
            if (!PlayerMovementPending(actor)
                && (!AutonomousMovement(actor) || actor.CommandKind == CommandKind.Move))
            {
                CancelProgress(actor.Id);
                SetCommand(actor, new() { Kind = CommandKind.Stop, ActorId = actor.Id, Payload = new() { Issuer = CommandIssuer.Ai } }, CommandGoalSpace.GroundDestination);
            }
            if (_behaviors.TryGetValue(actor.Id, out var behavior))
                behavior.NextTick = _tick;
            _progressCandidates.Remove(actor.Id);
        }
        // Starts the formation from the leader's present command kind and goal. The seq travels in
        // the command so BeginFormation can derive the group id.
        if (_formationLeaderId != 0 && selected is not null)
            BeginFormation(selected, new() { Kind = selected.CommandKind, Seq = command.Seq, Payload = new() { Goal = selected.Goal } });
        return ResultCode.Ok;
    }

    /// <summary>
    /// Marks the leader's move group, gives followers offsets if the goal is close to the team,
    /// stops every follower and puts them into the group. Clearing HasGroupCenter makes the next
    /// UpdateFormation compute a fresh slot for each follower.
    /// </summary>
    private void BeginFormation(ActorState leader, Command command)
    {
        CaptureFormation(leader.Id);
        // The group id is the command seq when one is given, otherwise the negated command
        // generation; with seq 0 and generation 5 the group is -5.
        leader.MoveGroup = command.Seq != 0 ? command.Seq : -leader.CommandGeneration;
        V2d center = default;
        int count = 0;
        Fix spread = 0;
        foreach (var actor in _actors)
            if (actor.Team == leader.Team && actor.Enabled)
            {
                center += actor.Position.XZ;
                ++count;
            }
        // Averages the positions of the team's enabled actors. The Max(1, count) guard avoids
        // dividing by zero when none are enabled.
        center *= Fix.One / (Fix)FixMath.Max(1, count);
        foreach (var actor in _actors)
            if (actor.Team == leader.Team && actor.Enabled)
                spread = FixMath.Max(spread, (actor.Position.XZ - center).Length);
        // The team clumps only for a Move whose goal lies within the larger of the clump distance
        // and the team's spread. A goal inside the group's own footprint therefore packs followers
        // around the leader rather than moving the group as a whole.
        bool clump = command.Kind == CommandKind.Move
            && (command.Payload.Goal.XZ - center).Length <= FixMath.Max(_formationClumpDistance, spread);
        int follower = 0;
        foreach (var actor in _actors)
        {
            if (!FollowingLeader(actor))
                continue;
            CancelProgress(actor.Id);
            // Clumped followers get offsets on a spiral: the angle steps by a fixed amount per
            // follower and the distance grows with the square root of the index. For example, the
            // fourth follower sits at twice the base gap. Followers that do not clump keep their
            // previous FormationOffset.
            if (clump)
            {
                ++follower;
                var gap = _movementProfiles[actor.MoveProfileId].Radius
                          + _movementProfiles[leader.MoveProfileId].Radius + _formationClump;
                var angle = (Fix)follower * new Fix(157284L);
                var distance = gap * FixMath.Sqrt((Fix)follower);
                actor.FormationOffset = new(FixMath.Cos(angle) * distance, FixMath.Sin(angle) * distance);
            }
            SetCommand(actor, new() { Kind = CommandKind.Stop, ActorId = actor.Id,
                Payload = new() { Issuer = CommandIssuer.Ai } }, CommandGoalSpace.GroundDestination);
            actor.MoveGroup = leader.MoveGroup;
            actor.HasGroupCenter = false;
        }
    }

    /// <summary>
    /// Runs each tick. If the leader is gone or disabled, the formation is released once; zeroing
    /// the leader id stops the release from repeating. Otherwise, in Follow mode only, it picks a
    /// slot for each follower around the leader's goal, or around the leader's position when the
    /// leader is not moving.
    /// </summary>
    private void UpdateFormation()
    {
        if (!TryActor(_formationLeaderId, out var leader) || !leader.Enabled)
        {
            if (_formationLeaderId != 0)
            {
                ReleaseFormation();
                _formationLeaderId = 0;
            }
            return;
        }
        if (_movementMode != SquadMovementMode.Follow)
            return;
        // _formation and _formationSlots hold the slots claimed so far in this pass. FormationSlot
        // reads them to keep followers apart and to stay within radius of entry 0, the leader's
        // target. They are cleared again at the end so no stale slots carry into other callers.
        _formation.Clear();
        _formationSlots.Clear();
        var leaderGoal = leader.CommandKind == CommandKind.Move ? leader.Goal : leader.Position;
        _formation.Add(leader);
        _formationSlots.Add(leaderGoal);
        foreach (var actor in _actors)
        {
            if (!FollowingLeader(actor) || CombatMovementHeld(actor))
                continue;
            // A follower found in another group is stopped and moved into the leader's group. Its
            // group center is cleared so a new slot is computed below.
            if (actor.MoveGroup != leader.MoveGroup)
            {
                SetCommand(actor, new() { Kind = CommandKind.Stop, ActorId = actor.Id,
                    Payload = new() { Issuer = CommandIssuer.Ai } }, CommandGoalSpace.GroundDestination);
                actor.MoveGroup = leader.MoveGroup;
                actor.HasGroupCenter = false;
            }
            // The squared drift between the leader goal this follower last used and the current
            // one; with no recorded center it counts as infinite.
            var displacement = actor.HasGroupCenter
                ? (actor.GroupCenter.XZ - leaderGoal.XZ).LengthSquared : Fix.MaxValue;
            // If the leader's goal has barely moved, the follower keeps its current goal as its
            // slot. Once the leader has no goal this needs a near-exact match. The rule stops
            // followers from re-pathing on small jitter.
            if (displacement < new Fix(4096L) && (leader.HasGoal || displacement < new Fix(1L)))
            {
                _formation.Add(actor);
                _formationSlots.Add(actor.Goal);
                continue;
            }

            var desiredOffset = actor.FormationOffset;
            var desired = leaderGoal + new V3d(desiredOffset.X, 0, desiredOffset.Z);
            // When no slot near the desired point is found, the follower's own position is used,
            // which in effect holds it in place.
            if (!FormationSlot(actor, desired, out var slot))
                slot = actor.Position;
            // Only a slot that differs from the current goal by more than the squared threshold
            // resets the goal and discards navigation and route. Smaller changes keep the existing
            // path.
            if ((slot.XZ - actor.Goal.XZ).LengthSquared > new Fix(4096L))
            {
                actor.Goal = slot;
                actor.GroupArrived = false;
                CancelNavigation(actor.Id);
                actor.Route = System.Array.Empty<V3d>();
                actor.RouteCursor = 0;
            }
            actor.GroupCenter = leaderGoal;
            actor.HasGroupCenter = true;
            actor.GoalRange = new Fix(16384L);
            _formation.Add(actor);
            _formationSlots.Add(slot);
        }
        _formation.Clear();
        _formationSlots.Clear();
    }

    /// <summary>
    /// Searches square rings of grid cells around the desired point, from ring 0 (one cell) to ring
    /// 12, and returns the first cell that passes every test. Ring r has 8r perimeter cells, so up
    /// to 625 candidates are tried. The scan runs in ring, z, then x order, which makes the result
    /// deterministic.
    /// </summary>
    private bool FormationSlot(ActorState actor, V3d desired, out V3d slot)
    {
        var profile = NavigationProfile(actor);
        // Snaps the desired point to the same grid whose step is used for the ring offsets below.
        var center = new V2d(FixMath.Round(desired.X * 2) * new Fix(32768L),
            FixMath.Round(desired.Z * 2) * new Fix(32768L));
        for (int ring = 0; ring <= 12; ++ring)
            for (int z = -ring; z <= ring; ++z)
                for (int x = -ring; x <= ring; ++x)
                {
                    // Skips interior cells so each ring visits only its perimeter; inner cells
                    // were already tried in smaller rings.
                    if (ring != 0 && FixMath.Abs(x) != ring && FixMath.Abs(z) != ring)
                        continue;
                    var candidate = _geometry.MovementDestination(new(
                        center.X + x * new Fix(32768L), desired.Y,
                        center.Z + z * new Fix(32768L)), profile);
                    if ((actor.Flags & ActorFlags.Airborne) != 0)
                    {
                        // Airborne actors take a height of terrain plus profile altitude when they
                        // follow terrain, and otherwise keep their current height.
                        candidate = candidate with { Y = profile.TerrainFollow
                            ? _geometry.HeightAt(candidate.XZ) + profile.Altitude
                            : actor.Position.Y };
                    }
                    // Rejects candidates too far from the leader's target, entry 0, using the
                    // larger of the formation radius and the actor's diameter.
                    if (_formationSlots.Count > 0 && (candidate.XZ - _formationSlots[0].XZ).Length > FixMath.Max(_formationRadius, profile.Radius * 2))
                        continue;
                    if (!_geometry.PointOpen(candidate, profile, (actor.Flags & ActorFlags.Airborne) != 0)
                        || _geometry.Reach(actor.Position, candidate, actor.MoveProfileId) != ResultCode.Ok)
                        continue;
                    // Rejects a candidate that overlaps a slot already claimed in this pass. The
                    // test compares squared distance to the summed radii plus clearance, which
                    // avoids a square root.
                    bool occupied = false;
                    for (int i = 0; i < _formationSlots.Count; ++i)
                    {
                        var gap = profile.Radius + _movementProfiles[_formation[i].MoveProfileId].Radius
                                  + _formationClearance;
                        if ((candidate.XZ - _formationSlots[i].XZ).LengthSquared < gap * gap)
                            { occupied = true; break; }
                    }
                    if (!occupied)
                    {
                        slot = candidate;
                        return true;
                    }
                }
        slot = default;
        return false;
    }

    /// <summary>
    /// Lets an actor count as arrived by touching a living member of its own move group that has
    /// already arrived. The actor must be within the two radii plus a margin of its own goal, with
    /// a clear straight line to it. This lets arrival chain through a packed group. Actors with no
    /// group never qualify.
    /// </summary>
    private bool ArrivedGroupContact(ActorState actor, long contactId)
    {
        if (actor.MoveGroup == 0
            || !TryActor(contactId, out var other)
            || !other.Alive
            || other.MoveGroup != actor.MoveGroup
            || !other.GroupArrived)
            return false;
        var gap = _movementProfiles[actor.MoveProfileId].Radius
                  + _movementProfiles[other.MoveProfileId].Radius + new Fix(32768L);
        return (actor.Position.XZ - actor.Goal.XZ).Length <= gap
               && _geometry.StraightOpen(actor.Position, actor.Goal,
                   NavigationProfile(actor),
                   (actor.Flags & ActorFlags.Airborne) != 0, actor.SupportId);
    }

    /// <summary>
    /// Ends an actor's current move. An autonomous ally's Move becomes an AI Stop so it is not
    /// resumed. The goal and route are cleared, and the revisions are bumped so observers see the
    /// change. A landing actor loses its Airborne flag, and a CommandResult event reports Ok for
    /// the command's seq.
    /// </summary>
    private void CompleteMovement(ActorState actor)
    {
        if (actor.Team == Team.Allies
            && AutonomousMovement(actor)
            && actor.CommandKind == CommandKind.Move)
        {
            actor.CommandKind = CommandKind.Stop;
            actor.Issuer = CommandIssuer.Ai;
        }
        actor.HasGoal = false;
        // Group members mark themselves arrived so ArrivedGroupContact can let others stop against
        // them.
        actor.GroupArrived = actor.MoveGroup != 0;
        actor.ChangingAltitude = false;
        ++actor.CommandRevision;
        ++actor.Revision;
        CancelNavigation(actor.Id);
        actor.Route = System.Array.Empty<V3d>();
        actor.RouteCursor = 0;
        if (actor.Landing)
        {
            actor.Landing = false;
            SetFlags(actor, actor.Flags & ~ActorFlags.Airborne);
        }
        Emit(EventKind.CommandResult, actor.Id, 0, actor.CommandSeq, -1,
            actor.Position, 0, 0, 0, ResultCode.Ok);
    }

    /// <summary>
    /// Synchronous wall check. An uninitialized world throws, while a stale epoch or a finished
    /// world returns a code before any geometry is checked.
    /// </summary>
    public ResultCode PreviewWallPlacement(long worldEpoch, long actorId,
        TerrainBody wall, Fix range)
    {
        EnsureIdle();
        if (!_initialized)
            throw new CombatInputException("World is not initialized", ResultCode.InvalidInput);
        if (worldEpoch != _epoch)
            return ResultCode.StaleEpoch;
        if (_finished)
            return ResultCode.Cancelled;
        return WallPlacementCode(actorId, wall, range);
    }

    /// <summary>
    /// Returns the first failing code in this order: bad input, missing or dead actor, static wall
    /// geometry, range, then overlap with a blocking actor. actorId 0 skips the actor and range
    /// checks.
    /// </summary>
    private ResultCode WallPlacementCode(long actorId, TerrainBody wall, Fix range)
    {
        if (wall is null
            || wall.Shape is null
            || actorId < 0
            || !Numeric.Finite(range)
            || range < 0)
            return ResultCode.InvalidInput;
        ActorState actor = null;
        if (actorId != 0)
        {
            if (!TryActor(actorId, out actor))
                return ResultCode.MissingActor;
            if (!actor.Alive)
                return ResultCode.Dead;
        }
        ResultCode geometry;
        try
        {
            geometry = _geometry.WallPlacement(wall);
        }
        catch (CombatInputException)
        {
            return ResultCode.InvalidInput;
        }
        if (geometry != ResultCode.Ok)
            return geometry;
        if (actor is not null)
        {
            var centerDistance = (wall.Shape.Center - actor.Position.XZ).Length;
            var endDistance = (wall.Shape.End - actor.Position.XZ).Length;
            // Range covers the farther of the shape's center and end points plus its radius, so
            // the whole wall must lie within reach.
            if (FixMath.Max(centerDistance, endDistance) + wall.Shape.Radius > range)
                return ResultCode.OutOfRange;
        }
        foreach (var other in QueryActors(CombatGeometry.ShapeBounds(wall.Shape)))
        {
            if ((other.Flags & ActorFlags.BlocksMovement) == 0)
                continue;
            var shape = ActorShape(other);
            // Actors with a body shape are tested by shape overlap. Others count as overlapping
            // when the wall's signed distance to their position is below their movement radius,
            // less a one-unit tolerance so exact contact does not block.
            bool overlap = shape is not null
                ? CombatGeometry.WallOverlapsShape(wall.Shape, shape, false)
                : FixedGeometry.SignedDistance(wall.Shape, other.Position.XZ)
                  < _movementProfiles[other.MoveProfileId].Radius - new Fix(1L);
            if (overlap)
                return ResultCode.Blocked;
        }
        return ResultCode.Ok;
    }

    /// <summary>
    /// Returns the actor's body shape in world space, or null when the definition has none. The
    /// result is cached on the actor and rebuilt only when PoseRevision changes. The same instance
    /// is updated in place, so a shape returned earlier changes after the next pose change.
    /// </summary>
    private ShapeDefinition ActorShape(ActorState actor)
    {
        var local = _definitions.Actors[actor.DefinitionId].Body;
        if (local is null)
            return null;
        if (actor.WorldShapeRevision == actor.PoseRevision && actor.WorldShape is not null)
            return actor.WorldShape;
        // The world copy is made once; the vertex array is cloned because a record with-copy would
        // otherwise share and overwrite the definition's vertices.
        var world = actor.WorldShape ??= CopyActorShape(local);
        world.Center = actor.Position.XZ + Numeric.Rotate(local.Center, actor.Facing);
        world.End = actor.Position.XZ + Numeric.Rotate(local.End, actor.Facing);
        world.RotationPhase = local.RotationPhase + actor.FacingPhase;
        world.BaseHeight = actor.Position.Y + local.BaseHeight;
        if (local.Kind == ShapeKind.Convex)
        {
            for (int i = 0; i < local.Vertices.Length; ++i)
                world.Vertices[i] = actor.Position.XZ + Numeric.Rotate(local.Vertices[i], actor.Facing);
        }
        actor.WorldShapeRevision = actor.PoseRevision;
        return world;
    }

    private static ShapeDefinition CopyActorShape(ShapeDefinition local)
        => local with { Vertices = (V2d[])local.Vertices.Clone() };

    /// <summary>
    /// Bounds from the body shape when there is one. Otherwise the capsule axis endpoints and the
    /// position are combined and grown by the profile radius.
    /// </summary>
    internal Bounds2d ActorBounds(ActorState actor)
    {
        var shape = ActorShape(actor);
        if (shape is not null)
            return CombatGeometry.ShapeBounds(shape);
        var profile = _movementProfiles[actor.MoveProfileId];
        CombatGeometry.CapsuleAxis(actor.Position, actor.SurfaceUp, profile,
            out var a, out var b);
        var localAxis = Bounds2d.Segment(a.XZ, b.XZ);
        var position = actor.Position.XZ;
        return new Bounds2d(
            FixMath.Min(position.X, localAxis.MinX),
            FixMath.Min(position.Z, localAxis.MinZ),
            FixMath.Max(position.X, localAxis.MaxX),
            FixMath.Max(position.Z, localAxis.MaxZ)).Grow(profile.Radius);
    }

    /// <summary>
    /// Returns living actors, unless aliveOnly is false, from the spatial index in area whose team
    /// bit is set in teams. Both buffers are rented at the index size, so the query cannot overflow
    /// them. The returned lease owns the actor buffer, which goes back to the pool here only if an
    /// exception is thrown. The id buffer is always returned.
    /// </summary>
    internal QueryLease<ActorState> QueryActors(Bounds2d area, TeamMask teams = TeamMask.All,
        bool aliveOnly = true)
    {
        var ids = _actorQueryIds.Rent(FixMath.Max(1, _actorIndex.Count));
        var buffer = _actorQueryBuffers.Rent(FixMath.Max(1, _actorIndex.Count));
        int count = 0;
        try
        {
            int found = _actorIndex.Query(area, ids);
            for (int i = 0; i < found; ++i)
            {
                var actor = _byId[ids[i]];
                if ((!aliveOnly || actor.Alive) && (((int)teams & (1 << (int)actor.Team)) != 0))
                    buffer[count++] = actor;
            }
            return new(buffer, count, _actorQueryBuffers);
        }
        catch
        {
            _actorQueryBuffers.Return(buffer, true);
            throw;
        }
        finally
        {
            _actorQueryIds.Return(ids);
        }
    }

        /// <summary>
        /// Moves a body from from toward to in steps, projecting each step onto terrain and, when
        /// dynamicBodies is set, separating it from other bodies. The result's fraction is the
        /// share of steps completed before something diverted the body. For example, with 4 steps
        /// and a block on step 3 the fraction is 2/4 and the position is where step 2 ended.
        /// </summary>
        internal SweepResult SweepBody(ActorState actor, V3d from, V3d to,
            bool dynamicBodies = true, long excludeActorId = 0)
    {
        var profile = _movementProfiles[actor.MoveProfileId];
        bool airborne = (actor.Flags & ActorFlags.Airborne) != 0;
        // A near-zero move only checks whether from is open and whether separation would push the
        // body off it.
        if ((to - from).LengthSquared < new Fix(1L))
        {
            bool pointOpen = _geometry.PointOpen(from, profile, airborne);
            if (pointOpen && dynamicBodies)
                pointOpen = (SeparateBodies(actor, from, from, excludeActorId) - from).LengthSquared < new Fix(1L);
            return new(pointOpen, pointOpen ? 1 : 0, from, actor.SurfaceUp, 0);
        }

        var current = from;
        var step = new Fix(1638L);
        // Step length is the larger of a fixed minimum and a share of the body radius, so wide
        // bodies take fewer steps. There is at least one step.
        int steps = FixMath.Max(1, (int)FixMath.Ceiling((to - from).Length / FixMath.Max(step, profile.Radius * new Fix(32768L))));
        for (int i = 1; i <= steps; ++i)
        {
            var candidate = from + (to - from) * ((Fix)i / steps);
            var projected = _geometry.ProjectTerrain(current, candidate, profile, airborne, actor.SupportId);
            if ((projected - candidate).LengthSquared > new Fix(1L))
                return new(false, (Fix)(i - 1) / steps, current, actor.SurfaceUp, 0);
            long contactId = 0;
            if (dynamicBodies)
                projected = SeparateBodies(actor, current, projected, excludeActorId,
                    out contactId);
            if ((projected - candidate).LengthSquared > new Fix(1L))
                return new(false, (Fix)(i - 1) / steps, current, actor.SurfaceUp,
                    contactId);
            current = projected;
        }
        return new(true, 1, current, actor.SurfaceUp, 0);
    }

    private V3d SeparateBodies(ActorState actor, V3d from, V3d desired,
        long excludeId = 0)
        => SeparateBodies(actor, from, desired, excludeId, out _);

    /// <summary>
    /// True when a blocking, living peer that overlaps vertically is near both the waypoint and the
    /// actor's current position. A peer near only the waypoint does not count. Up to 256 ids go on
    /// the stack, and larger indexes rent a pooled array.
    /// </summary>
    private bool PeerBlocksWaypoint(ActorState actor, V3d waypoint,
        MovementProfile profile)
    {
        long[] rented = null;
        System.Span<long> ids = _actorIndex.Count <= 256
            ? stackalloc long[_actorIndex.Count]
            : rented = _actorQueryIds.Rent(_actorIndex.Count);
        try
        {
            int found = _actorIndex.Query(new Bounds2d(waypoint.X, waypoint.Z,
                waypoint.X, waypoint.Z).Grow(profile.Radius), ids);
            for (int i = 0; i < found; ++i)
            {
                if (ids[i] == actor.Id
                    || !TryActor(ids[i], out var other)
                    || !other.Alive
                    || (other.Flags & ActorFlags.BlocksMovement) == 0)
                    continue;
                var otherProfile = _movementProfiles[other.MoveProfileId];
                // Peers whose height difference is at least the scaled sum of both heights are on
                // another level and are ignored.
                if (FixMath.Abs(other.Position.Y - actor.Position.Y)
                    >= (otherProfile.Height + profile.Height) * new Fix(32768L))
                    continue;
                var shape = ActorShape(other);
                var proximity = profile.Radius + otherProfile.Radius + new Fix(655L);
                bool blocked = shape is null
                    ? (waypoint.XZ - other.Position.XZ).Length <= proximity
                      && (actor.Position.XZ - other.Position.XZ).Length <= proximity
                    : FixedGeometry.SignedDistance(shape, waypoint.XZ) <= profile.Radius
                      && FixedGeometry.SignedDistance(shape, actor.Position.XZ)
                         <= profile.Radius + new Fix(655L);
                if (blocked) return true;
            }
            return false;
        }
        finally
        {
            if (rented is not null) _actorQueryIds.Return(rented);
        }
    }

    /// <summary>
    /// Moves desired out of overlapping blocking peers and returns the adjusted point. contactId is
    /// the first peer that overlapped. Two passes are made because a push out of one peer can
    /// create an overlap with another.
    /// </summary>
    private V3d SeparateBodies(ActorState actor, V3d from, V3d desired,
        long excludeId, out long contactId)
    {
        contactId = 0;
        var profile = _movementProfiles[actor.MoveProfileId];
        var result = desired;
        long[] rented = null;
        System.Span<long> ids = _actorIndex.Count <= 256
            ? stackalloc long[_actorIndex.Count]
            : rented = _actorQueryIds.Rent(_actorIndex.Count);
        try
        {
            for (int iteration = 0; iteration < 2; ++iteration)
            {
                int found = _actorIndex.Query(new Bounds2d(result.X, result.Z,
                    result.X, result.Z).Grow(profile.Radius), ids);
                for (int foundIndex = 0; foundIndex < found; ++foundIndex)
                {
                    if (ids[foundIndex] == actor.Id || ids[foundIndex] == excludeId
                        || !TryActor(ids[foundIndex], out var other)
                        || !other.Alive
                        || (other.Flags & ActorFlags.BlocksMovement) == 0)
                        continue;
                    var otherProfile = _movementProfiles[other.MoveProfileId];
                    if (FixMath.Abs(other.Position.Y - result.Y)
                        >= (otherProfile.Height + profile.Height) * new Fix(32768L))
                        continue;
                    var shape = ActorShape(other);
                    bool circle = shape is null || shape.Kind == ShapeKind.Circle;
                    var otherCenter = shape?.Center ?? other.Position.XZ;
                    var otherRadius = shape?.Radius ?? otherProfile.Radius;
                    var delta = result.XZ - otherCenter;
                    var distance = delta.Length;
                    var overlap = profile.Radius + otherRadius - distance;
                    // For non-circle shapes, overlap and push direction come from the signed
                    // distance and the shape's normal rather than from center distance.
                    if (!circle)
                    {
                        overlap = profile.Radius - FixedGeometry.SignedDistance(shape, result.XZ);
                        delta = CombatGeometry.ShapeNormal(shape, result).XZ;
                        distance = delta.Length;
                    }
                    if (overlap <= 0) continue;
                    if (contactId == 0)
                        contactId = other.Id;
                    // When the point sits at the peer's center, the push direction falls back to
                    // the start point. If that is also at the center, a fixed axis chosen by id
                    // order is used, so two stacked actors split in opposite directions.
                    if (distance < new Fix(1L))
                    {
                        delta = from.XZ - otherCenter;
                        distance = delta.Length;
                    }
                    if (distance < new Fix(1L))
                    {
                        delta = new(actor.Id < other.Id ? -1 : 1, 0);
                        distance = 1;
                    }

                    var motion = desired.XZ - from.XZ;
                    // When a circle peer is being moved into, the body slides around it instead of
                    // being pushed back. The motion is projected onto the tangent and keeps its
                    // original length. A nearly head-on move uses the perpendicular.
                    if (circle && motion.LengthSquared > new Fix(1L) && motion.Dot(delta) < 0)
                    {
                        var inward = delta * (1 / distance);
                        var tangential = motion - inward * motion.Dot(inward);
                        if (tangential.LengthSquared < motion.LengthSquared * new Fix(655L))
                            tangential = new(-inward.Z, inward.X);
                        tangential *= motion.Length / FixMath.Max(tangential.Length, new Fix(1L));
                        var safe = profile.Radius + otherRadius + new Fix(13L);
                        var slid = ProjectPeerTangent(actor, from, result,
                            tangential, otherCenter, safe, profile);
                        var slidDistance = (slid.XZ - otherCenter).LengthSquared;
                        // If the slide still ends inside the safe radius, the opposite tangent is
                        // tried and kept only if it ends farther from the peer.
                        if (slidDistance < safe * safe - new Fix(1L))
                        {
                            var alternate = ProjectPeerTangent(actor, from, result,
                                tangential * -1, otherCenter, safe, profile);
                            if ((alternate.XZ - otherCenter).LengthSquared > slidDistance + new Fix(1L))
                                slid = alternate;
                        }
                        result = slid;
                    }
                    else
                    {
                        // Otherwise the point is pushed straight out by the overlap plus a small
                        // margin and then re-projected onto terrain.
                        var push = delta * ((overlap + new Fix(13L)) / distance);
                        result += new V3d(push.X, 0, push.Z);
                        result = _geometry.ProjectTerrain(from, result, profile,
                            (actor.Flags & ActorFlags.Airborne) != 0, actor.SupportId);
                    }
                }
            }
        }
        finally
        {
            if (rented is not null) _actorQueryIds.Return(rented);
        }
        return result;
    }

    /// <summary>
    /// Slides from from along the tangent, projects the point outside the peer's circle when it
    /// ends inside, and re-projects it onto terrain using at's height.
    /// </summary>
    private V3d ProjectPeerTangent(ActorState actor, V3d from, V3d at,
        V2d tangent, V2d peer, Fix radius, MovementProfile profile)
    {
        var slidXZ = from.XZ + tangent;
        var delta = slidXZ - peer;
        var distance = delta.Length;
        if (distance < radius && distance > new Fix(1L))
            slidXZ = FixedGeometry.ProjectOutsideCircle(peer, slidXZ, radius);
        return _geometry.ProjectTerrain(from, at with { X = slidXZ.X, Z = slidXZ.Z },
            profile, (actor.Flags & ActorFlags.Airborne) != 0, actor.SupportId);
    }

    /// <summary>
    /// Starts with the static-geometry hit and replaces it with any closer hit on a targetable
    /// actor. Actors with a body shape are swept against it, and others against their capsule
    /// widened by the shot radius. An equal-fraction hit on a capsule goes to the lower actor id,
    /// which keeps results deterministic.
    /// </summary>
    internal ShotTrace TraceShot(V3d from, V3d to, Fix radius = default,
        long ignoreActorId = 0, TeamMask teams = TeamMask.All,
        System.Collections.Generic.ISet<long> excludedActors = null)
    {
        var best = _geometry.TraceShot(from, to, radius);
        // The query bounds are widened by torso height so actors whose body rises above the line
        // are found.
        foreach (var actor in QueryActors(CombatGeometry.ShapeQueryBounds(from, to,
            radius + CombatAbi.TorsoHeight), teams))
        {
            if (actor.Id == ignoreActorId
                || excludedActors is not null && excludedActors.Contains(actor.Id)
                || (actor.Flags & ActorFlags.Targetable) == 0)
                continue;
            var shape = ActorShape(actor);
            if (shape is not null)
            {
                var fraction = CombatGeometry.SweepShape(from, to, shape, radius);
                if (fraction < best.Fraction)
                    best = new(true, fraction, Numeric.Lerp(from, to, fraction),
                        CombatGeometry.ShapeNormal(shape, Numeric.Lerp(from, to, fraction)), actor.Id, 0);
                continue;
            }
            var profile = _movementProfiles[actor.MoveProfileId];
            CombatGeometry.CapsuleAxis(actor.Position, actor.SurfaceUp, profile, out var start, out var end);
            var hitFraction = CombatGeometry.SweepAxis(from, to, start, end, radius + profile.Radius);
            if (hitFraction < best.Fraction || (best.EntityId != 0 && hitFraction == best.Fraction && actor.Id < best.EntityId))
                best = new(true, hitFraction, Numeric.Lerp(from, to, hitFraction), V3d.Up, actor.Id, 0);
        }
        return best;
    }

    internal ShotTrace TraceShot(V3d from, V3d to) => TraceShot(from, to, 0, 0, TeamMask.All, null);
    internal ShotTrace TraceShot(V3d from, V3d to, Fix radius) => TraceShot(from, to, radius, 0, TeamMask.All, null);
    internal ShotTrace TraceShot(V3d from, V3d to, Fix radius, long ignoreActorId) => TraceShot(from, to, radius, ignoreActorId, TeamMask.All, null);
    internal ShotTrace TraceShot(V3d from, V3d to, Fix radius, long ignoreActorId, TeamMask teams) => TraceShot(from, to, radius, ignoreActorId, teams, null);

    /// <summary>
    /// Ground-relative points are resolved first. Observe requests need both actors to exist.
    /// MovePreview with an existing actor sweeps a body from Points[0] to Points[1]. Anything else,
    /// including a MovePreview whose actor is missing, goes to static geometry.
    /// </summary>
    private GeometryResult EvaluateGeometry(GeometryRequest request)
    {
        request = _geometry.ResolveGroundPoints(request);
        if (request.Kind == GeometryKind.Observe)
        {
            if (!TryActor(request.ActorId, out var observer) || !TryActor(request.TargetId, out var target))
                return new(request.RequestId, ResultCode.MissingActor, false, default, []);
            bool ok = CanObserve(observer, target);
            return new(request.RequestId, ok ? ResultCode.Ok : ResultCode.Blocked, ok, target.Position, []);
        }
        if (request.Kind == GeometryKind.MovePreview && TryActor(request.ActorId, out var actor))
        {
            var sweep = SweepBody(actor, request.Points[0], request.Points[1]);
            return new(request.RequestId, sweep.Open ? ResultCode.Ok : ResultCode.Blocked,
                sweep.Open, sweep.Position, [request.Points[0], sweep.Position]);
        }
        return _geometry.EvaluateStaticGeometry(request);
    }

    /// <summary>
    /// Queued previews are checked later in ProcessGeometry, so epoch and finish state are judged
    /// at that time rather than on enqueue.
    /// </summary>
    public void QueueWallPreview(long id, long epoch, long actor,
        TerrainBody wall, Fix range)
        => _wallPreviews.Add((id, epoch, actor, wall, range));

    /// <summary>
    /// Answers queued wall previews first, then each request in input order. Cancel requests
    /// produce no result.
    /// </summary>
    private void ProcessGeometry(TickInput input)
    {
        foreach (var (id, epoch, actor, wall, range) in _wallPreviews)
        {
            var code = epoch != _epoch ? ResultCode.StaleEpoch
                : _finished ? ResultCode.Cancelled
                : WallPlacementCode(actor, wall, range);
            _geometryResults.Add(new(id, code, code == ResultCode.Ok,
                default, []));
        }
        _wallPreviews.Clear();
        foreach (var request in input.GeometryRequests)
        {
            if (request.Kind == GeometryKind.Cancel)
                continue;
            if (request.Kind != GeometryKind.Reach)
            {
                _geometryResults.Add(EvaluateGeometry(request));
                continue;
            }
            // Reach is cancelled after a finish other than Success, or when the given actor is disabled
            // or the given target is dead.
            var code = _finished && _finishKind != FinishKind.Success
                  || (request.ActorId != 0
                      && (!TryActor(request.ActorId, out var reachActor) || !reachActor.Enabled))
                  || request.TargetId != 0
                      && (!TryActor(request.TargetId, out var reachTarget)
                          || !reachTarget.Alive)
                ? ResultCode.Cancelled
                : _geometry.Reach(request.Points[0], request.Points[1],
                    request.ProfileId, request.GroundRelativePoints);
            // A successful reach reports its destination, and any other code reports its start
            // point, given in ground terms when the request used ground-relative points.
            var point = code == ResultCode.Ok ? request.Points[1] : request.Points[0];
            if (request.GroundRelativePoints)
                point = _geometry.GroundPosition(point);
            _geometryResults.Add(new(request.RequestId, code, code == ResultCode.Ok, point, []));
        }
    }

    /// <summary>
    /// A negative CommandMoveSpeed means no override, so the default speed is used; the override
    /// applies only to Move commands.
    /// </summary>
    private static Fix CommandMoveSpeed(ActorState actor, Fix defaultSpeed)
        => actor.CommandKind == CommandKind.Move
           && actor.CommandMoveSpeed >= 0
            ? actor.CommandMoveSpeed
            : defaultSpeed;
}
