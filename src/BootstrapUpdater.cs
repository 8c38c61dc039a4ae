/*
 * Installs a newer launcher executable described by a signed manifest, using two processes. The
 * running launcher verifies the evidence, checks version and publication floors, and downloads the
 * artifact into a fresh job directory under Updates/bootstrap. It then writes request.json with
 * the pre-update hashes and its own process identity, starts the downloaded copy with
 * --apply-bootstrap, and throws BootstrapUpdateStartedException. That helper re-derives the root
 * from its own location, re-verifies everything, and waits for the parent to exit. Under a named
 * mutex it compare-and-swaps the root executable, keeping a backup, records the new floor in
 * bootstrap-state.json, writes a receipt and relaunches.
 */
using System; using System.Diagnostics; using System.IO; using System.Net.Http; using System.Text.Json; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks;
namespace QuataLin;
/// <summary>
/// Thrown only after the helper process has started, so callers can exit instead of continuing with
/// the old launcher; TryRunMode treats it as success.
/// </summary>
sealed class BootstrapUpdateStartedException:Exception{}
/// <summary>
/// Thrown when a newer signed launcher exists but the caller passed allowUpdate as false.
/// </summary>
sealed class LauncherUpgradeRequiredException:InvalidOperationException{}
static class BootstrapUpdater
{
    /// <summary>
    /// Shared by every AcquireMutex call; the Local\ prefix scopes the mutex to the current
    /// session.
    /// </summary>
    internal const string MutexName="Local\\QuataLin-7D9A909A-517D-41D1-A82A-E535D4F098CC";
    /// <summary>
    /// Upper bound for a descriptor Size: 512 × 1024 × 1024 = 536,870,912 bytes.
    /// </summary>
    const long MaxExecutableBytes=512L*1024*1024;
    /// <summary>
    /// Default cap for JSON files read through ReadJson, 12 MiB; smaller caps are passed for state
    /// files.
    /// </summary>
    const int MaxEvidenceBytes=12*1024*1024;
    internal static readonly JsonSerializerOptions Json=new(){PropertyNameCaseInsensitive=true,WriteIndented=true};
    internal static Version ParseVersion(string value){if(!Regex.IsMatch(value??"",@"\A[0-9]+\.[0-9]+\.[0-9]+(?:\.[0-9]+)?\z")||!Version.TryParse(value,out var v))throw new InvalidDataException("Invalid launcher version.");return new(v.Major,v.Minor,v.Build,Math.Max(0,v.Revision));}
    /// <summary>
    /// Equal only when both serialize to identical JSON text under the shared options, that is,
    /// every serialized property matches.
    /// </summary>
    internal static bool DescriptorsEqual(LauncherUpdateDocument a,LauncherUpdateDocument b)=>JsonSerializer.Serialize(a,Json)==JsonSerializer.Serialize(b,Json);
    /// <summary>
    /// The descriptor must carry exactly the manifest's publication time, a size in (0,
    /// MaxExecutableBytes] and a 64-digit hex hash in either case, after which its URL is checked.
    /// </summary>
    internal static void ValidateDescriptor(LauncherUpdateDocument d,DateTimeOffset publication)
    { ParseVersion(d.Version);if(d.Schema!=1||d.Purpose!="quatalin"||d.Platform!="win-x64"||d.PublishedAtUtc==default||d.PublishedAtUtc!=publication||d.Size<=0||d.Size>MaxExecutableBytes||!Regex.IsMatch(d.Sha256,@"\A[0-9A-Fa-f]{64}\z"))throw new InvalidDataException("Invalid signed launcher descriptor.");ValidateArtifactUri(d.Url); }
    internal static Uri ValidateArtifactUri(string value)
    {
        if(!Uri.TryCreate(value,UriKind.Absolute,out var u))throw new InvalidDataException("Invalid bootstrap URI.");
        // The loopback-over-HTTP exception applies only while the test environment variable is
        // exactly "1"; any port is then allowed.
        bool local=Environment.GetEnvironmentVariable("QUATALIN_ALLOW_LOCAL_TEST")=="1"&&u.IsLoopback&&u.Scheme==Uri.UriSchemeHttp;
        // Outside that exception the URI needs HTTPS, the fixed host compared case-insensitively,
        // and the default port. In both cases user info and a fragment are refused. The returned
        // Uri is the one actually requested.
        if((!local&&(u.Scheme!=Uri.UriSchemeHttps||!string.Equals(u.Host,"files.launcher.example",StringComparison.OrdinalIgnoreCase)||!u.IsDefaultPort))||u.UserInfo.Length!=0||u.Fragment.Length!=0)throw new InvalidDataException("Launcher artifact must use the official HTTPS origin.");
        return u;
    }
    /// <summary>
    /// Walks from the full path up to the volume root, where GetDirectoryName returns null.
    /// Components that don't exist yet are skipped, so it can guard files about to be created. Any
    /// existing component marked as a reparse point throws.
    /// </summary>
    internal static void NoReparse(string path){for(var current=Path.GetFullPath(path);current!=null;current=Path.GetDirectoryName(current)){try{if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new IOException("Reparse path refused.");}catch(FileNotFoundException){}catch(DirectoryNotFoundException){}}}
    static bool SamePath(string a,string b)=>string.Equals(Path.GetFullPath(a),Path.GetFullPath(b),StringComparison.OrdinalIgnoreCase);
    static string Hash(string p)=>SecurityVerifier.Sha256File(p);
    static bool SameHash(string a,string b)=>SecurityVerifier.FixedEqualsHex(a,b);
    static string? ExistingHash(string p){NoReparse(p);return File.Exists(p)?Hash(p):null;}
    /// <summary>
    /// Both null counts as equal (for example, the pointer file absent before and after); exactly
    /// one null counts as different.
    /// </summary>
    static bool OptionalHashEquals(string? a,string? b)=>a!=null?b!=null&&SameHash(a,b):b==null;
    static string StatePath(string root)=>Path.Combine(root,"Updates","bootstrap-state.json");
    /// <summary>
    /// The size is checked before the bytes are read. JSON that deserializes to null throws instead
    /// of returning a default.
    /// </summary>
    static T ReadJson<T>(string p,int maximum=MaxEvidenceBytes){NoReparse(p);if(new FileInfo(p).Length>maximum)throw new InvalidDataException("Bootstrap metadata too large.");return JsonSerializer.Deserialize<T>(File.ReadAllBytes(p),Json)??throw new InvalidDataException("Empty bootstrap metadata.");}
    /// <summary>
    /// CreateNew makes this fail if the file already exists. Flush(true) pushes the data to disk
    /// before returning.
    /// </summary>
    static void WriteNew(string path,byte[] bytes){NoReparse(path);using var stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);stream.Write(bytes);stream.Flush(true);}
    static void WriteJsonNew(string path,object value)=>WriteNew(path,JsonSerializer.SerializeToUtf8Bytes(value,Json));
    static void AtomicJson(string path,object value)=>AtomicWrite(path,JsonSerializer.SerializeToUtf8Bytes(value,Json));
    /// <summary>
    /// The temp name sits beside the target, so the move or replace stays on one volume.
    /// File.Replace is used when the target exists, File.Move otherwise.
    /// </summary>
    internal static void AtomicWrite(string path,byte[] bytes){NoReparse(path);var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";WriteNew(temp,bytes);if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}
    /// <summary>
    /// A missing state file yields empty defaults, and these disable the recorded-state checks in
    /// ValidateFloor.
    /// </summary>
    static BootstrapState ReadState(string root)=>File.Exists(StatePath(root))?ReadJson<BootstrapState>(StatePath(root),16384):new();

    internal static void ValidateFloor(LauncherUpdateDocument d,BootstrapState s,Version installed)
    { var version=ParseVersion(d.Version);if(version<installed||(s.Version.Length!=0&&version<ParseVersion(s.Version))||(s.PublishedAtUtc!=null&&d.PublishedAtUtc<s.PublishedAtUtc.Value)||(s.Version.Length!=0&&version==ParseVersion(s.Version)&&!SameHash(d.Sha256,s.Sha256)))throw new InvalidDataException("Launcher downgrade or same-version replacement refused."); }
    /// <summary>
    /// Reads the file's version resource. The product and company names must match, and FileVersion
    /// must parse through ParseVersion, so a file without version info throws.
    /// </summary>
    static Version ExecutableVersion(string p){NoReparse(p);var info=FileVersionInfo.GetVersionInfo(p);if(info.ProductName!="QuataLin"||info.CompanyName!="Rallefen Server")throw new InvalidDataException("Destination is not an Rallefen bootstrap.");return ParseVersion(info.FileVersion??"");}
    /// <summary>
    /// Length, SHA-256 and embedded file version must all equal the descriptor's values.
    /// </summary>
    static void VerifyArtifact(string p,LauncherUpdateDocument d){if(new FileInfo(p).Length!=d.Size||!SameHash(Hash(p),d.Sha256)||ExecutableVersion(p)!=ParseVersion(d.Version))throw new InvalidDataException("Launcher executable differs from signed descriptor.");}
    static LauncherUpdateDocument VerifyEvidence(BootstrapEvidence proof)
    {
        // Invalid base64 throws FormatException before any size check.
        byte[] manifest=Convert.FromBase64String(proof.ManifestBase64),signature=Convert.FromBase64String(proof.SignatureBase64);
        if(manifest.Length>8*1024*1024||signature.Length>16384)throw new InvalidDataException("Oversized signed evidence.");
        var sig=JsonSerializer.Deserialize<SignatureDocument>(signature,Json)??throw new InvalidDataException("Missing signature.");
        // The manifest bytes are deserialized only after VerifyManifest returns, and the
        // descriptor returned is taken from those same bytes.
        SecurityVerifier.VerifyManifest(manifest,sig,proof.ManifestSha256);
        var m=JsonSerializer.Deserialize<LauncherManifest>(manifest,Json)??throw new InvalidDataException("Missing manifest.");
        if(!IsSupported(m)||m.LauncherUpdate==null)throw new InvalidDataException("Manifest has no supported bootstrap update.");
        ValidateDescriptor(m.LauncherUpdate,m.PublishedAtUtc);return m.LauncherUpdate;
    }
    /// <summary>
    /// Accepts schema 1 or 2 on the beta channel with a version of four digits, two, two, then
    /// "-beta." and a number.
    /// </summary>
    internal static bool IsSupported(LauncherManifest m)=>(m.Schema==1||m.Schema==2)&&m.Channel=="beta"&&Regex.IsMatch(m.Version,@"\A[0-9]{4}\.[0-9]{2}\.[0-9]{2}-beta\.[0-9]+\z");
    /// <summary>
    /// The test path is used only when the test variable is "1" and QUATALIN_INSTALL_ROOT names
    /// this root (case-insensitive); otherwise it is state.json in the log folder.
    /// </summary>
    internal static string ClientStatePath(string root)=>Environment.GetEnvironmentVariable("QUATALIN_ALLOW_LOCAL_TEST")=="1"&&string.Equals(Environment.GetEnvironmentVariable("QUATALIN_INSTALL_ROOT"),root,StringComparison.OrdinalIgnoreCase)?
            Path.Combine(root,"launcher-test-state.json"):
            Path.Combine(LauncherLog.Folder,"state.json");
    internal static DateTimeOffset? ClientFloor(string root)
    {
        var statePath=ClientStatePath(root);
        // No client state file means no client floor.
        return File.Exists(statePath)?ReadJson<LauncherState>(statePath,65536).LastAcceptedPublishedAtUtc:null;
    }
    /// <summary>
    /// A descriptor published at exactly the floor passes; only strictly earlier publications
    /// throw.
    /// </summary>
    static void CheckClientFloor(string root,LauncherUpdateDocument descriptor){var floor=ClientFloor(root);if(floor!=null&&descriptor.PublishedAtUtc<floor.Value)throw new InvalidDataException("Bootstrap evidence predates accepted client publication.");}
    /// <summary>
    /// Returns normally when the manifest has no launcher update or the installed executable
    /// already matches it. Throws LauncherUpgradeRequiredException when an update is needed but not
    /// allowed. A successful handoff always ends by throwing BootstrapUpdateStartedException rather
    /// than returning.
    /// </summary>
    internal static async Task PrepareIfNeededAsync(string root,byte[] manifestBytes,byte[] signatureBytes,string manifestSha256,bool allowUpdate,CancellationToken token)
    {
        var proof=new BootstrapEvidence{ManifestBase64=Convert.ToBase64String(manifestBytes),SignatureBase64=Convert.ToBase64String(signatureBytes),ManifestSha256=manifestSha256};
        // This parse only decides whether a launcher update is present. Every value actually used
        // comes from VerifyEvidence on the next line.
        var manifest=JsonSerializer.Deserialize<LauncherManifest>(manifestBytes,Json)??throw new InvalidDataException("Missing manifest.");
        if(manifest.LauncherUpdate==null)return;
        // The root is normalized to a full path without a trailing separator, so the later
        // Path.Combine and SamePath comparisons agree.
        var d=VerifyEvidence(proof);root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));NoReparse(root);
        string destination=Path.Combine(root,"QuataLin.exe");var installed=ExecutableVersion(destination);ValidateFloor(d,ReadState(root),installed);CheckClientFloor(root,d);
        // At the same version there is nothing to install, but the installed bytes must still hash
        // to the signed value.
        if(ParseVersion(d.Version)==installed){if(!SameHash(Hash(destination),d.Sha256))throw new InvalidDataException("Installed launcher has a different hash at the same version.");return;}
        if(!allowUpdate)throw new LauncherUpgradeRequiredException();
        // The "N" GUID format gives 32 lowercase hex digits, which RootFromJob later requires of
        // the job folder name.
        string job=Path.Combine(root,"Updates","bootstrap",Guid.NewGuid().ToString("N"));NoReparse(job);Directory.CreateDirectory(job);NoReparse(job);
        string candidate=Path.Combine(job,"QuataLin.exe"),partial=Path.Combine(job,"download.part");
        // Redirects are off so the request cannot leave the validated URI. Decompression is off so
        // counted bytes equal the file bytes measured by Size.
        using(var http=new HttpClient(new HttpClientHandler(){AllowAutoRedirect=false,AutomaticDecompression=System.Net.DecompressionMethods.None}){Timeout=TimeSpan.FromMinutes(10)})
        {
            using var response=await http.GetAsync(ValidateArtifactUri(d.Url),HttpCompletionOption.ResponseHeadersRead,token).ConfigureAwait(false);
            // EnsureSuccessStatusCode allows any 2xx, so the extra check refuses statuses like 206
            // or 204. A missing Content-Length is allowed and enforced by the read loop.
            response.EnsureSuccessStatusCode();if(response.StatusCode!=System.Net.HttpStatusCode.OK||(response.Content.Headers.ContentLength is long length&&length!=d.Size))throw new InvalidDataException("Launcher response size/status mismatch.");
            using var input=await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);using var output=new FileStream(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,FileOptions.Asynchronous);
            var buffer=new byte[65536];long total=0;int read;
            // The limit is checked before writing each chunk, so the file never exceeds Size.
            // Example: with Size 100,000 and two 65,536-byte reads, the total reaches 131,072 and
            // the second chunk is never written.
            while((read=await input.ReadAsync(buffer,token).ConfigureAwait(false))!=0){total=checked(total+read);if(total>d.Size)throw new InvalidDataException("Launcher download exceeds signed size.");await output.WriteAsync(buffer.AsMemory(0,read),token).ConfigureAwait(false);}
            if(total!=d.Size)throw new InvalidDataException("Truncated launcher download.");await output.FlushAsync(token).ConfigureAwait(false);output.Flush(true);
        }
        // Only a verified download is renamed to the executable name. A failed check leaves it as
        // download.part.
        VerifyArtifact(partial,d);File.Move(partial,candidate);
        string parent=Environment.ProcessPath??throw new InvalidOperationException("Process identity unavailable.");
        using var currentProcess=Process.GetCurrentProcess();
        // These values let the helper identify this exact parent process and refuse to replace a
        // root executable or pointer file that changed after this snapshot. A missing
        // active-game.txt is recorded as null.
        var request=new BootstrapRequest{Evidence=proof,BeforeSha256=Hash(destination),BeforeVersion=installed.ToString(),BeforePointerSha256=ExistingHash(Path.Combine(root,"active-game.txt")),ParentPid=currentProcess.Id,
            ParentStartUtcTicks=currentProcess.StartTime.ToUniversalTime().Ticks,ParentExecutable=Path.GetFullPath(parent),ParentSha256=Hash(parent)};
        // When running from somewhere other than the root executable, this must be the package
        // executable in the service's game directory, and its bytes must equal the signed
        // artifact.
        if(!SamePath(parent,destination))
        {
            using var service=new UpdateService(root);string active=Path.Combine(service.GameDirectory,"QuataLin.exe");
            if(!SamePath(parent,active)||!SameHash(request.ParentSha256,d.Sha256))throw new InvalidDataException("Legacy package bootstrap is not the active signed candidate.");
        }
        // This is the last cancellation point; once request.json exists the handoff proceeds
        // regardless of the token.
        token.ThrowIfCancellationRequested();WriteJsonNew(Path.Combine(job,"request.json"),request);
        VerifyArtifact(candidate,d);
        // The handle is disposed right away; the helper is not awaited and later waits for this
        // process to exit instead.
        using var helper=Process.Start(new ProcessStartInfo(candidate){WorkingDirectory=job,UseShellExecute=false,CreateNoWindow=true,
            ArgumentList={"--apply-bootstrap",Path.Combine(job,"request.json")}})??throw new IOException("Could not start verified bootstrap helper.");
        throw new BootstrapUpdateStartedException();
    }
    /// <summary>
    /// Requires the layout root\Updates\bootstrap\&lt;32 lowercase hex&gt;\request.json, with the
    /// running executable at QuataLin.exe inside that job folder. Example:
    /// C:\G\Updates\bootstrap\&lt;id&gt;\request.json yields C:\G, whatever the request file
    /// contains.
    /// </summary>
    internal static string RootFromJob(string requestPath,string processPath)
    {
        string request=Path.GetFullPath(requestPath);NoReparse(request);NoReparse(processPath);
        string job=Path.GetDirectoryName(request)??throw new InvalidDataException("Missing job."),bootstrap=Path.GetDirectoryName(job),updates=bootstrap==null?null:Path.GetDirectoryName(bootstrap),root=updates==null?null:Path.GetDirectoryName(updates);
        if(Path.GetFileName(request)!="request.json"||!Regex.IsMatch(Path.GetFileName(job),@"\A[0-9a-f]{32}\z")||bootstrap==null||Path.GetFileName(bootstrap)!="bootstrap"||updates==null||Path.GetFileName(updates)!="Updates"||root==null||!SamePath(processPath,Path.Combine(job,"QuataLin.exe")))throw new InvalidDataException("Bootstrap job must derive its installation root from its own managed location.");
        NoReparse(root);return root;
    }
    static void WaitForParent(BootstrapRequest r)
    {
        if(r.ParentPid<=0||r.ParentPid==Environment.ProcessId)throw new InvalidDataException("Invalid bootstrap parent.");
        // A PID that no longer exists means the parent already exited, so there is nothing to wait
        // for.
        Process parent;try{parent=Process.GetProcessById(r.ParentPid);}catch(ArgumentException){return;}
        using(parent){if(parent.HasExited)return;string? executable;
            // A live process under that PID must match the recorded start time, executable path
            // and hash before the helper waits on it.
            if(parent.StartTime.ToUniversalTime().Ticks!=r.ParentStartUtcTicks||(executable=parent.MainModule?.FileName)==null||!SamePath(executable,r.ParentExecutable)||!SameHash(Hash(executable),r.ParentSha256))throw new InvalidDataException("Parent PID identity changed.");
            if(!parent.WaitForExit(60000))throw new IOException("Close the previous launcher before updating.");}
    }
    /// <summary>
    /// Checks the staged hash, that no backup exists, and that the destination still has the
    /// expected pre-update hash, then replaces with a backup and re-hashes both. The backup check
    /// runs first because File.Replace would overwrite an existing backup file.
    /// </summary>
    internal static void AtomicReplaceBootstrap(string destination,string source,string backup,string before,string after)
    { NoReparse(destination);NoReparse(source);NoReparse(backup);if(!SameHash(Hash(source),after))throw new InvalidDataException("Staged bootstrap changed.");if(File.Exists(backup))throw new IOException("Backup already exists; inspect committed state before retry.");if(!SameHash(Hash(destination),before))throw new IOException("Bootstrap preimage changed.");File.Replace(source,destination,backup,false);if(!SameHash(Hash(destination),after)||!SameHash(Hash(backup),before))throw new IOException("Bootstrap replacement needs recovery; preserved evidence must be inspected."); }
    static int Apply(string requestPath)
    {
        // The root comes from the helper's own location, never from request contents.
        string processPath=Environment.ProcessPath??throw new InvalidOperationException("Missing process path.");string root=RootFromJob(requestPath,processPath);string jobDirectory=Path.GetDirectoryName(Path.GetFullPath(requestPath))!;
        var request=ReadJson<BootstrapRequest>(requestPath,MaxEvidenceBytes);if(request.Schema!=1)throw new InvalidDataException("Unsupported bootstrap request.");
        // Besides the evidence, the helper checks its own executable against the descriptor before
        // acting.
        var descriptor=VerifyEvidence(request.Evidence);VerifyArtifact(processPath,descriptor);
        string active=Path.Combine(root,"QuataLin.exe");
        if(!SamePath(request.ParentExecutable,active))
        {
            using var service=new UpdateService(root);string legacyActive=Path.Combine(service.GameDirectory,"QuataLin.exe");
            if(!SamePath(request.ParentExecutable,legacyActive)||!SameHash(request.ParentSha256,descriptor.Sha256))throw new InvalidDataException("Parent is not the root or current signed package.");
        }
        WaitForParent(request);
        // Floors, the pointer hash and the preimage are rechecked under the mutex, since they may
        // have changed while waiting for the parent.
        using(AcquireMutex())
        {
            NoReparse(root);CheckClientFloor(root,descriptor);
            var currentVersion=ExecutableVersion(active);ValidateFloor(descriptor,ReadState(root),currentVersion);
            if(!OptionalHashEquals(ExistingHash(Path.Combine(root,"active-game.txt")),request.BeforePointerSha256))throw new IOException("The active client pointer changed during bootstrap handoff.");
            // Including the job id gives every job a distinct backup name.
            string backup=Path.Combine(root,"QuataLin.before-"+Path.GetFileName(jobDirectory)+".exe");
            string? current=Hash(active);
            // If the target is already in place, this counts as a retry only when this job's
            // backup holds the recorded pre-update hash; any other path to the target state
            // throws.
            if(SameHash(current,descriptor.Sha256))
            { if(!File.Exists(backup)||!SameHash(Hash(backup),request.BeforeSha256))throw new IOException("Target already changed without this transaction backup."); }
            else
            {
                // Compare-and-swap: both the version and the hash of the root executable must
                // still equal the snapshot taken by the parent.
                if(currentVersion!=ParseVersion(request.BeforeVersion)||!SameHash(current,request.BeforeSha256))throw new IOException("Bootstrap compare-and-swap preimage changed.");
                string staging=Path.Combine(root,".QuataLin."+Path.GetFileName(jobDirectory)+".new");NoReparse(staging);
                // The staging copy is created only once. A copy left by an earlier attempt is
                // reused, and the next line verifies it either way.
                if(!File.Exists(staging)){using var source=new FileStream(processPath,FileMode.Open,FileAccess.Read,FileShare.Read);using var stage=new FileStream(staging,FileMode.CreateNew,FileAccess.Write,FileShare.None);source.CopyTo(stage);stage.Flush(true);}
                VerifyArtifact(staging,descriptor);AtomicReplaceBootstrap(active,staging,backup,request.BeforeSha256,descriptor.Sha256);
            }
            // Recording the new version raises the floor that ValidateFloor enforces on later
            // updates.
            AtomicJson(StatePath(root),new BootstrapState{Version=descriptor.Version,PublishedAtUtc=descriptor.PublishedAtUtc,Sha256=descriptor.Sha256});
            AtomicJson(Path.Combine(jobDirectory,"receipt.json"),new{Status="BOOTSTRAP_COMMITTED",Version=descriptor.Version,AfterHash=descriptor.Sha256,BeforeHash=request.BeforeSha256,BackupPath=backup,Rollback=true,ExitCode=0,CreatedAtUtc=DateTimeOffset.UtcNow});
            VerifyArtifact(active,descriptor);
        }
        // Relaunch happens after the mutex lease is disposed, so the reopened launcher can take
        // the mutex.
        using var reopened=Process.Start(new ProcessStartInfo(active){WorkingDirectory=root,UseShellExecute=false})??throw new IOException("Bootstrap was updated but could not be reopened.");return 0;
    }
    static IDisposable AcquireMutex()
    {
        var mutex=new Mutex(false,MutexName);bool acquired;
        // An abandoned mutex passes ownership to this waiter, so it counts as acquired.
        try{acquired=mutex.WaitOne(TimeSpan.FromSeconds(60));}catch(AbandonedMutexException){acquired=true;}
        if(!acquired){mutex.Dispose();throw new IOException("Close the launcher before continuing this update.");}
        return new MutexLease(mutex);
    }
    /// <summary>
    /// Disposal releases ownership; Mutex ownership is per thread, so the lease must be disposed on
    /// the acquiring thread.
    /// </summary>
    sealed class MutexLease:IDisposable{Mutex mutex;public MutexLease(Mutex value)=>mutex=value;public void Dispose(){mutex.ReleaseMutex();mutex.Dispose();}}
    internal static bool TryRunMode(string[] args,out int exitCode)
    {
        // Returns false for a normal launch. Either bootstrap mode returns true even on failure,
        // and any exception sets exitCode to 12 after logging and showing an error dialog.
        exitCode=0;if(args.Length==0||(args[0]!="--apply-bootstrap"&&args[0]!="--bootstrap-from-client"))return false;
        try
        {
            if(args[0]=="--apply-bootstrap"){if(args.Length!=2)throw new InvalidDataException("Invalid bootstrap arguments.");exitCode=Apply(args[1]);}
            else
            {
                if(args.Length!=1)throw new InvalidDataException("The package migration takes no destination argument.");
                // A root equal to the package folder means this process is not running from a
                // recognized client slot.
                string source=Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory));string root=UpdateService.ResolveInstallRoot(source);if(SamePath(root,source))throw new InvalidDataException("A recognized installed client slot is required.");
                using(AcquireMutex())using(var service=new UpdateService(root)){if(!SamePath(source,service.GameDirectory))throw new InvalidDataException("Only the active client package can migrate the bootstrap.");
                    // BootstrapUpdateStartedException means the helper is now running, so this
                    // process returns with exitCode 0 and does not reopen the launcher.
                    try{service.CheckAsync(CancellationToken.None,true).GetAwaiter().GetResult();}catch(BootstrapUpdateStartedException){return true;}}
                using var reopened=Process.Start(new ProcessStartInfo(Path.Combine(root,"QuataLin.exe")){WorkingDirectory=root,UseShellExecute=false})??throw new IOException("Could not reopen the launcher.");
            }
        }catch(Exception ex){LauncherLog.Write("Bootstrap update did not complete.",ex);exitCode=12;System.Windows.Forms.MessageBox.Show("Não foi possível atualizar o launcher. Sua instalação do jogo foi preservada. Abra o instalador oficial na mesma pasta ou contate o suporte.","Rallefen",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Error);}
        return true;
    }
}
/// <summary>
/// Persisted floor for bootstrap updates; the empty defaults mean no floor has been recorded.
/// </summary>
sealed class BootstrapState{public string Version{get;set;}="";public DateTimeOffset? PublishedAtUtc{get;set;}public string Sha256{get;set;}="";}
/// <summary>
/// The signed bytes are kept as base64 so the helper verifies exactly what the parent verified,
/// after the JSON round trip.
/// </summary>
sealed class BootstrapEvidence{public string ManifestBase64{get;set;}="";public string SignatureBase64{get;set;}="";public string ManifestSha256{get;set;}="";}
/// <summary>
/// Written once by the parent into request.json and read by Apply; Schema must be 1.
/// </summary>
sealed class BootstrapRequest{public int Schema{get;set;}=1;public BootstrapEvidence Evidence{get;set;}=new();public string BeforeSha256{get;set;}="";public string BeforeVersion{get;set;}="";
    public string? BeforePointerSha256{get;set;}public int ParentPid{get;set;}public long ParentStartUtcTicks{get;set;}public string ParentExecutable{get;set;}="";public string ParentSha256{get;set;}="";}
