using Godot;
using Protocol1401.Combat;

/// <summary>Deterministic bridge for combat camera target selection.</summary>
public partial class CameraTracking : RefCounted
{
  /// <summary>Returns focus before selection before the combat centroid without reading Node or wall time.</summary>
  public Vector3 Target(Vector3 centroid, Vector3 selected, bool hasSelection, Vector3 focus, bool hasFocus) => CameraTrackingRules.Target(centroid, selected, hasSelection, focus, hasFocus);
}
