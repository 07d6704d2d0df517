/*
 * Turns a room graph and a room profile into one flat JSON layout: it places each node's room in
 * the world, checks and records linked portals, then emits terrain, regions, bushes, guards,
 * installations, objects and perimeter walls. Build runs fixed passes in order: nodes fill the
 * shared "nodes" and "used" maps, then links mark used portals, then a per-node content pass calls
 * Expand for catalog objects and Shell for room walls, which reads "used", so links must come
 * first. Finally the parts of the profile bounds not covered by floors are walled off. An empty
 * JsonObject signals failure: a rotation that is not a whole quarter turn, or linked ports that
 * don't join.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Protocol1401.Combat;
namespace Protocol1401.Domain;
public static class RoomLayoutPreparation{
 private static void Add(JsonObject target,string key,JsonNode value)=>JsonData.A(target,key).Add(value);
 /// <summary>
 /// Invariant culture keeps generated ids independent of the machine's locale.
 /// </summary>
 private static string Serial(int n)=>n.ToString(CultureInfo.InvariantCulture);
 /// <summary>
 /// requested is a layout-wide count of quarter turns, applied to every node's position and
 /// rotation.
 /// </summary>
 public static JsonObject Build(ContentCatalog catalog,JsonObject graph,JsonObject profile,JsonObject environment,int requested){
  var lookup=new StableMap<string,JsonObject>();foreach(var room in JsonData.A(profile,"rooms").OfType<JsonObject>())lookup.Add(JsonData.S(room,"id"),room);
  // Ordinal id order fixes the processing order, so serial-numbered ids and last-wins fields do
  // not depend on graph input order.
  var nodes=JsonData.A(graph,"nodes").OfType<JsonObject>().OrderBy(n=>JsonData.S(n,"id"),StringComparer.Ordinal).ToArray();
  // Only the first room_pool entry is used, and a room without allow_rotation counts as rotatable.
  bool[] allow=nodes.Select(n=>JsonData.B(lookup[JsonData.A(n,"room_pool")[0].GetValue<string>()],"allow_rotation",true)).ToArray();
  // One non-rotatable room cancels the layout turn; otherwise requested = -1 gives (-1%4+4)%4 = 3.
  int quarters=allow.Any(v=>!v)?0:(requested%4+4)%4;
  var result=new JsonObject{["nodes"]=new JsonObject(),["used"]=new JsonObject(),["quarter_turns"]=quarters,["rooms"]=new JsonArray(),["floors"]=new JsonArray(),["links"]=new JsonArray(),["closed"]=new JsonArray(),["terrain"]=new JsonArray(),["buildings"]=new JsonArray(),["regions"]=new JsonArray(),["bushes"]=new JsonArray(),["guards"]=new JsonArray(),["installations"]=new JsonArray(),["roads"]=new JsonArray(),["objects"]=new JsonArray(),["asset_paths"]=new JsonObject(),["start"]=PreparationGeometry.Json(default(V2d)),["target"]=PreparationGeometry.Json(default(V2d)),["arena_id"]="",["boss_room"]=new JsonObject()};
  // Example: node rotation 270 with quarters 3 gives 540, which is 6 quarter turns and folds to
  // turns 2.
  foreach(var node in nodes){
   // A raw multiple of 90*Fix.Scale is a whole quarter turn, so dividing by it counts quarter turns,
   // which are then folded into 0..3.
   var room=lookup[JsonData.A(node,"room_pool")[0].GetValue<string>()];Fix rotation=FixedNode.Fixed(node,"rotation")+(Fix)(quarters*90);if(rotation.Raw%(90L*Fix.Scale)!=0)return new JsonObject();V2d p=PreparationGeometry.Quarter(PreparationGeometry.Point(node["p"]),quarters);int turns=(int)(((rotation.Raw/(90L*Fix.Scale))%4+4)%4);
   // Later passes read this node's copy of its room rather than the profile entry.
   result["nodes"]![JsonData.S(node,"id")]=new JsonObject{["p"]=PreparationGeometry.Json(p),["rotation"]=FixedNode.Node(rotation),["room"]=room.DeepClone(),["role"]=JsonData.S(node,"role")};
   // Starts empty; the link pass maps each used portal id to its opening width.
   result["used"]![JsonData.S(node,"id")]=new JsonObject();
   Add(result,"rooms",new JsonObject{["node_id"]=JsonData.S(node,"id"),["room_id"]=JsonData.S(room,"id"),["name"]=JsonData.S(room,"name"),["role"]=JsonData.S(node,"role"),["p"]=PreparationGeometry.Json(p),["size"]=room["size"].DeepClone(),["rotation"]=FixedNode.Node(rotation),["quarter_turns"]=turns});
   // The hash covers the room's serialized JSON, so any change to the room definition changes
   // source_sha256.
   Add(result,"floors",new JsonObject{["instance_id"]=JsonData.S(node,"id"),["tile_id"]=JsonData.S(room,"id"),["p"]=PreparationGeometry.Json(p),["size"]=room["size"].DeepClone(),["rotation"]=FixedNode.Node(rotation),["quarter_turns"]=turns,["source_sha256"]=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(room.ToJsonString()))).ToLowerInvariant(),["mask_refs"]=JsonData.O(room,"terrain_paint").DeepClone()});
  }
  foreach(var link in JsonData.A(graph,"links").OfType<JsonObject>()){
   // Both ports are resolved in world space; Port throws if a portal id is missing from the room.
   var a=JsonData.O(JsonData.O(result,"nodes"),JsonData.S(link,"a"));var b=JsonData.O(JsonData.O(result,"nodes"),JsonData.S(link,"b"));PreparationGeometry.Port pa=Port(a,JsonData.S(link,"a_port"));PreparationGeometry.Port pb=Port(b,JsonData.S(link,"b_port"));if(!PreparationGeometry.Joins(pa,pb))return new JsonObject();
   // Both ends record the width of port a, so Shell cuts equal gaps on each side.
   JsonData.O(JsonData.O(result,"used"),JsonData.S(link,"a"))[JsonData.S(link,"a_port")]=FixedNode.Node(pa.Width);JsonData.O(JsonData.O(result,"used"),JsonData.S(link,"b"))[JsonData.S(link,"b_port")]=FixedNode.Node(pa.Width);
   Add(result,"links",new JsonObject{["a"]=JsonData.S(link,"a"),["b"]=JsonData.S(link,"b"),["a_port"]=JsonData.S(link,"a_port"),["b_port"]=JsonData.S(link,"b_port"),["from"]=PreparationGeometry.Json(pa.Position),["to"]=PreparationGeometry.Json(pb.Position),["width"]=FixedNode.Node(pa.Width)});
  }
  // Open-air boundaries are invisible and do not block projectiles, unless boundary_occlusion
  // later seals them.
  bool open=JsonData.S(profile,"boundary_mode","walls")=="open_air";string visual=open?"invisible":"wall";
  foreach(var node in nodes){
   string id=JsonData.S(node,"id");var source=JsonData.O(JsonData.O(result,"nodes"),id);var room=JsonData.O(source,"room");V2d center=PreparationGeometry.Point(source["p"]);Fix angle=FixedNode.Fixed(source,"rotation");var used=JsonData.O(JsonData.O(result,"used"),id);
   // With several start or objective nodes, the last in id order wins; boss data is recorded only
   // for "boss" graphs.
   if(JsonData.S(source,"role")=="start")result["start"]=PreparationGeometry.Json(center);else if(JsonData.S(source,"role")=="objective"){result["target"]=PreparationGeometry.Json(center);if(JsonData.S(graph,"kind")=="boss"){result["arena_id"]=JsonData.S(room,"id");result["boss_room"]=new JsonObject{["p"]=PreparationGeometry.Json(center),["size"]=room["size"].DeepClone(),["room_id"]=JsonData.S(room,"id"),["rotation"]=FixedNode.Node(angle)};}}
   foreach(var kind in new[]{"blocks","cover","ground_regions","bushes"}){
    foreach(var original in JsonData.A(room,kind).OfType<JsonObject>()){
     // Each shape here adds exactly one entry to terrain, regions or bushes, so the summed count
     // grows by one per shape in this loop.
     var source_shape=PreparationGeometry.Transformed(original,center,angle);source_shape["id"]="room_"+id+"_"+kind+"_"+Serial(JsonData.A(result,"terrain").Count+JsonData.A(result,"regions").Count+JsonData.A(result,"bushes").Count);
     // Blocks become high, impassable terrain plus a building; cover becomes low, climbable
     // terrain. An objective room's block of height two or more takes the environment's
     // focal_model, falling back to its own variant.
     if(kind=="blocks"||kind=="cover"){source_shape["kind"]=kind=="blocks"?"high":"low";source_shape["traversal"]=kind=="blocks"?"none":"climb";source_shape["anchors"]=new JsonArray();if(kind=="blocks")Add(result,"buildings",new JsonObject{["terrain_id"]=JsonData.S(source_shape,"id"),["variant"]=JsonData.S(source,"role")=="objective"&&FixedNode.Fixed(source_shape,"height")>=Fix.Two?JsonData.S(environment,"focal_model",JsonData.S(source_shape,"variant")):JsonData.S(source_shape,"variant"),["floors"]=1,["rotation"]=source_shape["rotation"].DeepClone()});Add(result,"terrain",source_shape);}
     else Add(result,kind=="ground_regions"?"regions":"bushes",source_shape);
    }
   }
   // Start rooms get no guards or installations.
   if(JsonData.S(source,"role")!="start"){
    foreach(var a in JsonData.A(room,"guard_anchors"))Add(result,"guards",new JsonObject{["p"]=PreparationGeometry.Json(PreparationGeometry.Transform(PreparationGeometry.Point(a),center,angle)),["node_id"]=id,["role"]=JsonData.S(source,"role")});
    // Facing is a direction, so it is only rotated, not translated.
    foreach(var a in JsonData.A(room,"installation_anchors").OfType<JsonObject>())Add(result,"installations",new JsonObject{["p"]=PreparationGeometry.Json(PreparationGeometry.Transform(PreparationGeometry.Point(a["p"]),center,angle)),["facing"]=PreparationGeometry.Json(PreparationGeometry.Rotate(PreparationGeometry.Point(a["facing"]),angle)),["tags"]=JsonData.A(a,"tags").DeepClone(),["required"]=JsonData.B(a,"required")});
   }
   // Copies keep closure objects added below from touching the room's own list.
   var placements=JsonData.A(room,"objects").OfType<JsonObject>().Select(o=>JsonData.Copy(o)).ToList();
   foreach(var portal in JsonData.A(room,"portals").OfType<JsonObject>()){
    // Linked portals stay open; every other portal is recorded as closed.
    if(used.ContainsKey(JsonData.S(portal,"id")))continue;
    // Zero origin and angle resolve the portal in room-local space, and the closed marker is then
    // moved to world space.
    var port=PreparationGeometry.Portal(room,portal,default(V2d),default(Fix));Add(result,"closed",new JsonObject{["node_id"]=id,["portal_id"]=JsonData.S(portal,"id"),["p"]=PreparationGeometry.Json(PreparationGeometry.Transform(port.Position,center,angle))});
    if(portal["closure"] is not JsonObject closure)continue;
    // The closure is scaled to fill the opening: opening 4 with closure size X 2 gives scale 2.
    // Its center is pushed along the edge's rotated (0,1) axis by half the scaled closure depth.
    V2d closureSize=PreparationGeometry.Point(closure["size"]);Fix scale=port.Opening/closureSize.X;Fix post_angle=(Fix)(port.Edge*90);V2d post_center=port.Position+PreparationGeometry.Rotate(new V2d((Fix)0,(Fix)1),post_angle)*closureSize.Z*scale*PreparationGeometry.Half;
    // Closure objects stay in room-local space so Expand applies the room transform exactly once.
    foreach(var local_raw in JsonData.A(closure,"objects").OfType<JsonObject>()){var local=JsonData.Copy(local_raw);local["p"]=PreparationGeometry.Json(PreparationGeometry.Point(local_raw["p"])*scale);local["size"]=PreparationGeometry.Json(PreparationGeometry.Point(local_raw["size"])*scale);placements.Add(PreparationGeometry.Transformed(local,post_center,post_angle));}
   }
   Expand(result,catalog,placements,center,angle,"object_"+id);
   // Walls block projectiles only outside open-air mode.
   Shell(result,source,used,profile,visual,!open);
  }
  // bounds are read as x, y, width, height.
  var bounds=JsonData.A(profile,"bounds");V2d origin=new(FixedNode.Number(bounds[0]),FixedNode.Number(bounds[1]));var extent=new PreparationGeometry.Box(origin,origin+new V2d(FixedNode.Number(bounds[2]),FixedNode.Number(bounds[3])));
  // Each region that Partition returns becomes a 12-unit-high "void" wall.
  foreach(var shape in PreparationGeometry.Partition(JsonData.A(result,"floors").OfType<JsonObject>().ToList(),extent,true))
   Boundary(result,shape,new Fix(12*Fix.Scale),"void",!open);
  // Occlusion seals every solid boundary, including open-air ones built as non-blocking.
  if(JsonData.B(profile,"boundary_occlusion")){foreach(var shape in JsonData.A(result,"terrain").OfType<JsonObject>())if(JsonData.B(shape,"solid_boundary")){shape["blocks_projectiles"]=true;shape["sealed_boundary"]=true;}}
  return result;
 }
 /// <summary>
 /// Places catalog objects from room-local placements into world space, adding collision terrain
 /// and bush volumes where the definition asks.
 /// </summary>
 private static void Expand(JsonObject result,ContentCatalog catalog,List<JsonObject> placements,V2d center,Fix angle,string prefix){
  for(int k=0;k<placements.Count;k++){
   // Unknown map objects are skipped, but k still advances, so ids keep the placement's index.
   var placed=placements[k];if(catalog.Find("map_objects",JsonData.S(placed,"map_object_id"))is not JsonObject definition)continue;string id=prefix+"_"+Serial(k);Fix scale=FixedNode.Fixed(placed,"height_scale",(Fix)1);var terminal=PreparationGeometry.Transformed(placed,center,angle);
   terminal["id"]=id;terminal["definition"]=definition.DeepClone();terminal["height"]=FixedNode.Node(FixedNode.Fixed(definition,"height")*scale);Add(result,"objects",terminal);
   string asset=JsonData.S(definition,"model_asset_id");if(asset!="")JsonData.O(result,"asset_paths")[asset]=JsonData.S(catalog.Get("assets",asset),"path");
   var collision=JsonData.O(definition,"collision");if(JsonData.B(collision,"enabled")||JsonData.B(definition,"cover")){
    // Collision is scaled per axis by placed size over model size: model X 2 placed X 4 gives 2.
    // The scaled offset is rotated by the placement's own rotation before the room transform.
    V2d model_size=PreparationGeometry.Point(definition["size"]),placed_size=PreparationGeometry.Point(placed["size"]),sizeScale=new(placed_size.X/model_size.X,placed_size.Z/model_size.Z);V2d offset=PreparationGeometry.Point(collision["offset"]),shape_size=PreparationGeometry.Point(collision["size"]);V2d local=PreparationGeometry.Point(placed["p"])+PreparationGeometry.Rotate(new V2d(offset.X*sizeScale.X,offset.Z*sizeScale.Z),FixedNode.Fixed(placed,"rotation"));
    var shape=new JsonObject{["p"]=PreparationGeometry.Json(local),["size"]=PreparationGeometry.Json(new V2d(shape_size.X*sizeScale.X,shape_size.Z*sizeScale.Z)),["rotation"]=FixedNode.Node(FixedNode.Fixed(placed,"rotation")),["height"]=FixedNode.Node(FixedNode.Fixed(collision,"height")*scale)};
    // Heights at or below the raw 91750 threshold are low. Cover-only objects block sight and
    // projectiles but not movement, and the terrain shares the object's id.
    var world=PreparationGeometry.Transformed(shape,center,angle);world["id"]=id;world["hp"]=collision["hp"]?.DeepClone();world["destructible"]=JsonData.B(collision,"destructible");world["kind"]=FixedNode.Fixed(world,"height")<=new Fix(91750L)?"low":"high";world["blocks_movement"]=JsonData.B(collision,"enabled");world["blocks_sight"]=JsonData.B(definition,"cover");world["blocks_projectiles"]=JsonData.B(definition,"cover");world["traversal"]="none";world["anchors"]=new JsonArray();world["custom_model"]=true;world["map_object_id"]=JsonData.S(definition,"id");Add(result,"terrain",world);
   }
   // The bush copies the object without its definition and clamps its visual height between two
   // fixed bounds.
   var bush=JsonData.O(definition,"bush");if(JsonData.B(bush,"enabled")){JsonObject support=JsonData.Copy(terminal);support.Remove("definition");foreach(var key in new[]{"detection","reveal_range","close_range"})support[key]=bush[key]?.DeepClone();support["visual_height"]=FixedNode.Node(Fix.Clamp(FixedNode.Fixed(terminal,"height"),new Fix(19661L),new Fix(78643L)));support["custom_model"]=true;Add(result,"bushes",support);}
  }
 }
 /// <summary>
 /// Walls each of a room's four edges, leaving gaps at used portals.
 /// </summary>
 private static void Shell(JsonObject result,JsonObject node,JsonObject used,JsonObject profile,string visual,bool blocks){
  var room=JsonData.O(node,"room");V2d half=PreparationGeometry.Point(room["size"])*PreparationGeometry.Half;Fix thickness=FixedNode.Fixed(profile,"wall_thickness"),inset=thickness*PreparationGeometry.Half;
  // Even edges run along X (0 on the -Z side, 2 on +Z); odd edges run along Z (1 on +X, 3 on -X).
  // Walls are inset by half their thickness.
  for(int edge=0;edge<4;edge++){bool horizontal=edge%2==0;Fix length=horizontal?half.X:half.Z;var gaps=new List<(Fix Start,Fix End,string Id)>();
   // The recorded width is converted to a half-width along the edge.
   foreach(var portal in JsonData.A(room,"portals").OfType<JsonObject>())if(used.ContainsKey(JsonData.S(portal,"id"))){var port=PreparationGeometry.Portal(room,portal,default(V2d),default(Fix));if(port.Edge!=edge)continue;Fix width=FixedNode.Number(used[JsonData.S(portal,"id")])/port.Projection*PreparationGeometry.Half;gaps.Add((port.Offset-width,port.Offset+width,JsonData.S(portal,"id")));}
   // The zero-width sentinel at +length makes the loop emit the last segment up to the edge's end.
   gaps.Sort((a,b)=>{int c=a.Start.CompareTo(b.Start);return c!=0?c:string.CompareOrdinal(a.Id,b.Id);});gaps.Add((length,length,""));Fix cursor=-length;
   // Example: half.X 5 with a gap from -1 to 1 yields walls -5..-1 and 1..5. Segments of raw
   // length 66 or less are dropped.
   foreach(var item in gaps){if(item.Start-cursor>new Fix(66L)){Fix center=(cursor+item.Start)*PreparationGeometry.Half;V2d p=horizontal?new V2d(center,(Fix)(edge==0?-1:1)*(half.Z-inset)):new V2d((Fix)(edge==1?1:-1)*(half.X-inset),center);V2d size=horizontal?new V2d(item.Start-cursor,thickness):new V2d(thickness,item.Start-cursor);Boundary(result,PreparationGeometry.Transformed(new JsonObject{["p"]=PreparationGeometry.Json(p),["size"]=PreparationGeometry.Json(size)},PreparationGeometry.Point(node["p"]),FixedNode.Fixed(node,"rotation")),FixedNode.Fixed(profile,"wall_height"),visual,blocks);}cursor=item.End;}
  }
 }
 private static void Boundary(JsonObject result,JsonObject shape,Fix height,string visual,bool blocks){
  // Boundary ids use the current terrain count, so each call gets the next serial.
  shape["id"]="boundary_"+Serial(JsonData.A(result,"terrain").Count);shape["height"]=FixedNode.Node(height);shape["kind"]="high";shape["hp"]=900;shape["traversal"]="none";shape["solid_boundary"]=true;shape["boundary_visual"]=visual;shape["blocks_projectiles"]=blocks;shape["anchors"]=new JsonArray();Add(result,"terrain",shape);
 }
 /// <summary>
 /// Resolves a node's portal in world space from the node's position and rotation.
 /// </summary>
 internal static PreparationGeometry.Port Port(JsonObject n,string id)=>PreparationGeometry.Portal(JsonData.O(n,"room"),JsonData.A(JsonData.O(n,"room"),"portals").OfType<JsonObject>().First(p=>JsonData.S(p,"id")==id),PreparationGeometry.Point(n["p"]),FixedNode.Fixed(n,"rotation"));
}
