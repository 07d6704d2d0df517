/*
 * Immutable set of optional parameters carried by a combat command, where fields a command does
 * not use keep their defaults. The three per-layer damage relation factors can be checked
 * together, either for validity or for all being neutral.
 */
namespace Protocol1401.Combat
{
    public readonly record struct CommandPayload
    {
        /// <summary>
        /// Lets new CommandPayload() apply the defaults below, while default(CommandPayload) leaves
        /// all three relations at zero and both masks at their zero value.
        /// </summary>
        public CommandPayload()
        {
        }

        public DamageType DamageType { get; init; }
        public Fix RelationGround { get; init; } = (Fix)1;
        public Fix RelationHover { get; init; } = (Fix)1;
        public Fix RelationFlight { get; init; } = (Fix)1;

        /// <summary>
        /// True only when each of the three relations passes DamageRelations.ValidRelation, so one
        /// failing layer makes the whole payload invalid.
        /// </summary>
        public bool HasValidRelations() =>
            DamageRelations.ValidRelation(RelationGround)
            && DamageRelations.ValidRelation(RelationHover)
            && DamageRelations.ValidRelation(RelationFlight);

        /// <summary>
        /// Requires an exact match with 1 on all three layers, so a payload built with the
        /// constructor defaults passes.
        /// </summary>
        public bool HasNeutralRelations() =>
            RelationGround == (Fix)1 && RelationHover == (Fix)1 && RelationFlight == (Fix)1;

        public ActorInit Spawn { get; init; }
        public V3d Goal { get; init; }
        public V3d End { get; init; }
        public Fix Range { get; init; }
        public Fix Amount { get; init; }
        public Fix Radius { get; init; }
        public long DurationTicks { get; init; }
        public LayerMask EffectLayers { get; init; } = LayerMask.All;
        /// <summary>
        /// By default the effect band covers elevations from -100 through 100, for all layers and
        /// all teams.
        /// </summary>
        public Fix EffectMinElevation { get; init; } = (Fix)(-100);
        public Fix EffectMaxElevation { get; init; } = (Fix)100;
        public long Generation { get; init; }
        public long Token { get; init; }
        public long HitRevision { get; init; }
        public CommandIssuer Issuer { get; init; }
        public EffectKind Effect { get; init; }
        public EquipmentOperation EquipmentOperation { get; init; }
        public TeamMask Teams { get; init; } = TeamMask.All;
        public ActorFlags FlagMask { get; init; }
        public ActorFlags FlagValue { get; init; }
        public bool Airborne { get; init; }
        public TerrainOperation TerrainOperation { get; init; }
        public TerrainBody Terrain { get; init; }
        public InteractionOperation Interaction { get; init; }
        public Fix ResumeGraceSeconds { get; init; }
        public DamagePolicy DamagePolicy { get; init; }
        public bool Remote { get; init; }
        public FinishKind Finish { get; init; }
    }
}
