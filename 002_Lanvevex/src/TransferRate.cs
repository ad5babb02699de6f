/*
 * Estimates a rate from samples of a growing count taken at least 0.25 s apart and kept within an
 * 8 s window, blending each new raw rate 30% into the previous value.
 */
namespace Lanvevex;
public sealed class TransferRate{
 readonly Queue<(double Time,long Bytes)> samples=new();
 double previous=-1;double? smoothed;long last;
 public void Reset(){samples.Clear();smoothed=null;previous=-1;last=0;}
 public double? Update(long bytes,double seconds){
  // A count or time that goes backwards is treated as a restart, so all history is dropped.
  if(previous>=0&&(bytes<last||seconds<previous))Reset();
  if(previous<0||seconds-previous>=.25){samples.Enqueue((seconds,bytes));previous=seconds;last=bytes;}
  while(samples.Count>2&&seconds-samples.Peek().Time>8)samples.Dequeue();
  if(samples.Count<2||seconds-samples.Peek().Time<1)return null;
  var oldest=samples.Peek();var raw=Math.Max(0,(bytes-oldest.Bytes)/Math.Max(1,seconds-oldest.Time));
  return smoothed=smoothed is {} v?v*.7+raw*.3:raw;
 }
}
