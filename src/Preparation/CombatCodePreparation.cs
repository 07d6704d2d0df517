/*
 * Compiles methods ahead of use by calling RuntimeHelpers.PrepareMethod on the concrete methods
 * and constructors of combat, geometry, preparation and presentation types, including their nested
 * types. Begin and BeginEditor each start at most one background task. Prepare's body is guarded
 * by a lock and a completion flag, so calling it directly as well as through Begin still prepares
 * only once. PrepareOwner does the per-type work. PrepareCombatStorage walks the field, return and
 * parameter types reachable from the combat roots, so the closed generic collections and equality
 * comparers they use are warmed too. Both entry points do nothing when the runtime cannot compile
 * dynamic code.
 */
using Protocol1401.Combat;
using Protocol1401.Core;
using Protocol1401.Domain;
using Protocol1401.Presentation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Protocol1401.Preparation;

internal static class CombatCodePreparation
{
    /// <summary>
    /// Gate serializes Prepare, so a concurrent caller waits for the first run instead of preparing
    /// the same methods again. StartGate only guards the creation of the task fields.
    /// </summary>
    static readonly object Gate = new();
    static readonly object StartGate = new();
    static bool prepared;
    /// <summary>
    /// Holds the single task started by Begin; later calls keep it rather than starting another
    /// run.
    /// </summary>
    static Task preparation;

    internal static void Begin()
    {
        lock (StartGate)
            preparation = preparation == null ? Task.Run(Prepare) : preparation;
    }

    static Task editorPreparation;

    internal static void BeginEditor()
    {
        lock (StartGate)
            editorPreparation = editorPreparation == null ? Task.Run(() =>
            {
                // Skips all work when dynamic code is unsupported or only interpreted, because
                // PrepareMethod only helps where methods are compiled.
                if (!RuntimeFeature.IsDynamicCodeSupported || !RuntimeFeature.IsDynamicCodeCompiled)
                    return;
                Type[] owners =
                {
                    typeof(CatalogValidation), typeof(AuthoringSyntax), typeof(EffectProgram),
                    typeof(BehaviorProgram), typeof(ProgressSyntax),
                };
                foreach (var owner in owners)
                {
                    // Runs each type's static constructor on the background task before its
                    // methods are prepared. This task has no completion flag; the task field alone
                    // keeps it to one run.
                    RuntimeHelpers.RunClassConstructor(owner.TypeHandle);
                    PrepareOwner(owner);
                }
            }): editorPreparation;
    }

    internal static void Prepare()
    {
        if (!RuntimeFeature.IsDynamicCodeSupported || !RuntimeFeature.IsDynamicCodeCompiled)
            return;
        lock (Gate)
        {
            // prepared is set only after every step succeeds, so an exception part way through
            // leaves it false and a later call starts over.
            if (prepared)
                return;
            Type[] owners =
            {
                typeof(CombatWorld), typeof(CombatGeometry), typeof(Fix), typeof(FixMath), typeof(FixedGeometry), typeof(FixTrig),
                typeof(Numeric), typeof(V2d), typeof(V3d), typeof(Bounds2d), typeof(ShapeDefinition),
                typeof(ActorState), typeof(ActorView), typeof(FrameOutput), typeof(EffectProgram), typeof(BehaviorProgram),
                typeof(ProgressRules), typeof(CombatSpatialIndex), typeof(DefenseRules),
            };
            foreach (var owner in owners)
                PrepareOwner(owner);
            // seen is shared by the three roots, so a type already reached from CombatWorld is not
            // walked again from CombatGeometry or CombatWorker.
            var seen = new HashSet<Type>();
            PrepareCombatStorage(typeof(CombatWorld), seen);
            PrepareCombatStorage(typeof(CombatGeometry), seen);
            PrepareCombatStorage(typeof(CombatWorker), seen);
            foreach (var type in new[] { typeof(RoomLayoutPreparation), typeof(RoomComposition), typeof(PreparationGeometry), typeof(CombatWireCompiler) })
                PrepareOwner(type);
            foreach (var type in new[]
            {
                typeof(CombatBridge), typeof(CombatPresentation), typeof(CombatEventConsumer), typeof(PresentationFrame),
                typeof(ActorPoseView), typeof(ProjectileView), typeof(AttackStateView), typeof(TraitView), typeof(EquipmentView), typeof(FlightView),
            })
                PrepareOwner(type);
            // Row`1 is a non-public generic nested in CombatPresentation. PrepareOwner skips open
            // generics, so the type is closed over each view type here before it is prepared.
            Type rowType = typeof(CombatPresentation).GetNestedType("Row`1", BindingFlags.NonPublic);
            foreach (var typeArgument in new[] { typeof(AttackStateView), typeof(TraitView), typeof(EquipmentView) })
                PrepareOwner(rowType.MakeGenericType(typeArgument));
            foreach (var viewType in new[] { typeof(ActorView), typeof(ActorPoseView), typeof(ProjectileView), typeof(AttackStateView),
                typeof(TraitView), typeof(EquipmentView), typeof(FlightView), typeof(Fix), typeof(V3d) })
            {
                // EqualityComparer<T>.Default returns a concrete comparer type chosen at run time.
                // Preparing that type, rather than EqualityComparer<T>, compiles the Equals and
                // GetHashCode that collections of these views call.
                object comparer = typeof(EqualityComparer<>).MakeGenericType(viewType).GetProperty("Default").GetValue(null);
                PrepareOwner(comparer.GetType());
            }
            PrepareOwner(typeof(RigidMeshBatch));
            // For each non-public Dictionary<,> field of RigidMeshBatch, prepares the closed
            // dictionary, its key type and its key comparer. Tuple keys such as (int, Vector2I)
            // are not primitive and get their own methods prepared, while a ulong key goes
            // straight to its comparer.
            foreach (var field in typeof(RigidMeshBatch).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                Type fieldType = field.FieldType;
                if (!fieldType.IsGenericType || fieldType.GetGenericTypeDefinition() != typeof(Dictionary<,>))
                    continue;
                PrepareOwner(fieldType);
                Type keyType = fieldType.GetGenericArguments()[0];
                if (!keyType.IsPrimitive)
                    PrepareOwner(keyType);
                object comparer = typeof(EqualityComparer<>).MakeGenericType(keyType).GetProperty("Default").GetValue(null);
                PrepareOwner(comparer.GetType());
            }
            prepared = true;
        }
    }

