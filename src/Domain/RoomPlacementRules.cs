/*
 * Works out where things may be placed in a room from its JSON layout and a placement policy, and
 * holds run-wide settings and drop-table records. RoomPlacementRules reads the room's shape
 * layers, object collision volumes and portal entrances once, in its constructor. Safe tests a
 * point against the inner bounds, every shape and every entrance. Seed runs a grid of candidate
 * points through Safe and keeps a spread-out subset. RunPolicy holds settable configuration and
 * builds its assembly catalog lazily, once.
 */
using Protocol1401.Combat; using System; using System.Collections.Generic; using System.Linq;
using System.Text.Json.Nodes;
namespace Protocol1401.Domain;
public sealed class RoomPlacementRules
{
 /// <summary>
 /// half is the room size scaled by Fix(32768L), then shrunk on both axes by the policy edge; a
 /// point beyond it on either axis is never safe.
 /// </summary>
 private readonly V2d half;private readonly Fix clearance,passage,spacing;
 private readonly List<ShapeDefinition> shapes=new();private readonly List<V2d> entrances=new();
 private static V2d Point(JsonArray values)=>PreparationGeometry.Point(values);
 /// <summary>
 /// An entry with a polygon array becomes a convex shape and any other entry a box; rotation is
 /// read in degrees and converted to radians.
 /// </summary>
 private static ShapeDefinition Shape(JsonObject raw)=>new(){Kind=raw["polygon"] is JsonArray?ShapeKind.Convex:ShapeKind.Box,Center=Point(JsonData.A(raw,"p")),Size=Point(JsonData.A(raw,"size")),Rotation=FixedNode.Fixed(raw,"rotation")*FixMath.PI/180,Vertices=JsonData.A(raw,"polygon").OfType<JsonArray>().Select(Point).ToArray()};
 public RoomPlacementRules(JsonObject room,JsonObject definitions,JsonObject policy)
 {
  half=Point(JsonData.A(room,"size"))*new Fix(32768L)-new V2d(FixedNode.RequiredFixed(policy,"edge"),FixedNode.RequiredFixed(policy,"edge"));clearance=FixedNode.RequiredFixed(policy,"clearance");passage=FixedNode.RequiredFixed(policy,"passage_clearance");spacing=FixedNode.RequiredFixed(policy,"spacing");
  foreach(string layer in new[]{"blocks","cover","ground_regions","objects"})foreach(JsonObject raw in JsonData.A(room,layer).OfType<JsonObject>())
  {
   // Every entry in each layer adds its own shape; an object whose definition enables collision
   // also adds a second, collision shape.
   shapes.Add(Shape(raw));JsonObject? definition=layer=="objects"?definitions[JsonData.S(raw,"map_object_id","")] as JsonObject:null;if(definition is null||!JsonData.B(JsonData.O(definition,"collision"),"enabled",false))continue;
   // The collision volume is scaled per axis by actual size over defined size, so an object placed
   // at twice its defined width gets a collision shape twice as wide.
   JsonObject collision=JsonData.O(definition,"collision");var definedSize=Point(JsonData.A(definition,"size"));var actualSize=Point(JsonData.A(raw,"size"));var scale=new V2d(actualSize.X/definedSize.X,actualSize.Z/definedSize.Z);
   var offset=collision["offset"] is JsonArray point?Point(point):new V2d();var source=Shape(raw);var size=Point(JsonData.A(collision,"size"));
   // The offset is scaled first and then rotated by the object's rotation, so the collision shape
   // follows the placed object.
   shapes.Add(source with{Center=source.Center+Numeric.Rotate(new(offset.X*scale.X,offset.Z*scale.Z),source.Rotation),Size=new(size.X*scale.X,size.Z*scale.Z)});
  }
  // Each entrance is the portal's point on its edge, in the room's own frame.
  foreach(JsonObject portal in JsonData.A(room,"portals").OfType<JsonObject>())entrances.Add(PreparationGeometry.Portal(room,portal,new(),Fix.Zero).Position);
 }
 public bool Safe(V2d point)
 {
  if(FixMath.Abs(point.X)>half.X||FixMath.Abs(point.Z)>half.Z)return false;
  foreach(ShapeDefinition shape in shapes)
  {
   // The point is moved into the box's own frame by rotating it by minus the shape rotation. Each
   // axis is then compared with the outward half size plus clearance plus Fix(1L), so a point
   // exactly on the padded edge counts as blocked.
   if(shape.Kind==ShapeKind.Box){V2d local=Numeric.Rotate(point-shape.Center,-shape.Rotation);if(FixMath.Abs(local.X)<=FixMath.OutwardHalf(shape.Size.X)+clearance+new Fix(1L)&&FixMath.Abs(local.Z)<=FixMath.OutwardHalf(shape.Size.Z)+clearance+new Fix(1L))return false;}
   else if(FixedGeometry.SignedDistance(shape,point)<=clearance)return false;
  }
  // Raw squared distances are compared, so no square root is taken; a point strictly nearer than
  // passage, by this measure from the entrance, is rejected.
  foreach(V2d entrance in entrances)if(FixedGeometry.SegmentDistanceSquaredRaw(point,entrance,new())<FixedGeometry.RadiusSquaredRaw(passage))return false;
  return true;
 }
 public JsonArray Seed()
 {
  var seeds=new List<V2d>();
  // Candidates are the multiples of Fix(32768L) on each axis whose index lies within twice the
  // half extent, and each one is filtered through Safe.
  for(int x=(int)FixMath.Ceiling(-half.X*2);x<=FixMath.Floor(half.X*2);x++)for(int z=(int)FixMath.Ceiling(-half.Z*2);z<=FixMath.Floor(half.Z*2);z++){V2d p=new(x*new Fix(32768L),z*new Fix(32768L));if(Safe(p))seeds.Add(p);}
  // Sorting by squared distance from the origin, then by X, then by Z makes the greedy pick below
  // deterministic and favours points near the centre.
  seeds.Sort((a,b)=>{int c=a.LengthSquared.CompareTo(b.LengthSquared);return c!=0?c:a.X!=b.X?a.X.CompareTo(b.X):a.Z.CompareTo(b.Z);});
  var accepted=new List<V2d>();var array=new JsonArray();
  // A candidate is kept only if it is at least spacing away from every point already kept; each
  // kept point is emitted as a seed with required set to false.
  foreach(V2d point in seeds)if(!accepted.Any(previous=>(previous-point).Length<spacing)){accepted.Add(point);array.Add(new JsonObject{["p"]=new JsonArray(FixedNode.Node(point.X),FixedNode.Node(point.Z)),["required"]=false});}
  return array;
 }
}
public sealed class RunPolicy
{
 private ContentCatalog? assemblyCatalog;
 private readonly object assemblyLock=new();
 /// <summary>
 /// The catalog is created on the first call, under the lock, from AssemblyDefinitions as they are
 /// then; later calls return that same instance whatever version they pass.
 /// </summary>
 public ContentCatalog AssemblyCatalog(string version)
 {
  lock(assemblyLock)return assemblyCatalog??=new ContentCatalog(AssemblyDefinitions,version);
 }
 public JsonObject Mode{get;set;}=new();public JsonObject EnemyPopulation{get;set;}=new();public int XpPerClear{get;set;}
 public int MaxLevel{get;set;}
 public int XpCap{get;set;}
 public string CurrencyId{get;set;}="";public JsonObject Biome{get;set;}=new();public List<JsonObject> Objectives{get;set;}=new();public List<JsonObject> Graphs{get;set;}=new();public List<JsonObject> Upgrades{get;set;}=new();public Dictionary<string,string> EnemyTables{get;set;}=new();
 public Dictionary<string,FrozenDropTable> Tables{get;set;}=new();public JsonObject ThreatCurve{get;set;}=new();public List<JsonObject> AssemblyDefinitions{get;set;}=new();public Dictionary<string,string[]> AttackTags{get;set;}=new();public Dictionary<string,string[]> PartCapabilities{get;set;}=new();
}
/// <summary>
/// Immutable records for drop tables, their weighted entries and enemy groups; Guaranteed defaults
/// to false when it is omitted.
/// </summary>
public sealed record FrozenDropEntry(long Weight,int Quantity,int MinDepth,List<AssetAmount> Items,bool Guaranteed=false);
public sealed record FrozenDropTable(int ChancePerMillion,List<FrozenDropEntry> Entries);
public sealed record EnemyGroup(string EnemyId,string TableId,int Count,string Role);
