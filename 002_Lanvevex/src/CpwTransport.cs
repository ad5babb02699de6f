/*
 * Downloads CPW resources beneath a validated server root into local files, or passes them to a
 * ManualPatch handler when one is given. Get retries GetOnce on transient HTTP statuses; GetOnce
 * follows redirects itself, enforces a byte limit and the declared length while streaming to disk,
 * and reports progress at most every 100 ms plus once at the end.
 */
using System.Net;
namespace Lanvevex;

public sealed class CpwTransport:IDisposable
{
    readonly HttpClient http;readonly Uri root;readonly ManualPatch? localPatch;
    public CpwTransport(string url,HttpMessageHandler? handler=null)
    {
        localPatch=handler as ManualPatch;
        // The root always ends in '/', so relative paths resolve beneath it instead of replacing
        // its last segment.
        root=new(url.TrimEnd('/')+"/");Validate(root);
        // Automatic redirects are off so GetOnce can check every hop; the client has no overall
        // timeout.
        http=new(handler??new HttpClientHandler{AllowAutoRedirect=false}){Timeout=Timeout.InfiniteTimeSpan};
    }
    static void Validate(Uri u){if(!u.IsAbsoluteUri||u.Scheme is not("http" or "https")||u.UserInfo!=""||u.Fragment!=""||u.Query!="")throw new InvalidDataException("Invalid CPW server URL.");}
    public static bool TemporaryHttpFailure(Exception error)
        =>error is NetworkFailure and {InnerException: HttpRequestException {StatusCode: HttpStatusCode code}}
            && code is HttpStatusCode.TooManyRequests
                or HttpStatusCode.BadGateway
                or HttpStatusCode.ServiceUnavailable
                or HttpStatusCode.GatewayTimeout;
    public async Task Get(string relative,string destination,long limit,CancellationToken ct,Action<long,long>? progress=null)
    {
        for(int attempt=0;;attempt++)
        {
            // Statuses 429, 502, 503 and 504 are retried up to four times after 2, 4, 8 and 16
            // seconds; other failures or cancellation propagate.
            try { await GetOnce(relative,destination,limit,ct,progress);break; }
            catch(NetworkFailure failed) when(TemporaryHttpFailure(failed)&&attempt<4&&!ct.IsCancellationRequested)
            { await Task.Delay(TimeSpan.FromSeconds(2<<attempt),ct); }
        }
    }
    async Task GetOnce(string relative,string destination,long limit,CancellationToken ct,Action<long,long>? progress)
    {
        SafeFiles.Relative(relative);
        if(localPatch!=null) { await localPatch.CopyResource(relative,destination,limit,ct,progress);return; }
        // Each segment is escaped on its own so '+' and '=' in encoded names reach the server
        // literally while '/' still separates levels.
        var uri=new Uri(root,string.Join('/',relative.Split('/').Select(Uri.EscapeDataString)));
        for(int hop=0;hop<6;hop++)
        {
            // Each hop gets a fresh 30-second token linked to ct for the send.
            using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(30));
            using var req=new HttpRequestMessage(HttpMethod.Get,uri);req.Headers.UserAgent.ParseAdd("LANVEVEXLauncher/0.4");
            using var r=await NetworkErrors.Send(http,req,timeout.Token,ct);
            if(r.StatusCode is HttpStatusCode.Moved or HttpStatusCode.Found or HttpStatusCode.SeeOther or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect)
            {
                // Relative Location values resolve against the current URI, each target passes the
                // root's checks, and a seventh hop fails.
                var next=new Uri(uri,r.Headers.Location??throw new IOException("Empty CPW redirect."));Validate(next);
                if(uri.Scheme=="https"&&next.Scheme!="https")throw new IOException("CPW HTTPS downgrade refused.");
                uri=next;continue;
            }
            NetworkErrors.Ensure(r,uri);
            // A missing Content-Length makes this comparison false, so such bodies are limited
            // only by the running total below.
            if(r.Content.Headers.ContentLength>limit)throw new IOException("CPW download exceeds limit.");
            if(r.Content.Headers.ContentLength is {} known)SafeFiles.RequireSpace(destination,known);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            await using var input=await r.Content.ReadAsStreamAsync(ct);
            await using var output=new FileStream(destination,FileMode.Create,FileAccess.Write,FileShare.None,128*1024,true);
            var buffer=new byte[128*1024];long total=0;var watch=System.Diagnostics.Stopwatch.StartNew();progress?.Invoke(0,r.Content.Headers.ContentLength??0);int c;
            while((c=await ClientInstaller.Read(input,buffer,ct))>0)
            {
                total+=c;if(total>limit)throw new IOException("CPW download exceeds limit.");
                await output.WriteAsync(buffer.AsMemory(0,c),ct);
                if(watch.ElapsedMilliseconds>=100){progress?.Invoke(total,r.Content.Headers.ContentLength??0);watch.Restart();}
            }
            if(r.Content.Headers.ContentLength is {} declared&&declared!=total)throw new IOException("Incomplete CPW download.");
            // Max(1,total) keeps the final report's total nonzero even for an empty body.
            progress?.Invoke(total,Math.Max(1,total));return;
        }
        throw new IOException("Too many CPW redirects.");
    }
    public void Dispose()=>http.Dispose();
}
