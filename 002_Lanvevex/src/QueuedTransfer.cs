/*
 * Holds a queued job's fixed key, title, operation and run delegate, plus a status string that
 * starts as "Queued"; setting Status raises PropertyChanged for Status only, and State returns the
 * stored value without passing it through L.T.
 */
using System.ComponentModel;

namespace Lanvevex;

public sealed class QueuedTransfer(string key,string title,string operation,Func<Task> run):INotifyPropertyChanged{
 string status="Queued";
 public SavedTransfer? Saved { get; init; }
 public string Key{get;}=key;public string Title{get;}=title;public string Operation{get;}=operation;public Func<Task> Run{get;}=run;
 public string Status{get=>L.T(status);set{status=value;PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(Status)));}}
 public string State=>status;
 public event PropertyChangedEventHandler? PropertyChanged;
}
