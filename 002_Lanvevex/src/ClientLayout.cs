/*
 * Converts a Seiya or Swordsman client folder to the layout with game files under element/, and
 * checks that a client path uses only letters and digits. Normalize works in two phases. It first
 * records the names to move in a journal, then moves each one. A rerun after an interruption
 * replays the journal, skips names that have already moved, and deletes the journal only when
 * every move has succeeded. ClientPathCompatibility.Problem builds the rejection message and
 * Validate turns it into an exception.
 */
using System.IO;
using System.Text.Json;

namespace Lanvevex;
/// <summary>
/// Moves every top-level entry except the .lanvevex files and the element, config, launcher and
/// patcher folders into element/. It runs only when a journal or bin/ with the primary executable
/// exists, so already converted installs return early.
/// </summary>
public static class ClientLayout{public static void Normalize(GameProfile game,string root){if(game.Id is not("seiya-reborn" or "swordsman-reborn")) return;var journal=SafeFiles.Under(root,".lanvevex-layout.json");var primary=game.Id=="seiya-reborn"?"seiya.exe":"xajh.exe";if(!File.Exists(journal)&&!File.Exists(SafeFiles.Under(root,"bin/"+primary)))return;using var lease=InstallationFiles.Lease(root);if(GameLibrary.IsRunning(game,root))throw new IOException("Close all game clients before converting the client folder.");if(File.Exists(SafeFiles.Under(root,".lanvevex-cpw/journal.json")))throw new IOException("Recover the interrupted patch before converting the client folder.");string[] moved;if(File.Exists(journal)) moved=JsonSerializer.Deserialize<string[]>(File.ReadAllText(journal))??throw new IOException("Invalid folder conversion journal.");else{InstallationFiles.Inspect(root);moved=Directory.EnumerateFileSystemEntries(root).Select(Path.GetFileName).OfType<string>().Where(n=>!n.StartsWith(".lanvevex",StringComparison.OrdinalIgnoreCase)&&!new[]{"element","config","launcher","patcher"}.Contains(n,StringComparer.OrdinalIgnoreCase)).ToArray();foreach(var n in moved){var destination=SafeFiles.Under(root,"element/"+n);if(File.Exists(destination)||Directory.Exists(destination))throw new IOException("Client conversion would overwrite an existing file or folder: "+destination);}
    // The journal is written before anything moves, and only after every destination has been
    // checked as free. A collision therefore aborts with nothing moved, and a crash part-way
    // leaves a list that the next run can finish.
    SafeFiles.AtomicJson(journal,moved);}
// Each journal name is checked again as a bare name other than element. A name whose source is
// gone but whose destination exists counts as already moved. Both present, or both absent, throws
// and leaves the journal in place.
Directory.CreateDirectory(SafeFiles.Under(root,"element"));foreach(var n in moved){if(Path.GetFileName(n)!=n||n.Equals("element",StringComparison.OrdinalIgnoreCase))throw new IOException("Invalid folder conversion entry.");var source=SafeFiles.Under(root,n);var destination=SafeFiles.Under(root,"element/"+n);bool sourceExists=File.Exists(source)||Directory.Exists(source);bool destinationExists=File.Exists(destination)||Directory.Exists(destination);if(sourceExists&&destinationExists)throw new IOException("Folder conversion conflict: "+n);if(!sourceExists&&!destinationExists)throw new IOException("Folder conversion is missing: "+n);if(!sourceExists)continue;if(Directory.Exists(source))Directory.Move(source,destination);else File.Move(source,destination);}File.Delete(journal);}}
/// <summary>
/// Every character after the path root must be an ASCII letter, digit or separator. A drive root
/// such as D:\ is not checked, but a UNC root is. Dots, spaces and hyphens fail, so D:\Games\Seiya
/// passes and D:\My Games does not.
/// </summary>
public static class ClientPathCompatibility{public static string? Problem(GameProfile game,string path){if(game.Id is not("seiya-reborn" or "swordsman-reborn"))return null;var full=Path.GetFullPath(path);bool safe=full[(Path.GetPathRoot(full)?.Length??0)..].All(c=>c is>='A'and<='Z'||c is>='a'and<='z'||c is>='0'and<='9'||c is '\\' or '/');var root=Path.GetPathRoot(full)??"";if(root.StartsWith(@"\\"))safe&=root.All(c=>c is>='A'and<='Z'||c is>='a'and<='z'||c is>='0'and<='9'||c is '\\' or '/');
// The message carries the game name and the full path, so the user sees which folder was rejected.
if(safe)return null;return game.Name+": "+L.T("This client requires folder names containing only English letters (A-Z, a-z) and numbers (0-9), including every parent folder. Spaces, accented letters and other symbols are not allowed. Choose a path such as D:\\Games\\Seiya or D:\\Games\\Swordsman.")+"\n\n"+full;}
    /// <summary>
    /// Throws an IOException carrying the same text that Problem returns.
    /// </summary>
    public static void Validate(GameProfile game,string path){var problem=Problem(game,path);if(problem!=null)throw new IOException(problem);}}
