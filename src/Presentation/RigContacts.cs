/*
 * Poses Godot skeleton limbs procedurally. A two-bone solver turns a hip, knee and ankle toward a
 * target, bending toward a pole hint. Ground contacts move installed feet to a terrain height that
 * the actor reports. Socket sync copies bone poses onto child BoneAttachment3D nodes, and surface
 * contacts drop feet onto a box-shaped wall. Ground and surface keep per-skeleton records that an
 * install call creates and that reinstalling disposes. Their per-frame calls rewrite the
 * dictionaries and arrays made at install time, so a collection a caller holds changes on the next
 * call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using Godot.Collections;
using Array = Godot.Collections.Array;

namespace Protocol1401.Presentation
{
    public partial class RigContacts : RefCounted
    {
        /// <summary>
        /// Per-skeleton ground records. Weak keys let an entry go away with its skeleton, and
        /// InstallGroundCore disposes the Godot handles of a replaced record itself.
        /// </summary>
        readonly ConditionalWeakTable<Skeleton3D, GroundRig> _ground = new();
        /// <summary>
        /// One-slot argument buffer shared by every terrain-height call in Ground; slot 0 is
        /// overwritten before each call.
        /// </summary>
        readonly Variant[] _terrainArguments = new Variant[1];
        /// <summary>
        /// The chain array is disposed after the check, so the caller's handle is spent.
        /// </summary>
        public bool ValidChain(Skeleton3D rig, Array chain)
        {
            using (chain) return ValidChainCore(rig, chain);
        }
        /// <summary>
        /// A chain is valid only if it holds exactly three in-range bone indices in hip, knee,
        /// ankle order, each the direct child of the previous one. Their skeleton-space positions
        /// must be finite, and both segments must be at least 0.00001 long so their directions can
        /// be normalized.
        /// </summary>
        static bool ValidChainCore(Skeleton3D rig, Array chain)
        {
            if (rig == null || chain.Count != 3) return false;
            int hip = (int)chain[0], knee = (int)chain[1], ankle = (int)chain[2], count = rig.GetBoneCount();
            if (hip < 0 || knee < 0 || ankle < 0 || hip >= count || knee >= count || ankle >= count ||
                rig.GetBoneParent(knee) != hip || rig.GetBoneParent(ankle) != knee) return false;
            Vector3 hipP = rig.GetBoneGlobalPose(hip).Origin, kneeP = rig.GetBoneGlobalPose(knee).Origin, ankleP = rig.GetBoneGlobalPose(ankle).Origin;
            return hipP.IsFinite() && kneeP.IsFinite() && ankleP.IsFinite() &&
                hipP.DistanceTo(kneeP) >= 0.00001f && kneeP.DistanceTo(ankleP) >= 0.00001f;
        }
        /// <summary>
        /// Takes a desired skeleton-space basis and stores it as the bone's local pose rotation.
        /// The parent's global basis is divided out (identity for a root bone), and the result is
        /// orthonormalized so scale is dropped before the quaternion is read. Position and scale
        /// keep their current pose values.
        /// </summary>
        public void SetGlobalBasis(Skeleton3D rig, int bone, Basis basis)
        {
            int parent = rig.GetBoneParent(bone);
            Basis parentBasis = parent < 0 ? Basis.Identity : rig.GetBoneGlobalPose(parent).Basis;
            var local = (parentBasis.Inverse() * basis).Orthonormalized();
            rig.SetBonePoseRotation(bone, local.GetRotationQuaternion());
        }
        /// <summary>
        /// Observe is true here, so the caller always gets a dictionary, which is empty when the
        /// input is rejected.
        /// </summary>
        public Dictionary Solve(Skeleton3D rig, Array chain, Vector3 target, Vector3 pole, Basis wristBasis, double weight)
        {
            using (chain) return SolveCore(rig, chain, target, pole, wristBasis, weight, true);
        }
        /// <summary>
        /// Rejects a null rig, a non-finite or non-positive weight, a non-finite target or pole, a
        /// non-finite or near-singular wrist basis, and invalid chains. With observe false it
        /// returns null instead of a dictionary, which is how Ground calls it.
        /// </summary>
        Dictionary SolveCore(Skeleton3D rig, Array chain, Vector3 target, Vector3 pole, Basis wristBasis, double weight, bool observe)
        {
            if (rig == null || !double.IsFinite(weight) || weight <= 0 || !target.IsFinite() || !pole.IsFinite() ||
                !wristBasis.IsFinite() || Math.Abs(wristBasis.Determinant()) < 0.00000001f || !ValidChainCore(rig, chain))
                return observe ? new Dictionary() : null;
            int hipBone = (int)chain[0], kneeBone = (int)chain[1], ankleBone = (int)chain[2];
            Vector3 hip = rig.GetBoneGlobalPose(hipBone).Origin;
            Vector3 knee = rig.GetBoneGlobalPose(kneeBone).Origin;
            Vector3 ankle = rig.GetBoneGlobalPose(ankleBone).Origin;
            float upper = hip.DistanceTo(knee), lower = knee.DistanceTo(ankle);
            var weightValue = Mathf.Clamp((float)weight, 0f, 1f);
            // The goal moves from the current ankle toward target by the weight, so weight 0.5
            // aims halfway; requested is measured from the hip.
            Vector3 requested = ankle.Lerp(target, weightValue) - hip;
            if (requested.LengthSquared() < 0.00000001f) return observe ? new Dictionary() : null;
            Vector3 direction = requested.Normalized();
            // Keeping the reach strictly between |upper - lower| and upper + lower guarantees that
            // a triangle with both bone lengths exists.
            float reachLength = Mathf.Clamp(requested.Length(), Math.Abs(upper - lower) + 0.00001f, upper + lower - 0.00001f);
            Vector3 reachable = hip + direction * reachLength;
            // The bend plane comes from the part of the pole that is perpendicular to the reach
            // direction. If the pole lies on that line, the current knee is used instead; if the
            // limb is also straight, a cross product with Right is used, or with Up when the
            // direction is nearly along X.
            Vector3 bendDirection = pole - hip - direction * (pole - hip).Dot(direction);
            if (bendDirection.LengthSquared() < 0.00000001f) bendDirection = knee - hip - direction * (knee - hip).Dot(direction);
            if (bendDirection.LengthSquared() < 0.00000001f) bendDirection = direction.Cross(Math.Abs(direction.X) < 0.9f ? Vector3.Right : Vector3.Up);
            bendDirection = bendDirection.Normalized();
            // Law of cosines gives how far along the reach the knee projects. Example: upper 1,
            // lower 1, reach 1.2 gives (1 + 1.44 - 1) / 2.4 = 0.6, and a bend offset of sqrt(1 -
            // 0.36) = 0.8.
            float hipProjection = (upper * upper + reachLength * reachLength - lower * lower) / (2 * reachLength);
            // Math.Max keeps rounding from producing a negative square root.
            float bendOffset = Mathf.Sqrt(Math.Max(0, upper * upper - hipProjection * hipProjection));
            Vector3 elbowTarget = hip + direction * hipProjection + bendDirection * bendOffset;
            // Shortest-arc turn from the current thigh direction to the solved one, applied on top
            // of the hip's existing global basis so the bone's twist is kept.
            var hipRotation = new Quaternion((knee - hip).Normalized(), (elbowTarget - hip).Normalized());
            // Knee and ankle are read again after the hip turns, because that turn moved them and
            // the knee step must start from their new positions.
            SetGlobalBasis(rig, hipBone, new Basis(hipRotation) * rig.GetBoneGlobalPose(hipBone).Basis); knee = rig.GetBoneGlobalPose(kneeBone).Origin; ankle = rig.GetBoneGlobalPose(ankleBone).Origin;
            var kneeRotation = new Quaternion((ankle - knee).Normalized(), (reachable - knee).Normalized());
            SetGlobalBasis(rig, kneeBone, new Basis(kneeRotation) * rig.GetBoneGlobalPose(kneeBone).Basis);
            // The ankle's rotation slerps from its current value toward wristBasis by the same
            // weight.
            var wristRotation = rig.GetBoneGlobalPose(ankleBone).Basis.Orthonormalized().GetRotationQuaternion();
            SetGlobalBasis(rig, ankleBone, new Basis(wristRotation.Slerp(wristBasis.Orthonormalized().GetRotationQuaternion(), weightValue)));
            if (!observe) return null;
            // 'requested' reports the raw target, not the weighted goal. 'clamped' is true only
            // when the request is longer than full extension, and 'error' is the ankle's final
            // distance from reachable.
            return new Dictionary {
                [PresentationKeys.Value("requested")] = target,
                [PresentationKeys.Value("reachable")] = reachable,
                [PresentationKeys.Value("wrist")] = rig.GetBoneGlobalPose(ankleBone).Origin,
                [PresentationKeys.Value("elbow")] = rig.GetBoneGlobalPose(kneeBone).Origin,
                [PresentationKeys.Value("clamped")] = requested.Length() > upper + lower - 0.00001f,
                [PresentationKeys.Value("error")] = rig.GetBoneGlobalPose(ankleBone).Origin.DistanceTo(reachable),
                [PresentationKeys.Value("weight")] = weightValue
            };
        }
        public void ValidateTerrainHost(Node3D actor) => CombatHostContract.ValidateActor(actor);
        public Dictionary InstallGround(Skeleton3D rig, Array supports)
        {
            using (supports) return InstallGroundCore(rig, supports);
        }
        Dictionary InstallGroundCore(Skeleton3D rig, Array supports)
        {
            // Before a reinstall, every Godot handle in the old record is disposed and the record
            // is removed, since ConditionalWeakTable.Add throws on an existing key.
            if (_ground.TryGetValue(rig, out var old)) {
                foreach (var support in old.Supports) {
                    support.Id.Dispose();
                    support.Chain.Dispose();
                    support.Observation.Dispose();
                }
                old.Observations.Dispose();
                _ground.Remove(rig);
            }
            var installed = new GroundSupport[supports.Count];
            for (int i = 0; i < installed.Length; i++) {
                using var entry = supports[i];
                using var data = entry.AsGodotDictionary();
                using var chainValue = data[PresentationKeys.Value("chain")];
                var chain = chainValue.AsGodotArray();
                using var observationValue = data[PresentationKeys.Value("observation")];
                // Each entry is a dictionary with 'chain', 'observation', 'id' and 'pole'. Chain
                // index 2 becomes the tip and index 0 the hip. The chain and observation handles
                // stay in the record, and chains are checked only when SolveCore uses them.
                installed[i] = new GroundSupport(data[PresentationKeys.Value("id")], chain, (int)chain[2], (int)chain[0],
                    data[PresentationKeys.Value("pole")].AsVector3(), observationValue.AsGodotDictionary());
            }
            // The caller receives the very dictionary that Ground clears and refills, keyed by
            // support id.
            var observations = new Dictionary();
            _ground.Add(rig, new GroundRig(installed, observations));
            return observations;
        }
        /// <summary>
        /// Throws unless InstallGround ran for this skeleton. Observations are cleared first, so a
        /// disabled call leaves them empty and poses nothing.
        /// </summary>
        public void Ground(Node3D actor, Skeleton3D rig, bool enabled)
        {
            if (!_ground.TryGetValue(rig, out var record)) throw new InvalidOperationException("GROUND_CONTACTS_NOT_INSTALLED");
            var observations = record.Observations;
            observations.Clear();
            if (!enabled) return;
            var rigToWorld = rig.GlobalTransform;
            var worldToRig = rigToWorld.AffineInverse();
            float actorY = actor.GlobalPosition.Y;
            foreach (var support in record.Supports) {
                var footGlobal = rig.GetBoneGlobalPose(support.Tip);
                // authored is the foot's animated position in world space, before any correction.
                var authored = rigToWorld * footGlobal.Origin;
                _terrainArguments[0] = new Vector2(authored.X, authored.Z);
                using var heightResult = actor.Call(PresentationKeys.Name("presentation_terrain_height"), _terrainArguments.AsSpan());
                float height = (float)heightResult.AsDouble();
                // Lift is the terrain height relative to the actor's own Y, so level terrain
                // leaves the foot as animated. Example: actor at Y 0 with terrain at 0.2 gives
                // lift 0.2 and a target 0.2 above the authored foot.
                float lift = height - actorY;
                var target = authored + Vector3.Up * lift;
                // Differences up to 0.001 skip the solver, but the observation is still recorded.
                if (Math.Abs(lift) > 0.001f) {
                    var hip = rig.GetBoneGlobalPose(support.Hip).Origin;
                    // The target goes back into skeleton space, and the pole is the hip plus the
                    // installed offset. Passing the foot's current basis at weight 1 keeps the
                    // foot's orientation.
                    SolveCore(rig, support.Chain, worldToRig * target, hip + support.Pole, footGlobal.Basis, 1d, false);
                }
                // actual is read after solving, so error shows how far the clamped reach left the
                // foot from its target.
                var actual = rigToWorld * rig.GetBoneGlobalPose(support.Tip).Origin;
                var observation = support.Observation;
                observation[PresentationKeys.Value("authored")] = authored;
                observation[PresentationKeys.Value("target")] = target;
                observation[PresentationKeys.Value("actual")] = actual;
                observation[PresentationKeys.Value("error")] = actual.DistanceTo(target);
                // Each support reuses one observation dictionary and re-adds it under its id after
                // the clear.
                observations[support.Id] = observation;
            }
        }
        /// <summary>
        /// Per-skeleton list of BoneAttachment3D children, with the child count it was built from.
        /// </summary>
        readonly ConditionalWeakTable<Skeleton3D, Sockets> _sockets = new();
        public void SyncSockets(Skeleton3D rig)
        {
            int children = rig.GetChildCount(false);
            // The cache is rebuilt when it is missing, when the non-internal child count differs,
            // or when any cached attachment has been freed. A child swapped in without changing
            // the count is found only through that freed check.
            bool refresh = !_sockets.TryGetValue(rig, out var cached) || cached.Children != children;
            if (!refresh) foreach (var binding in cached.Bindings) if (!GodotObject.IsInstanceValid(binding)) { refresh = true; break; }
            if (refresh) {
                var bindings = new List<BoneAttachment3D>();
                // Only direct children are scanned, in child order.
                for (int i = 0; i < children; i++) if (rig.GetChild(i, false) is BoneAttachment3D found) bindings.Add(found);
                _sockets.Remove(rig);
                _sockets.Add(rig, cached = new Sockets { Children = children, Bindings = bindings.ToArray() });
            }
            foreach (var binding in cached.Bindings) {
                int bone = binding.BoneIdx;
                // An attachment with a negative bone index is skipped.
                if (bone < 0) continue;
                var pose = rig.GetBoneGlobalPose(bone);
                // The bone's skeleton-space pose becomes the attachment's transform, assigned only
                // when it differs.
                if (binding.Transform != pose) binding.Transform = pose;
            }
        }
        sealed class Sockets { internal int Children; internal BoneAttachment3D[] Bindings = System.Array.Empty<BoneAttachment3D>(); }
        /// <summary>
        /// Tip is the chain's third bone and Hip its first; Pole is an offset added to the hip
        /// position when solving.
        /// </summary>
        sealed record GroundSupport(Variant Id, Array Chain, int Tip, int Hip, Vector3 Pole, Dictionary Observation);
        sealed record GroundRig(GroundSupport[] Supports, Dictionary Observations);
        readonly ConditionalWeakTable<Skeleton3D, SurfaceRig> _surface = new();
        /// <summary>
        /// Tip is the contact point relative to the lower bone's rest, so that bone's global pose
        /// times Tip gives the current skeleton-space tip. Role keeps the lower role name.
        /// </summary>
        sealed record SurfaceFoot(int Upper, int Lower, Vector3 Tip, Variant Role, Dictionary Observation);
        sealed record SurfaceRig(SurfaceFoot[] Feet, Array Results);
        /// <summary>
        /// Each contact names an upper and a lower role, which roles maps to bone indices. A
        /// contact is dropped if either name is missing or if the lower bone is not a direct child
        /// of the upper one.
        /// </summary>
        public void InstallSurface(Skeleton3D rig, Dictionary roles, Array contacts, Transform3D sourceFrame)
        {
            using (roles)
            using (contacts) {
                if (_surface.TryGetValue(rig, out var old)) {
                    foreach (var foot in old.Feet) { foot.Role.Dispose(); foot.Observation.Dispose(); }
                    old.Results.Dispose();
                    _surface.Remove(rig);
                }
                var feet = new List<SurfaceFoot>();
                var sourceInverse = sourceFrame.AffineInverse();
                foreach (var item in contacts) using (item)
                using (var data = item.AsGodotDictionary())
                using (var upperName = data[PresentationKeys.Value("upper_role")])
                using (var lowerName = data[PresentationKeys.Value("lower_role")]) {
                    int upper = roles.TryGetValue(upperName, out var value) ? value.AsInt32() : -1;
                    int lower = roles.TryGetValue(lowerName, out var other) ? other.AsInt32() : -1;
                    if (upper < 0 || lower < 0 || rig.GetBoneParent(lower) != upper) continue;
                    using var tip = data[PresentationKeys.Value("tip")];
                    using var authored = tip.AsGodotArray();
                    // The three authored numbers go through the inverse of sourceFrame, then
                    // through the inverse of the lower bone's global rest, making the point
                    // relative to that bone.
                    var sourceTip = sourceInverse * new Vector3((float)authored[0].AsDouble(), (float)authored[1].AsDouble(), (float)authored[2].AsDouble());
                    feet.Add(new SurfaceFoot(upper, lower, rig.GetBoneGlobalRest(lower).AffineInverse() * sourceTip,
                        lowerName.AsString(), new Dictionary()));
                }
                _surface.Add(rig, new SurfaceRig(feet.ToArray(), new Array()));
            }
        }
        /// <summary>
        /// Slab test of the segment from start to end against an axis-aligned box. It returns the
        /// segment fraction where the segment enters the box, 0 when start is inside, or positive
        /// infinity on a miss. Example: start Y 2, end Y -1, box Y 0 to 1 gives fractions 1/3 and
        /// 2/3, so the hit is 1/3, at Y 1.
        /// </summary>
        static float BoxHit(Vector3 start, Vector3 end, Vector3 minimum, Vector3 maximum)
        {
            var delta = end - start;
            // Starting at 0 and 1 clips the interval to the segment itself.
            float low = 0, high = 1;
            for (int axis = 0; axis < 3; axis++) {
                // An axis the segment barely moves along counts only if start already lies within
                // the box on that axis.
                if (Math.Abs(delta[axis]) < 0.000001f) {
                    if (start[axis] < minimum[axis] || start[axis] > maximum[axis]) return float.PositiveInfinity;
                    continue;
                }
                float a = (minimum[axis] - start[axis]) / delta[axis], b = (maximum[axis] - start[axis]) / delta[axis];
                if (a > b) (a, b) = (b, a);
                low = Math.Max(low, a);
                high = Math.Min(high, b);
                if (low > high) return float.PositiveInfinity;
            }
            return low >= 0 && low <= 1 ? low : float.PositiveInfinity;
        }
        /// <summary>
        /// Without InstallSurface a new empty array is returned. Otherwise the installed array is
        /// cleared and refilled, so an earlier return changes too; a state without 'surface_path'
        /// gets it empty.
        /// </summary>
        public Array Surface(Skeleton3D rig, Dictionary state)
        {
            using (state) {
                if (!_surface.TryGetValue(rig, out var record)) return new Array();
                var result = record.Results;
                result.Clear();
                if (!state.TryGetValue(PresentationKeys.Value("surface_path"), out var sourcePath)) return result;
                using var path = sourcePath;
                using var wallValue = path.AsGodotDictionary();
                var center = wallValue[PresentationKeys.Value("wall_p")].AsVector2();
                var radius = wallValue[PresentationKeys.Value("wall_size")].AsVector2() * 0.5f;
                // The wall box spans wall_size centred on wall_p in world XZ, from Y 0 up to
                // wall_height.
                var minimum = new Vector3(center.X - radius.X, 0, center.Y - radius.Y);
                var maximum = new Vector3(center.X + radius.X, (float)wallValue[PresentationKeys.Value("wall_height")].AsDouble(), center.Y + radius.Y);
                var up = state.TryGetValue(PresentationKeys.Value("surface_up"), out var raw) ? raw.AsVector3() : Vector3.Up;
                var rigToWorld = rig.GlobalTransform;
                var worldToRig = rigToWorld.AffineInverse();
                foreach (var foot in record.Feet) {
                    int upper = foot.Upper, lower = foot.Lower;
                    var tip = foot.Tip;
                    var current = rigToWorld * (rig.GetBoneGlobalPose(lower) * tip);
                    // Each foot probes from 0.6 above to 1.5 below its current world tip along up.
                    // A miss adds no entry, so results can be shorter than the installed feet.
                    var start = current + up * 0.6f;
                    var end = current - up * 1.5f;
                    float hit = BoxHit(start, end, minimum, maximum);
                    if (!float.IsFinite(hit)) continue;
                    var target = start.Lerp(end, hit) + up * 0.015f;
                    var root = rig.GetBoneGlobalPose(upper).Origin;
                    var knee = rig.GetBoneGlobalPose(lower).Origin;
                    var endEffector = rig.GetBoneGlobalPose(lower) * tip;
                    var sourceTarget = worldToRig * target;
                    var requested = sourceTarget - root;
                    // Lengths come from the current pose, with the lower one measured to the
                    // contact tip; any under 0.001 skips the foot.
                    float upperLength = root.DistanceTo(knee);
                    float lowerLength = knee.DistanceTo(endEffector);
                    if (upperLength < 0.001f || lowerLength < 0.001f || requested.Length() < 0.001f) continue;
                    var direction = requested.Normalized();
                    float reachLength = Mathf.Clamp(requested.Length(),
                        Math.Abs(upperLength - lowerLength) + 0.00001f,
                        upperLength + lowerLength - 0.00001f);
                    var reachable = root + direction * reachLength;
                    // The bend hint is the lower bone's rest position relative to the current
                    // root, raised 0.3 on Y, keeping only its part perpendicular to the reach
                    // direction. If that part is too short, a cross product with Vector3.Back
                    // replaces it.
                    var reference = rig.GetBoneGlobalRest(lower).Origin - root + Vector3.Up * 0.3f;
                    var pole = (reference - direction * reference.Dot(direction)).Normalized();
                    if (pole.LengthSquared() < 0.01f) pole = direction.Cross(Vector3.Back).Normalized();
                    // Same law-of-cosines knee placement as in SolveCore.
                    float projection = (upperLength * upperLength + reachLength * reachLength - lowerLength * lowerLength) / (2 * reachLength);
                    var elbowTarget = root + direction * projection +
                        pole * Mathf.Sqrt(Math.Max(0, upperLength * upperLength - projection * projection));
                    SetGlobalBasis(rig, upper, new Basis(new Quaternion((knee - root).Normalized(), (elbowTarget - root).Normalized())) * rig.GetBoneGlobalPose(upper).Basis);
                    // Knee and tip are read again after the upper bone turns, so the lower turn
                    // aims from where they moved.
                    knee = rig.GetBoneGlobalPose(lower).Origin;
                    endEffector = rig.GetBoneGlobalPose(lower) * tip;
                    SetGlobalBasis(rig, lower, new Basis(new Quaternion((endEffector - knee).Normalized(), (reachable - knee).Normalized())) * rig.GetBoneGlobalPose(lower).Basis);
                    var actual = rigToWorld * (rig.GetBoneGlobalPose(lower) * tip);
                    var observation = foot.Observation;
                    observation[PresentationKeys.Value("role")] = foot.Role;
                    observation[PresentationKeys.Value("target")] = target;
                    observation[PresentationKeys.Value("actual")] = actual;
                    observation[PresentationKeys.Value("error")] = actual.DistanceTo(target);
                    // 'lift' is always 0 here, and 'clamped' compares against the plain sum of the
                    // bone lengths.
                    observation[PresentationKeys.Value("lift")] = 0.0;
                    observation[PresentationKeys.Value("clamped")] = requested.Length() > upperLength + lowerLength;
                    result.Add(observation);
                }
                return result;
            }
        }
    }
}
