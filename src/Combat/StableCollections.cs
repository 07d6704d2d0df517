/*
 * Provides sorted map and set collections whose order is set by KeyOrder: ordinal for strings,
 * field by field for two specific tuple shapes, and the default comparer otherwise. StableMap
 * wraps the SortedList key and value lists in struct views and enumerates them by index, so
 * iteration follows sorted key order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
namespace Protocol1401.Combat;
public sealed class StableMap<K,V>:SortedList<K,V> where K:notnull
{
 public StableMap():base(KeyOrder<K>.Comparer){PrepareViews();}
 internal StableMap(int capacity):base(capacity,KeyOrder<K>.Comparer){PrepareViews();}
 internal StableMap(IComparer<K> comparer):base(comparer){PrepareViews();}
 public StableMap(IDictionary<K,V> source):base(source,KeyOrder<K>.Comparer){PrepareViews();}
 /// <summary>
 /// Reads the base Keys and Values once at construction, so any lazily created list objects exist
 /// before first use.
 /// </summary>
 void PrepareViews(){_=base.Keys;_=base.Values;}
 /// <summary>
 /// Only grows the capacity; a smaller request leaves it unchanged and returns the current value.
 /// </summary>
 internal int EnsureCapacity(int capacity){ if(Capacity<capacity) Capacity=capacity; return Capacity; }
 internal bool TryAdd(K key,V value){ if(ContainsKey(key)) return false; Add(key,value); return true; }
 internal bool Remove(K key,out V value){ if(!TryGetValue(key,out value)) return false; Remove(key); return true; }
 public View<K> Keys=>new(base.Keys); public View<V> Values=>new(base.Values);
 public Enumerator GetEnumerator()=>new(this);
 public readonly struct View<T>:IReadOnlyList<T> { readonly IList<T> _items; internal View(IList<T> items){_items=items;} public int Count=>_items.Count; public T this[int index]=>_items[index]; public void CopyTo(T[] destination,int offset)=>_items.CopyTo(destination,offset); public ViewEnumerator<T> GetEnumerator()=>new(_items); IEnumerator<T> IEnumerable<T>.GetEnumerator()=>GetEnumerator(); IEnumerator IEnumerable.GetEnumerator()=>GetEnumerator(); }
 public struct ViewEnumerator<T>:IEnumerator<T> { readonly IList<T> _items; int _index; internal ViewEnumerator(IList<T> items){_items=items;_index=-1;} public T Current=>_items[_index]; object IEnumerator.Current=>Current; public bool MoveNext()=>++_index<_items.Count; public void Dispose(){} public void Reset()=>throw new System.NotSupportedException(); }
 /// <summary>
 /// Current reads the key and value at the same index each time, with no check for changes made
 /// during enumeration.
 /// </summary>
 public struct Enumerator { readonly StableMap<K,V> _owner; int _index; internal Enumerator(StableMap<K,V> owner){_owner=owner;_index=-1;} public bool MoveNext()=>++_index<_owner.Count; public KeyValuePair<K,V> Current=>new(_owner.Keys[_index],_owner.Values[_index]); public void Dispose(){} }
}
public sealed class StableSet<T>:SortedSet<T>
{
 /// <summary>
 /// The capacity argument is ignored, because a sorted set has no preallocation.
 /// </summary>
 internal StableSet(int capacity):this(){}
 public StableSet():base(KeyOrder<T>.Comparer){}
 public StableSet(IEnumerable<T> source):base(source,KeyOrder<T>.Comparer){}
 internal StableSet(IComparer<T> comparer):base(comparer){}
 /// <summary>
 /// Returns the requested capacity without reserving anything.
 /// </summary>
 internal int EnsureCapacity(int capacity)=>capacity;
}
internal static class KeyOrder<T>
{
 static IComparer<T> Create()
 { if(typeof(T)==typeof(string))return (IComparer<T>)(object)StringComparer.Ordinal; if(typeof(T)==typeof((int EventOrdinal,string ActorId)))return (IComparer<T>)(object)Comparer<(int,string)>.Create((a,b)=>{ int c=a.Item1.CompareTo(b.Item1); if(c!=0)return c; return string.CompareOrdinal(a.Item2,b.Item2); }); if(typeof(T)==typeof((string ActorId,string SourceCategory,string SourceId,long ActivationTick,long EventOrdinal)))return (IComparer<T>)(object)Comparer<(string,string,string,long,long)>.Create((a,b)=>{ int c=string.CompareOrdinal(a.Item1,b.Item1); if(c!=0)return c; c=string.CompareOrdinal(a.Item2,b.Item2); if(c!=0)return c; c=string.CompareOrdinal(a.Item3,b.Item3); if(c!=0)return c; c=a.Item4.CompareTo(b.Item4); return c!=0?c:a.Item5.CompareTo(b.Item5); }); return Comparer<T>.Default; }
 internal static readonly IComparer<T> Comparer=Create();
}
