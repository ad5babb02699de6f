/*
 * Applies a batch of file changes under a root folder as one journaled transaction. The batch can
 * hold whole-file replacements, in-place byte-range overwrites and deletions. Apply first backs up
 * every target and records each backup with its SHA-256 hash in a journal. Only then does it make
 * the changes, run optional validation and delete the journal. On any failure, Recover uses the
 * journal to put every target back. Apply refuses to start while a journal is left over, so
 * Recover must run first after an interrupted transaction.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Lanvevex;
/// <summary>
/// Existed false means the target was absent, so restoring deletes it; Hash is the hex SHA-256 of
/// the backup; a non-null Offset means only the byte block at that position was saved.
/// </summary>
public sealed record CpwBackup(string Path,string Backup,bool Existed,string Hash,long? Offset=null);
public sealed record CpwRange(string Path,long Offset,string Source);
public static class CpwTransaction
{
 static string Journal(string root)=>SafeFiles.Under(root,".lanvevex-cpw/journal.json");
 /// <summary>
 /// Overwrites target bytes in place from offset with the whole source and never grows the target,
 /// e.g. a 100-byte target with a 10-byte source accepts offsets 0 to 90 and throws at 95.
 /// </summary>
 static void CopyRange(string source,string target,long offset)
 {
  using var s=File.OpenRead(source);using var t=new FileStream(target,FileMode.Open,FileAccess.ReadWrite,FileShare.None);
  if(offset<0||offset>t.Length-s.Length)throw new IOException("Version update leaves file bounds.");
  t.Position=offset;s.CopyTo(t);t.Flush(true);
 }
 /// <summary>
 /// All existing backups are hash-checked before any target is touched, so a damaged backup aborts
 /// with nothing restored.
 /// </summary>
 public static void Recover(string root)
 {
  var file=Journal(root);if(!File.Exists(file))return;
  var backups=JsonSerializer.Deserialize<CpwBackup[]>(File.ReadAllText(file))??throw new IOException("Invalid CPW recovery journal.");
  foreach(var b in backups)
   if(b.Existed)
   {
    using var stream=File.OpenRead(SafeFiles.Under(root,b.Backup));
    if(Convert.ToHexString(SHA256.HashData(stream))!=b.Hash)throw new IOException("CPW backup is damaged; manual recovery required.");
   }
  foreach(var b in backups)
  {
   var t=SafeFiles.Under(root,b.Path);
   // Range backups are written back in place. Whole files go through a .lanvevex-restore copy and
   // a move, so the target is never half written. Files that did not exist before are deleted.
   if(b.Offset is {} o)CopyRange(SafeFiles.Under(root,b.Backup),t,o);
   else if(b.Existed){File.Copy(SafeFiles.Under(root,b.Backup),SafeFiles.Under(root,b.Path+".lanvevex-restore"),true);File.Move(SafeFiles.Under(root,b.Path+".lanvevex-restore"),t,true);}
   else if(File.Exists(t))File.Delete(t);
  }
  // The journal is deleted only after every entry is restored, so an interrupted recovery can
  // simply run again.
  File.Delete(file);
 }
 public static void Apply(
  string root,
  Dictionary<string,string> staged,
  Action<int>? afterReplace=null,
  IReadOnlyList<CpwRange>? ranges=null,
  IReadOnlyCollection<string>? deleted=null,
  Action? validate=null,
  IProgress<TransferProgress>? progress=null,
  bool discardBackupsAfterSuccess=false,
  bool consumeStagedFiles=false,
  IReadOnlySet<string>? retainBackups=null)
 {
  if(File.Exists(Journal(root)))throw new IOException("Pending CPW recovery.");
  var b=new List<CpwBackup>();
  var id=Guid.NewGuid().ToString("N");int n=0;
  // Order is staged files, then ranges, then deletions; backups and application both follow it,
  // and afterReplace counts positions in it.
  var changes=staged.Select(p=>new Change(p.Key,p.Value,null))
   .Concat((ranges??[]).Select(p=>new Change(p.Path,p.Source,p.Offset)))
   .Concat((deleted??[]).Select(p=>new Change(p,null,null))).ToArray();
  var fullPaths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // Two whole-file changes (replacement or deletion) on the same path, compared
  // case-insensitively, throw; several ranges on one path are allowed.
  foreach(var c in changes){SafeFiles.Under(root,c.Path);if(c.Offset is null&&!fullPaths.Add(c.Path))throw new IOException("Conflicting CPW replacements.");}
  if(changes.Any(c=>c.Offset is not null&&fullPaths.Contains(c.Path)))throw new IOException("Whole-file and range repair overlap.");
  // Backup size per change: the current target size (0 if absent) for whole files, the source
  // block size for ranges.
  var oldSizes=changes.Select(c=>c.Offset is null?(File.Exists(SafeFiles.Under(root,c.Path))?new FileInfo(SafeFiles.Under(root,c.Path)).Length:0):new FileInfo(c.Source!).Length).ToArray();
  // Staged sources that will be copied rather than moved: all of them unless consumeStagedFiles is
  // set and the source shares the root's volume.
  var externalBlocks=changes.Where(c=>c.Source is not null&&c.Offset is null&&(!consumeStagedFiles||!string.Equals(Path.GetPathRoot(Path.GetFullPath(c.Source!)),Path.GetPathRoot(Path.GetFullPath(root)),StringComparison.OrdinalIgnoreCase))).Sum(c=>new FileInfo(c.Source!).Length);
  // Backups plus copied files plus the largest backup as headroom, e.g. backups of 10 and 20 bytes
  // and a copied 30-byte file need 60; checked throws on overflow.
  SafeFiles.RequireSpace(root,checked(oldSizes.Sum()+externalBlocks+oldSizes.DefaultIfEmpty(0).Max()));
  foreach(var c in changes)
  {
   var target=SafeFiles.Under(root,c.Path);
   var retained=retainBackups?.Contains(c.Path)==true;
   // Retained backups keep their relative path under recovered/{id}; all others are numbered 1, 2,
   // ... under backups/{id}.
   var backup=retained?$".lanvevex-cpw/recovered/{id}/{c.Path}":$".lanvevex-cpw/backups/{id}/{n+1}";
   n++;
   var existed=File.Exists(target);
   string hash=null!;
   if(c.Offset is {} offset&&!existed)throw new IOException("Version update target is missing.");
   if(existed)
   {
    var backupPath=SafeFiles.Under(root,backup);
    Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
    if(c.Offset is {} o)
    {
     using var current=File.OpenRead(target);
     var length=new FileInfo(c.Source!).Length;
     // Range blocks are at most 4096 bytes and must lie inside the current file, which also keeps
     // the int cast in range.
     if(length>4096||o<0||o>current.Length-length)throw new IOException("Invalid version update range.");
     current.Position=o;var block=new byte[(int)length];current.ReadExactly(block);File.WriteAllBytes(backupPath,block);
    }
    else File.Copy(target,backupPath);
    // The backup is flushed to disk before hashing, so the journal hash matches what was
    // persisted.
    using var fs=new FileStream(backupPath,FileMode.Open,FileAccess.ReadWrite);
    fs.Flush(true);hash=Convert.ToHexString(SHA256.HashData(fs));
   }
   b.Add(new CpwBackup(c.Path,backup,existed,hash,c.Offset));
   progress?.Report(new TransferProgress("Backing up repair files",n,Math.Max(1,changes.Length),false,false,"files",null));
  }
  // The journal is written and flushed only after every backup exists; from here on a failure is
  // undone by Recover.
  SafeFiles.AtomicJson(Journal(root),b);
  using(var fs=new FileStream(Journal(root),FileMode.Open,FileAccess.ReadWrite))
   fs.Flush(true);
  try
  {
   n=0;
   foreach(var c in changes)
   {
    var target=SafeFiles.Under(root,c.Path);
    if(c.Offset is {} offset)CopyRange(c.Source!,target,offset);
    else if(c.Source is null){if(File.Exists(target))File.Delete(target);}
    else
    {
     Directory.CreateDirectory(Path.GetDirectoryName(target)!);
     // Whole files land in a .lanvevex-replace sibling and are then moved over the target, so the
     // target is never half written.
     var inflight=SafeFiles.Under(root,c.Path+".lanvevex-replace");
     // Moving instead of copying consumes the staged file.
     if(consumeStagedFiles&&string.Equals(Path.GetPathRoot(c.Source!),Path.GetPathRoot(inflight),StringComparison.OrdinalIgnoreCase))File.Move(c.Source!,inflight,true);
     else File.Copy(c.Source!,inflight,true);
     using(var fs=new FileStream(inflight,FileMode.Open,FileAccess.ReadWrite))fs.Flush(true);
     File.Move(inflight,target,true);
    }
    n++;afterReplace?.Invoke(n);
    progress?.Report(new TransferProgress("Applying repair",n,Math.Max(1,changes.Length),false,false,"files",null));
   }
   // Validation runs before the journal is deleted, so an exception from it rolls back every
   // change.
   validate?.Invoke();
   File.Delete(Journal(root));
  }
  catch{Recover(root);throw;}
  // Backups are discarded only after success and on a best-effort basis; retained backups and the
  // backup folders stay.
  if(discardBackupsAfterSuccess)foreach(var item in b)
  {
   try{if(item.Existed&&retainBackups?.Contains(item.Path)!=true)File.Delete(SafeFiles.Under(root,item.Backup));}
   catch(IOException){}
   catch(UnauthorizedAccessException){}
  }
 }
 /// <summary>
 /// A null Source means delete the path; a non-null Offset means a range write.
 /// </summary>
 sealed record Change(string Path,string? Source,long? Offset);
}