    /// <summary>
    /// Open generic types are skipped because they have no concrete instantiation to compile.
    /// Methods and constructors are taken in metadata-token order and nested types in ordinal name
    /// order, so every run prepares in the same sequence. Generic methods, abstract methods and
    /// methods with no IL body are skipped.
    /// </summary>
    static void PrepareOwner(Type type)
    {
        if (type.ContainsGenericParameters)
            return;
        foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
            .Cast<MethodBase>().Concat(type.GetConstructors(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            .OrderBy(m => m.MetadataToken))
            if (!method.ContainsGenericParameters && !method.IsAbstract && method.GetMethodBody() != null)
                RuntimeHelpers.PrepareMethod(method.MethodHandle);
        foreach (var nested in type.GetNestedTypes(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
            .OrderBy(t => t.FullName, StringComparer.Ordinal))
            PrepareOwner(nested);
    }

    static void PrepareCombatStorage(Type type, HashSet<Type> seen)
    {
        // Arrays, pointers and by-ref types stand for their element type, so a V2d[] field or a
        // ref Fix parameter leads to V2d or Fix.
        if (type.HasElementType)
        {
            PrepareCombatStorage(type.GetElementType(), seen);
            return;
        }
        // seen.Add returning false ends the recursion on repeats and cycles, such as a type whose
        // field refers back to itself.
        if (type.ContainsGenericParameters || !seen.Add(type))
            return;
        // Only three kinds of type are followed: types in CombatWorld's assembly and namespace,
        // closed generics from System.Collections.Generic such as List<V2d>, and Nullable<T> or
        // ValueTuple instances. Any other type, such as string, ends the walk at that point.
        bool combat = type.Assembly == typeof(CombatWorld).Assembly && type.Namespace == typeof(CombatWorld).Namespace;
        bool standard = type.IsGenericType && type.Namespace == typeof(List<>).Namespace;
        bool builtIn = type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(Nullable<>) || type.FullName.StartsWith("System.ValueTuple`", StringComparison.Ordinal));
        if (!combat && !standard && !builtIn)
            return;
        PrepareOwner(type);
        if (type.BaseType != null)
            PrepareCombatStorage(type.BaseType, seen);
        if (type.IsGenericType)
            foreach (var argument in type.GetGenericArguments())
                PrepareCombatStorage(argument, seen);
        foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            PrepareCombatStorage(field.FieldType, seen);
        // Return types are followed for every walked type, but parameter types only for combat
        // types. This keeps a walk through List<T> or Dictionary<,> from spreading into every
        // parameter type of their API.
        foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
        {
            PrepareCombatStorage(method.ReturnType, seen);
            if (combat)
                foreach (var parameter in method.GetParameters())
                    PrepareCombatStorage(parameter.ParameterType, seen);
        }
        // Value types also get their default equality comparer prepared. Enums are left out, and
        // ref structs are excluded because they cannot be generic arguments.
        if (type.IsValueType && !type.IsEnum && !type.IsByRefLike)
        {
            object comparer = typeof(EqualityComparer<>).MakeGenericType(type).GetProperty("Default").GetValue(null);
            PrepareOwner(comparer.GetType());
        }
    }
}
