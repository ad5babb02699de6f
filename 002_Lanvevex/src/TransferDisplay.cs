/*
 * Turns TransferProgress reports into display text. Accept sends secondary reports to the network
 * slot and all others to the main slot, and the text properties then format done/total, speed and
 * ETA using a shared stopwatch and one TransferRate per slot. The main rate restarts whenever the
 * stage, unit or total changes, so one speed never mixes counts of different kinds. Reset clears
 * everything for a new transfer.
 */
using System.Diagnostics;

namespace Lanvevex;
public sealed class TransferDisplay{
 readonly Stopwatch clock=Stopwatch.StartNew();readonly TransferRate mainRate=new(),networkRate=new();
 TransferProgress? main,network;
 public TransferStage Stage{get;private set;}=TransferStage.Preparing;
 public bool Paused{get;set;}
 public string Diagnostic{get;private set;}="";
 TransferStage? lastStage;string? lastUnit;long mainTotal;
 public void Reset(){main=null;network=null;lastStage=null;mainRate.Reset();networkRate.Reset();clock.Restart();Paused=false;Diagnostic="";Stage=TransferStage.Preparing;}
 /// <summary>
 /// A secondary report with Hide set clears the network slot; NetworkBytes, when present, is fed to
 /// the rate in place of Done.
 /// </summary>
 public void Accept(TransferProgress p){Diagnostic = p.Message;if(p.IsSecondary){if(p.Hide)network=null;else{network=p;networkRate.Update(p.NetworkBytes??p.Done,clock.Elapsed.TotalSeconds);}return;}
  Stage = TransferStages.Resolve(p);
  if(lastStage!=Stage||lastUnit!=p.Unit||mainTotal!=p.Total){mainRate.Reset();lastStage=Stage;lastUnit=p.Unit;mainTotal=p.Total;}
  main=p;}
 public double? Percent=>main?.Percent;public bool HasNetwork=>network is not null;public double? NetworkPercent=>network?.Percent;
 public string MainText=>Describe(main,mainRate);public string NetworkText=>Describe(network,networkRate);
 string Describe(TransferProgress? p,TransferRate rate){if(p is null)return"";
  if(TransferStages.Resolve(p)==TransferStage.Preparing&&p.Total==0)return L.T("Calculating…");
  bool bytes=p.Unit=="bytes";
  bool transfer=TransferStages.Resolve(p)is TransferStage.Downloading or TransferStage.Uploading;
  var text=bytes?(Size(p.Done)+" / "+(p.Total>0?Size(p.Total):L.T("Total unavailable")))
   :$"{p.Done:N0} / {(p.Total>0?$"{p.Total:N0}":"—")} {L.T(p.Unit)}";
  // While paused, Describe adds no samples to the rate and shows neither speed nor ETA.
  if(Paused)return text;
  var speed=rate.Update(p.NetworkBytes??p.Done,clock.Elapsed.TotalSeconds);
  text += transfer?" · "+L.T("Speed")+": "+(speed is {}s?(bytes?Size((long)s):s.ToString("0.0")+" "+L.T(p.Unit))+"/s":L.T("Calculating…")):"";
  var eta=p.Total>0&&speed is >0&&p.Done<p.Total?Remaining((p.Total-p.Done)/speed.Value):p.Total>0&&p.Done<p.Total?L.T("Calculating…"):"";
  return text+(eta.Length>0?" · "+L.T("ETA")+": "+eta:"");}
 /// <summary>
 /// Divides by 1024 until the value is below 1024 or the unit is TB, so 1,572,864 bytes gives "1.5
 /// MB"; plain bytes print without decimals.
 /// </summary>
 public static string Size(long bytes){double v=Math.Max(0,bytes);string[] u={"B","KB","MB","GB","TB"};int i=0;for(;v>=1024&&i<u.Length-1;v/=1024,i++);
  return v.ToString(i==0?"N0":"0.0")+" "+u[i];}
 /// <summary>
 /// Estimates that are not finite or exceed a week show as calculating; others round up to at least
 /// one second, so 3725 s gives "1h 2m".
 /// </summary>
 static string Remaining(double seconds){if(double.IsNaN(seconds)||double.IsInfinity(seconds)||seconds>7*86400)return L.T("Calculating…");var r=TimeSpan.FromSeconds(Math.Max(1,Math.Ceiling(seconds)));
  return(r.TotalHours>=1?$"{(int)r.TotalHours}h {r.Minutes}m":$"{r.Minutes}m {r.Seconds}s")+" "+L.T("remaining");}
}
