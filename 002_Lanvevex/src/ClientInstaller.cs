/*
 * Downloads a client archive over HTTPS with resume support, verifies it, and unpacks it into a
 * new folder under size and count limits. Download writes to a ".part" file and stores the
 * server's strong ETag in a JSON sidecar, so a later call can request only the missing bytes with
 * Range and If-Range. The part file replaces the destination only after its length and SHA-256
 * check out. Request follows redirects itself, re-checking HTTPS on each hop. Extract totals the
 * entry list in one pass, streams the entries in a second, and requires both passes to agree.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace Lanvevex;

/// <summary>
/// The HttpClient built from the optional handler owns it and disposes it along with this instance.
/// </summary>
public sealed class ClientInstaller(HttpMessageHandler? handler = null) : IDisposable
{
 /// <summary>
 /// Lifts the contents of a wrapped folder up into staging, for example staging/Game/bin becoming
 /// staging/bin. Results of Under calls are discarded, so those calls act only as path checks.
 /// Every name is tested for a collision before anything moves, so a conflict leaves the tree
 /// untouched. Emptied folders are then deleted from clientRoot upward, stopping at the first
 /// non-empty one or at staging.
 /// </summary>
 public static string NormalizeRoot(string staging,string clientRoot){staging=Path.GetFullPath(staging);clientRoot=Path.GetFullPath(clientRoot);if(string.Equals(staging,clientRoot,StringComparison.OrdinalIgnoreCase))return staging;_=SafeFiles.Under(staging,Path.GetRelativePath(staging,clientRoot));var entries=Directory.GetFileSystemEntries(clientRoot);foreach(var entry in entries){string target=SafeFiles.Under(staging,Path.GetFileName(entry));if(File.Exists(target)||Directory.Exists(target))throw new IOException("Archive contains conflicting root and wrapped client files: "+Path.GetFileName(entry));}foreach(var entry in entries){string target=SafeFiles.Under(staging,Path.GetFileName(entry));if(Directory.Exists(entry))Directory.Move(entry,target);else File.Move(entry,target);}for(string? parent=clientRoot;!string.Equals(parent,staging,StringComparison.OrdinalIgnoreCase);parent=Path.GetDirectoryName(parent)){_=SafeFiles.Under(staging,Path.GetRelativePath(staging,parent!));if(Directory.EnumerateFileSystemEntries(parent!).Any())break;Directory.Delete(parent!,false);}return staging;}
 /// <summary>
 /// Automatic redirects are off so that Request can validate each hop. The timeout is infinite
 /// because Request and Read apply their own deadlines.
 /// </summary>
 private readonly HttpClient http = new(handler ?? new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
 public void Dispose() => http.Dispose();
 /// <summary>
 /// Rejects relative URLs, any scheme other than https, and URLs that carry user info.
 /// </summary>
 public static Uri Https(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps && u.UserInfo == "" ? u : throw new InvalidDataException("A direct HTTPS URL is required.");
 /// <summary>
 /// An offset of zero or less sends no Range header and asks for the whole body.
 /// </summary>
 public Task<HttpResponseMessage> Get(Uri uri, long offset, string? etag, CancellationToken ct) => Request(uri, offset <= 0 ? null : offset, null, etag, ct);
 public Task<HttpResponseMessage> Range(Uri uri,long first,long last,string validator,CancellationToken ct)=>Request(uri,first,last,validator,ct);
 private async Task<HttpResponseMessage> Request(Uri uri, long? offset, long? last, string? etag, CancellationToken ct)
 {
  // Each pass handles one redirect hop; a sixth redirect in a row ends in the exception after the
  // loop.
  for (int attempt = 0; attempt < 6; attempt++)
  {
   // Re-checked on every hop, so a redirect to plain http or to a URL with credentials fails here.
   Https(uri.AbsoluteUri);
   using var req = new HttpRequestMessage(HttpMethod.Get, uri);
   req.Headers.UserAgent.ParseAdd("LANVEVEXLauncher/0.2");
   if (offset.HasValue)
   {
    req.Headers.Range = new RangeHeaderValue(offset, last);
    // With If-Range, a server whose entity has changed sends a full 200 response instead of bytes
    // that no longer fit the part file.
    if (etag is not null) req.Headers.TryAddWithoutValidation("If-Range", etag);
   }
   using var start = CancellationTokenSource.CreateLinkedTokenSource(ct);
   // This 30-second deadline is linked to ct and passed to Send together with ct itself.
   start.CancelAfter(TimeSpan.FromSeconds(30));
   var response = await NetworkErrors.Send(http, req, start.Token, ct);
   int status = (int)response.StatusCode;
   // A relative Location is resolved against the current URI before the next attempt.
   if (status is >= 301 and <= 303 or 307 or 308) { var next = response.Headers.Location; response.Dispose(); if (next is null) throw new IOException("Missing redirect location."); uri = new Uri(uri, next); continue; }
   // A 416 response is returned so that Download can restart. For any other failure the response
   // is disposed if Ensure throws.
   if (!response.IsSuccessStatusCode && response.StatusCode != System.Net.HttpStatusCode.RequestedRangeNotSatisfiable) { try { NetworkErrors.Ensure(response, uri); } catch { response.Dispose(); throw; } }
   return response;
  }
  throw new IOException("Too many redirects.");
 }
 /// <summary>
 /// Each read gets its own 60-second stall deadline. The exception filter separates that timeout
 /// from a caller cancellation, and the bytes read are charged to the shared throttle before the
 /// count is returned.
 /// </summary>
 public static async Task<int> Read(Stream stream, byte[] buffer, CancellationToken ct){using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);deadline.CancelAfter(TimeSpan.FromSeconds(60));int count;try{count=await stream.ReadAsync(buffer.AsMemory(),deadline.Token);}catch(IOException ex){throw new NetworkFailure("The download connection was interrupted. Check your network, VPN/proxy and firewall permissions for LANVEVEX Launcher, then retry. The server may also be unavailable.",ex);}catch(OperationCanceledException) when(!ct.IsCancellationRequested){throw new NetworkFailure("Download stalled. Check your internet connection, VPN/proxy and firewall permissions for LANVEVEX Launcher, then retry to resume. The server may also be unavailable.");}await DownloadThrottle.Shared.Consume(count,ct);return count;}
 public async Task Download(string url, string destination, string sha, IProgress<TransferProgress> progress, CancellationToken ct,long? expectedSize=null)
 {
  Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
  var partial = destination + ".part";
  var validatorPath = partial + ".json";
  string? etag = null;
  // Resumes only when both files exist and the saved URL matches; a bad or incomplete sidecar is
  // ignored and the download starts from zero.
  if (File.Exists(validatorPath) && File.Exists(partial))
   try
   {
    var saved = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(validatorPath));
    if (saved?["url"] == url) etag = saved["etag"];
   }
   catch { }
  long offset = etag is null ? 0 : new FileInfo(partial).Length;
  using var response = await Get(Https(url), offset, etag, ct);
  if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
  {
   // A 416 on a resumed request means the part file no longer fits. Both files are deleted and the
   // download restarts at offset 0, where another 416 throws, so this recurses at most once.
   if (offset == 0) throw new IOException("Server refused a full download. Retry after the download service is restored.");
   if (File.Exists(partial)) File.Delete(partial);
   if (File.Exists(validatorPath)) File.Delete(validatorPath);
   await Download(url, destination, sha, progress, ct, expectedSize);
   return;
  }
  if (response.StatusCode == System.Net.HttpStatusCode.Forbidden) throw new IOException("Download server returned HTTP 403. Allow direct launcher downloads on the host or use another archive URL.");
  response.EnsureSuccessStatusCode();
  if (response.Content.Headers.ContentType?.MediaType?.Contains("text/html") == true) throw new IOException("The server returned a web page. Use a direct archive URL that permits launcher downloads.");
  // A 206 response must start exactly at the byte already on disk.
  if (response.StatusCode == System.Net.HttpStatusCode.PartialContent && (offset == 0 || response.Content.Headers.ContentRange?.From != offset)) throw new IOException("Invalid download resume response.");
  // A 200 response carries the full entity, for example after an If-Range mismatch, so the part
  // file is recreated from zero.
  if (response.StatusCode != System.Net.HttpStatusCode.PartialContent) offset = 0;
  // Only a strong ETag is saved, because If-Range needs a strong validator.
  if (response.Headers.ETag is { IsWeak: false } tag) SafeFiles.AtomicJson(validatorPath, new Dictionary<string, string> { ["url"] = url, ["etag"] = tag.ToString() });
  else if (File.Exists(validatorPath)) File.Delete(validatorPath);
  long? advertised = response.Content.Headers.ContentLength;
  // Content-Length covers only the remaining bytes: 40 MB on disk plus a length of 60 MB gives a
  // total of 100 MB. A value of 0 means the size is unknown.
  long total = advertised is null ? 0 : offset + advertised.Value;
  long done = offset;
  var sw = Stopwatch.StartNew();
  if (expectedSize is not null && total > 0 && total != expectedSize.Value) throw new IOException("Update download size differs from its signed manifest.");
  // Free space is needed only for the bytes not yet on disk.
  if (total > 0) SafeFiles.RequireSpace(destination, total - offset);
  var input = await response.Content.ReadAsStreamAsync(ct);
  try{
   await using var output = new FileStream(partial, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true);
   var buffer = new byte[128 * 1024];
   int n;
   while ((n = await Read(input, buffer, ct)) > 0)
   {
    ct.ThrowIfCancellationRequested();
    // The check runs before writing, so the part file never grows past the advertised or signed
    // size.
    if ((total > 0 && done + n > total) || (expectedSize is not null && done + n > expectedSize.Value)) throw new IOException("Download exceeds advertised size.");
    await output.WriteAsync(buffer.AsMemory(0, n), ct);
    done += n;
    // Progress is reported at most once per 100 ms.
    if (sw.ElapsedMilliseconds > 100) { progress.Report(new("Downloading client", done, total)); sw.Restart(); }
   }
  }finally{await input.DisposeAsync();}
  if (total > 0 && done != total) throw new IOException("Incomplete download. Retry to resume.");
  if (expectedSize is not null && done != expectedSize.Value) throw new IOException("Update download is incomplete.");
  // An empty sha skips verification.
  if (!string.IsNullOrEmpty(sha))
  {
   string hash;
   await using (var file = File.OpenRead(partial))
    hash = Convert.ToHexString(await SHA256.HashDataAsync(file, ct));
   // The part file is deleted on a mismatch so that the next attempt starts fresh instead of
   // resuming bad bytes.
   if (!hash.Equals(sha, StringComparison.OrdinalIgnoreCase)) { File.Delete(partial); throw new IOException("Download checksum mismatch."); }
  }
  File.Move(partial, destination, true);
  if (File.Exists(validatorPath)) File.Delete(validatorPath);
  progress.Report(new("Download complete", done, done));
 }
 public static async Task Extract(string archive, string output, IProgress<TransferProgress> progress, CancellationToken ct)
 {
  // Requiring a new folder means CreateNew below cannot collide with files from an earlier run.
  if (Directory.Exists(output)) throw new IOException("Extraction folder must be new.");
  Directory.CreateDirectory(output);
  await Task.Run(async () =>
  {
   progress.Report(new("Reading archive file list", 0, 0));
   long expectedTotal = 0;
   int expectedFiles = 0;
   // The first pass caps the archive at 500000 files and 268435456000 bytes; the checked addition
   // throws if the sum overflows.
   using(var scan = ArchiveFactory.OpenArchive(archive)){foreach(var item in scan.Entries){ct.ThrowIfCancellationRequested();if(item.IsDirectory)continue;if(++expectedFiles>500000||item.Size<0)throw new InvalidDataException("Archive exceeds extraction limits.");checked{expectedTotal+=item.Size;}if(expectedTotal>268435456000)throw new InvalidDataException("Archive exceeds extraction limits.");}}
   SafeFiles.RequireSpace(output,expectedTotal);
   progress.Report(new("Unpacking client", 0, Math.Max(expectedTotal, 1)));
   using var input=File.OpenRead(archive);
   // The forward-only reader opens the file a second time, and its totals are compared with the
   // first pass at the end.
   using var reader=ReaderFactory.OpenReader(input);
   long total=0;int count=0;
   var sw = Stopwatch.StartNew();
   while (reader.MoveToNextEntry())
   {
    ct.ThrowIfCancellationRequested();
    var entry = reader.Entry;
    if (entry.IsDirectory) continue;
     // Encrypted entries and link entries are refused, and the file-count cap is enforced again
     // here.
     if(++count>500000||entry.IsEncrypted||!string.IsNullOrEmpty(entry.LinkTarget))throw new InvalidDataException("Encrypted archives, links, or oversized file lists are not supported.");
    // Under places the entry key beneath the output folder, and free space is checked for each
    // entry.
    string path = SafeFiles.Under(output,entry.Key??throw new InvalidDataException("Unnamed archive entry."));Directory.CreateDirectory(Path.GetDirectoryName(path)!);SafeFiles.RequireSpace(path,entry.Size);
    using var source = reader.OpenEntryStream();
    // CreateNew throws if two entries resolve to the same path.
    await using var target = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, true);
    var buffer = new byte[128 * 1024];
    long written=0;
    int n;
    while ((n = await source.ReadAsync(buffer,ct)) > 0)
    {
     written+=n;
     // An entry may not yield more bytes than its declared size, and the running total keeps the
     // same cap as the first pass.
     total+=n; if(total>268435456000 || written>entry.Size)throw new IOException("Archive exceeds extraction limits.");
     await target.WriteAsync(buffer.AsMemory(0, n),ct);
     if (sw.ElapsedMilliseconds > 100) { progress.Report(new("Unpacking " + entry.Key, total, Math.Max(expectedTotal, 1))); sw.Restart(); }
    }
    if(written!=entry.Size)throw new IOException("Incomplete archive entry.");
   }
   // A mismatch here means the two passes saw different contents.
   if(total!=expectedTotal||count!=expectedFiles)throw new IOException("Archive contents changed during extraction.");
   progress.Report(new("Unpacking complete", 1, 1));
  }, ct);
 }
}
