#nullable enable
namespace Lanvevex;
using System;
using System.Collections.Generic;
public sealed class JdMonsterTargetReader(IJdMemory memory,long imageBase)
{
 const long MonsterRva=17405248,RootUpdate=23047152,Vtable=18286448;
 public static bool Eligible(long vtableRva,int id,int state)
 {
  // Only negative ids with the monster vtable qualify, and any excluded state bit disqualifies.
  if(id>=0||vtableRva!=MonsterRva)return false;
  const int excludedStates=1134728;
  return (state&excludedStates)==0;
 }
 public bool TryReadCurrent(JdCharacter expected,out int id)
 {
  id=0;
  try
  {
   var current=new JdCharacterReader(memory,imageBase);
   if(!current.TryRead(out var first)||first!=expected)return false;
   var singleton=Q(imageBase+RootUpdate); var update=Q(singleton+56); var object_=Q(update+96);
   var value=I(object_+12916);
   // Reads bracketed by two character checks; a changed character or moved pointer discards the
   // value.
   if(!current.TryRead(out var second)||second!=expected||Q(update+96)!=object_)return false;
   id=value;return true;
  }catch(InvalidOperationException){return false;}
 }
 /// <summary>
 /// Rejects addresses below 64 KB, ranges past the user-mode limit and lengths over 800,000 bytes.
 /// </summary>
 byte[] Read(long a,int n)
 { if(a<65536||n is<0 or>800_000||a>140_737_488_289_792L-n) throw new InvalidOperationException(); var b=new byte[n]; if(!memory.Read(a,b))throw new InvalidOperationException(); return b; }
 long Q(long a)=>BitConverter.ToInt64(Read(a,8));
 int I(long a)=>BitConverter.ToInt32(Read(a,4));
 public bool TryRead(JdCharacter expected,out IReadOnlyList<JdTargetCandidate> monsters)
 {
  monsters=Array.Empty<JdTargetCandidate>();
  try
  {
   var current=new JdCharacterReader(memory,imageBase);
   if(!current.TryRead(out var first)||first!=expected)return false;
   var singleton=Q(imageBase+RootUpdate); var update=Q(singleton+56); var object_=Q(update+24);
   if(object_==0)object_=Q(update+16);
   // The vtable check confirms the container type before its fields are trusted.
   var container=Q(object_+80); if(Q(container)!=imageBase+Vtable)return false;
   var buckets=Q(container+48); var bucketCount=Q(container+72);
   // 100,000 buckets times 8 bytes is exactly the 800,000-byte read cap.
   if(bucketCount is<1 or>100_000)return false;
   var table=Read(buckets,(int)bucketCount*8);
   var seen=new HashSet<long>(); var ids=new HashSet<int>(); var result=new List<JdTargetCandidate>(); var proofs=new List<(long Address,byte[] Bytes)>();
   for(var i=0;i<bucketCount;i++)
   {
    var cursor=BitConverter.ToInt64(table,i*8);
    while(cursor!=0)
    {
     // A repeated node or more than 4096 nodes fails the whole read.
     if(seen.Count>=4096||!seen.Add(cursor))return false;
     var node=Read(cursor,20); proofs.Add((cursor,node));
     var entity=BitConverter.ToInt64(node,8); var nodeId=BitConverter.ToInt32(node,16);
     cursor=BitConverter.ToInt64(node);
     if(Q(entity)!=imageBase+MonsterRva)continue;
     var data=Read(entity+360,8); if(BitConverter.ToInt32(data)!=nodeId)return false;
     var instanceId=BitConverter.ToInt32(data,4); var state=I(entity+800);
     if(!Eligible(MonsterRva,nodeId,state)||instanceId<=0)continue;
     if(!ids.Add(nodeId))return false;
     proofs.Add((entity,BitConverter.GetBytes(imageBase+MonsterRva))); proofs.Add((entity+360,data)); proofs.Add((entity+800,BitConverter.GetBytes(state)));
     result.Add(new(nodeId,"#"+instanceId,entity,true,instanceId));
    }
   }
   // Re-reads the table and every recorded range; any change means the list moved during the walk.
   if(Q(container+48)!=buckets||Q(container+72)!=bucketCount||!Read(buckets,table.Length).AsSpan().SequenceEqual(table))return false;
   foreach(var (Address,Bytes) in proofs)if(!Read(Address,Bytes.Length).AsSpan().SequenceEqual(Bytes))return false;
   if(!current.TryRead(out var second)||second!=expected)return false;
   monsters=result;return true;
  }catch(InvalidOperationException){return false;}
 }
}

public static class JdNativeTiming
{
 public static Action<Span>? Sink{get;set;}
 public static int Measure(string operation,Func<int> invoke)
 {
  var sink=Sink; if(sink==null)return invoke();
  // If invoke throws, the span still reports int.MinValue as its result.
  var start=System.Diagnostics.Stopwatch.GetTimestamp(); var result=int.MinValue;
  try{return result=invoke();}
  finally{sink(new(operation,start,System.Diagnostics.Stopwatch.GetTimestamp(),result));}
 }
 public sealed record Span(string Operation,long Start,long End,int Result);
}
