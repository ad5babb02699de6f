/*
 * Applies a staged release over an install directory under a journal, so that an interrupted
 * update can be rolled back. Apply checks the staging files, backs up and hash-checks each
 * existing target, then writes the journal and moves each staged file into place. Any failure
 * calls Restore, which reads the journal, checks every backup, puts back changed files and moves
 * aside files the update added. Confirm deletes the journal to commit. While the journal exists,
 * Pending is true and Apply refuses to run.
 */
using System.Text.Json;
namespace Lanvevex.Updates;
/// <summary>Journalled updater transaction under the install's .lanvevex-self-update workspace.</summary>
public static class UpdateTransaction
{
 public static string Workspace(string install)
 {
  string w=Path.Combine(Path.GetFullPath(install),".lanvevex-self-update");
  Release.CheckLinks(w);
  return w;
 }
 public static bool Pending(string install)=>File.Exists(Path.Combine(Workspace(install),"journal.json"));
 public static void Apply(string install,string staging,ReleaseManifest manifest,Action<int>? afterReplace=null)
 {
  Release.VerifyFiles(staging,manifest);
  string w=Workspace(install);
  // This check comes before any backup is written, so backups from an unrecovered update are not
  // overwritten.
  if(Pending(install))throw new IOException("A previous launcher update requires recovery.");
  Directory.CreateDirectory(w);
  List<OriginalFile> originals=new();
  foreach(ReleaseFile f in manifest.Files){
   string target=Release.Under(install,f.Path);
   bool existed=File.Exists(target);
   string? hash=existed?Release.Hash(target):null;
   originals.Add(new(f.Path,existed,hash));
   if(existed){
    string backup=Release.Under(Path.Combine(w,"backup"),f.Path);
    Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
    File.Copy(target,backup,true);
    if(Release.Hash(backup)!=hash)throw new IOException("Backup verification failed.");
   }
  }
  // The journal is written only after every backup has passed its check, so Restore never sees a
  // journal with missing backups.
  Release.AtomicJson(Path.Combine(w,"journal.json"),new UpdateJournal("applying",originals.ToArray()));
  try{
   int count=0;
   foreach(ReleaseFile f in manifest.Files){
    string target=Release.Under(install,f.Path);
    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
    string tmp=target+".lanvevex-new";
    Release.CheckLinks(tmp);
    File.Copy(Release.Under(staging,f.Path),tmp,true);
    Replace(install,tmp,target);
    // The callback gets the 1-based count of replaced files, for example 3 after the third file.
    afterReplace?.Invoke(++count);
   }
   Release.VerifyFiles(install,manifest);
  }catch{
   Restore(install);
   throw;
  }
 }
 public static void Restore(string install)
 {
  string w=Workspace(install);
  string journal=Path.Combine(w,"journal.json");
  if(!File.Exists(journal))return;
  UpdateJournal tx=JsonSerializer.Deserialize<UpdateJournal>(File.ReadAllText(journal))?? throw new IOException("Unreadable recovery journal.");
  if(tx.Files.Length>1000)throw new IOException("Invalid recovery journal.");
  // All backups are checked in a first pass, so a bad backup stops recovery before any install
  // file changes.
  foreach(OriginalFile f in tx.Files){
   Release.Under(install,f.Path);
   if(f.Existed){
    string backup=Release.Under(Path.Combine(w,"backup"),f.Path);
    if(!File.Exists(backup) || Release.Hash(backup)!=f.Sha256)throw new IOException("Recovery backup failed verification.");
   }
  }
  foreach(OriginalFile f in tx.Files){
   string target=Release.Under(install,f.Path);
   if(f.Existed){
    // Files that already match their recorded hash are skipped, so running Restore again after a
    // partial rollback only redoes the files that differ.
    if(!File.Exists(target)|| Release.Hash(target)!=f.Sha256){
     string tmp=target+".lanvevex-restore";
     Release.CheckLinks(tmp);
     File.Copy(Release.Under(Path.Combine(w,"backup"),f.Path),tmp,true);
     Replace(install,tmp,target);
    }
   }else if(File.Exists(target))Retire(install,target);
  }
  File.Delete(journal);
 }
 /// <summary>
 /// The backup folder is left on disk.
 /// </summary>
 public static void Confirm(string install)=>File.Delete(Path.Combine(Workspace(install),"journal.json"));
 private static void Replace(string install,string staged,string target)
 {
  try{File.Move(staged,target,true);}
  catch(Exception e) when((e is UnauthorizedAccessException||e is IOException) && File.Exists(target)){Retire(install,target);File.Move(staged,target);}
 }
 private static void Retire(string install,string target)
 {
  string old=Path.Combine(Workspace(install),"in-use");
  Release.CheckLinks(old);
  Directory.CreateDirectory(old);
  // A GUID name keeps repeated retirements of the same file from colliding, and the original
  // extension is kept.
  File.Move(target,Path.Combine(old,Guid.NewGuid().ToString("N")+Path.GetExtension(target)));
 }
}
