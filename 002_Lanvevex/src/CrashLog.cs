/*
 * Keeps a plain-text log for each launcher process under local application data and detects
 * unclean exits. Start creates the log and writes running.txt holding its path, and Stop deletes
 * that marker. A marker found at the next Start therefore means the previous run never reached
 * Stop. Write does nothing before Start, and every logging failure is swallowed.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Lanvevex;
public static class CrashLog
{
 /// <summary>
 /// gate serialises appends; file stays null until Start succeeds; lastProgress throttles Progress.
 /// </summary>
 static readonly object gate=new();static string? file;static DateTime lastProgress;
 public static string Folder=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LANVEVEX","Launcher","Logs");
 public static void Start()
 {
  try
  {
   Directory.CreateDirectory(Folder);
   file=Path.Combine(Folder,$"launcher-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Environment.ProcessId}.log");
   Write("START version="+SelfUpdater.CurrentVersion+" OS="+Environment.OSVersion+" x64="+Environment.Is64BitProcess);
   var running=Path.Combine(Folder,"running.txt");
   if(File.Exists(running))Write("Previous launcher did not record a clean exit. Previous log: "+File.ReadAllText(running));
   File.WriteAllText(running,file);
   // Only the five newest logs survive, counting the one just created.
   foreach(var old in Directory.EnumerateFiles(Folder,"launcher-*.log").OrderByDescending(File.GetLastWriteTimeUtc).Skip(5))File.Delete(old);
  }catch{}
 }
 public static void Write(string text)
 {
  // Each line opens, appends and closes the file with FileShare.ReadWrite, so other processes can
  // read it meanwhile; lines start with a UTC round-trip timestamp.
  try{lock(gate){if(file is null)return;using var sw=new StreamWriter(new FileStream(file,FileMode.Append,FileAccess.Write,FileShare.ReadWrite)){AutoFlush=true};sw.WriteLine($"{DateTime.UtcNow:O} {text}");}}catch{}
 }
 public static void Progress(TransferProgress p)
 {
  // At most one progress line per five seconds; calls in between are dropped, and this check runs
  // outside the lock.
  if(DateTime.UtcNow-lastProgress<TimeSpan.FromSeconds(5))return;lastProgress=DateTime.UtcNow;
  using var current=Process.GetCurrentProcess();
  Write($"PROGRESS done={p.Done} total={p.Total} unit={p.Unit} stage={p.Stage} privateMiB={current.PrivateMemorySize64/1048576} managedMiB={GC.GetTotalMemory(false)/1048576}");
 }
 public static void Error(string source,Exception exception)
 {
  var sb=new StringBuilder("ERROR "+source);
  // Walks the inner-exception chain, writing type, HRESULT as eight hex digits and stack trace for
  // each; messages are not logged.
  for(Exception? cur=exception;cur is not null;cur=cur.InnerException)sb.AppendLine().Append(cur.GetType().FullName).Append(" HRESULT=0x").Append(cur.HResult.ToString("X8")).AppendLine().Append(cur.StackTrace);
  Write(sb.ToString());
 }
 public static void Stop(){Write("CLEAN EXIT");try{File.Delete(Path.Combine(Folder,"running.txt"));}catch{}}
}
