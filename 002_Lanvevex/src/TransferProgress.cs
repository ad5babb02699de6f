/*
 * Holds a transfer status message and counts, deriving a clamped percentage and a display label.
 */
namespace Lanvevex;
/// <summary>
/// Percent is null unless Total is positive; Done 150 of Total 100 clamps to 100.0%.
/// </summary>
public record TransferProgress(string Message,long Done=0,long Total=0,bool IsSecondary=false,bool Hide=false,string Unit="bytes",TransferStage? Stage=null,long? NetworkBytes=null)
{public double? Percent=>Total>0?Math.Clamp(100.0*Done/Total,0,100):null;public string Label=>Percent is double p?$"{p:0.0}% · {Message}":"—% · "+Message+" (calculating total)";}
