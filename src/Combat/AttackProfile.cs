/*
 * Holds the immutable tuning data for one attack: ranges, timing, damage, aim limits, muzzle
 * geometry and target layers, added on top of the inherited damage relations. Every property is
 * init-only, so variants are built with object initializers or with-expressions, and any property
 * left unset keeps the default given here.
 */
namespace Protocol1401.Combat
{
    public sealed record AttackProfile : DamageRelations
    {
        public EffectProgram Program { get; init; }
        /// <summary>
        /// This and RevalidateTarget are the only flags that default to true.
        /// </summary>
        public bool Enabled { get; init; } = true;
        public Fix Range { get; init; } = (Fix)5;
        public Fix MinRange { get; init; }
        public Fix CooldownSeconds { get; init; } = (Fix)1;
        public Fix PreparationSeconds { get; init; }
        public Fix Damage { get; init; } = (Fix)10;
        public V3d Muzzle { get; init; } = new((Fix)0, CombatAbi.TorsoHeight, (Fix)0);
        public Fix ProjectileRadius { get; init; } = new(1966L);
        public Fix MinElevation { get; init; } = (Fix)(-100);
        public Fix MaxElevation { get; init; } = (Fix)100;
        public Fix MaxAimRadians { get; init; } = FixMath.PI;
        public Fix ArmorPenetration { get; init; }
        public Fix AdditionalHitChance { get; init; }
        public Fix AdditionalDamageRatio { get; init; }
        public Fix Knockback { get; init; }
        public Fix GroundDamageScale { get; init; } = (Fix)1;
        public Fix AirDamageScale { get; init; } = (Fix)1;
        public Fix SurfaceDamageScale { get; init; } = (Fix)1;
        public bool MovingPlatform { get; init; }
        public bool RevalidateTarget { get; init; } = true;
        public bool Ballistic { get; init; }
        public Fix AimArcRadians { get; init; } = FixMath.Tau;
        /// <summary>
        /// Defaults to an empty array rather than null, so callers can iterate without a null
        /// check. A with-expression copies only the array reference, so the copies share the
        /// array's contents, and this also holds for MuzzlePivots.
        /// </summary>
        public V3d[] MuzzleOffsets { get; init; } = System.Array.Empty<V3d>();
        public V3d[] MuzzlePivots { get; init; } = System.Array.Empty<V3d>();
        public LayerMask TargetLayers { get; init; } = LayerMask.All;
    }
}
