/*
 * Indexes long ids by 2D bounds on a grid of square cells, with a side of 4 from the parameterless
 * constructor. Upsert and Remove keep exact bounds in _bounds. They also list each id in every
 * cell it covers, or in _wide when it spans more than 256 cells. Queries refill the shared _seen
 * and _result buffers, so queries on one instance must not overlap. Revision grows on each change
 * that takes effect.
 */
using System;using System.Collections.Generic;using Protocol1401.Domain;namespace Protocol1401.Combat;sealed class CombatSpatialIndex{readonly Fix _cell;private readonly StableMap<(int X,int Z),List<long>>_bins=new();private readonly StableMap<long,Bounds2d>_bounds=new();private readonly List<long>_wide=new();private readonly HashSet<long>_seen=new();private readonly List<long>_result=new();internal CombatSpatialIndex(Fix cell){_cell=cell;}
internal CombatSpatialIndex():this((Fix)4)
{}
/// <summary>
/// Pre-creates room for 8 ids in each cell of area. The checked product throws OverflowException
/// instead of wrapping when area is huge. Clear later discards these bins.
/// </summary>
internal void Reserve(Bounds2d area,int items){_bounds.EnsureCapacity(items);_seen.EnsureCapacity(items);_result.EnsureCapacity(items);_wide.EnsureCapacity(items);var min=Key(new(area.MinX,area.MinZ));var max=Key(new(area.MaxX,area.MaxZ));_bins.EnsureCapacity(checked((max.X-min.X+1) * (max.Z-min.Z+1)));
for (int x=min.X;x<=max.X;x++)for(int z=min.Z;z<=max.Z;z++){if(!_bins.TryGetValue((x,z),out var values))_bins[(x,z)]=new(8);else values.EnsureCapacity(8);}}internal long Revision{get;private set;}
internal int Count=>_bounds.Count;
(int X,int Z) Key(V2d p)=>((int)FixMath.Floor(p.X/_cell),(int)FixMath.Floor(p.Z/_cell));static bool Wide((int X,int Z)a,(int X,int Z)b)=>((long)b.X-a.X+1)*((long)b.Z-a.Z+1)>256;
internal void Upsert(long id,Bounds2d bounds){
// Equal bounds return without bumping Revision. Otherwise a known id is removed first, so a moved
// id raises Revision by 2 and a new id raises it by 1.
if(_bounds.TryGetValue(id,out var oldBounds)&&oldBounds==bounds)return;
Remove(id);
_bounds[id]=bounds;
Revision++;
var min=Key(new(bounds.MinX,bounds.MinZ));
var max=Key(new(bounds.MaxX,bounds.MaxZ));
if(Wide(min,max)){_wide.Add(id);return;}
for(int x=min.X;x<=max.X;x++)
for(int z=min.Z;z<=max.Z;z++)
{if(!_bins.TryGetValue((x,z),out var values))_bins[(x,z)]=values=new();
values.Add(id);}
}
internal void Remove(long id){
if(!_bounds.Remove(id,out var oldBounds))return;
Revision++;
if(_wide.Remove(id))return;
var min=Key(new(oldBounds.MinX,oldBounds.MinZ));
var max=Key(new(oldBounds.MaxX,oldBounds.MaxZ));
for(int x=min.X;x<=max.X;x++)
for(int z=min.Z;z<=max.Z;z++)
if(_bins.TryGetValue((x,z),out var values))values.Remove(id);
}
/// <summary>
/// Skips ids already seen or whose stored bounds miss the query, then insertion-sorts, so results
/// come out in ascending id order whatever the bin order.
/// </summary>
void AddResult(long id,Bounds2d bounds){if(!_seen.Add(id)||!_bounds[id].Intersects(bounds))return;int index=_result.Count;_result.Add(id);while(index>0&&_result[index-1]>id){_result[index]=_result[index-1];index--;}_result[index]=id;}
void Collect(Bounds2d bounds){_seen.Clear();_result.Clear();var min=Key(new(bounds.MinX,bounds.MinZ));var max=Key(new(bounds.MaxX,bounds.MaxZ));if(Wide(min,max)){foreach(long id in _bounds.Keys)AddResult(id,bounds);return;}foreach(long id in _wide)AddResult(id,bounds);for(int x=min.X;x<=max.X;x++)for(int z=min.Z;z<=max.Z;z++)if(_bins.TryGetValue((x,z),out var values))foreach(long id in values)AddResult(id,bounds);}
internal int Query(Bounds2d bounds,Span<long>output){Collect(bounds);if(output.Length<_result.Count)throw new ArgumentException("Spatial query buffer too small");for(int i=0;i<_result.Count;i++)output[i]=_result[i];return _result.Count;}
internal long[]Query(Bounds2d bounds){Collect(bounds);return _result.ToArray();}
internal void Clear(){_bins.Clear();_bounds.Clear();_wide.Clear();_seen.Clear();_result.Clear();Revision++;}
}
