/*
 * Downloads an update package that has passed the manifest and version checks, saves it into a
 * fresh per-attempt folder and checks its size and SHA-256 hash. It then extracts it into a
 * "validated" subfolder and writes an install plan as JSON beside it. PrepareAsync returns the
 * plan path, which StartHelper then hands to a separate updater executable as its only argument.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using PokerTilingManager.Updates;
namespace PokerTilingManager.Services;
internal sealed record ApplicationUpdateResult(ApplicationUpdateState State,string LatestVersion,VerifiedUpdatePackage? Package=null);

/// <summary>Downloads, verifies, extracts, and prepares an application update for an external updater.</summary>
internal sealed class ApplicationUpdateInstaller
{
 internal async Task<string> PrepareAsync(VerifiedUpdatePackage package,IProgress<int> progress,CancellationToken cancellation)
 {
  // The manifest is rechecked here and the release must compare as newer than the installed
  // version, so an equal or older version is refused before anything is written.
  if(!UpdatePackagePolicy.ValidManifest(package)||ApplicationUpdateService.CompareVersions(new ApplicationUpdateService().InstalledVersion,package.Version)!=ApplicationUpdateState.UpdateAvailable)
   throw new InvalidDataException("Only a newer official release can be installed.");
  // The "N" format gives 32 hex digits without hyphens, so each attempt gets its own empty folder.
  string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PokerTilingManager","Updates",Guid.NewGuid().ToString("N"));
  // The parent chain is checked before the folder is created, so an existing link anywhere above
  // it is refused.
  UpdatePackagePolicy.RejectReparseParents(folder);
  Directory.CreateDirectory(folder);string archive=Path.Combine(folder,"package.zip");
  using HttpClient client=new(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(5)};
  using HttpResponseMessage response=await client.GetAsync(package.Url,HttpCompletionOption.ResponseHeadersRead,cancellation);
  // With redirects disabled, a 3xx reply is not a success status and throws here. A missing
  // Content-Length is allowed, and the loop below still caps the byte count.
  response.EnsureSuccessStatusCode();if(response.Content.Headers.ContentLength is {}n&&n!=package.Bytes)throw new InvalidDataException("Download length does not match the release.");
  // The archive is opened with CreateNew, so an existing file makes the write fail instead of
  // being overwritten.
  await using(Stream input=await response.Content.ReadAsStreamAsync(cancellation))
  await using(FileStream output=new(archive,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true))
  {
   byte[] buffer=new byte[65536];long count=0;int read;
   while((read=await input.ReadAsync(buffer,cancellation))>0)
   {
    count+=read;if(count>package.Bytes)throw new InvalidDataException("Download exceeded the expected size.");
    // Progress is the percentage of expected bytes, for example 50 MiB of a 200 MiB package
    // reports 25.
    await output.WriteAsync(buffer.AsMemory(0,read),cancellation);progress.Report((int)(count*100/package.Bytes));
   }
  }
  // The hash check runs on the complete file, and extraction only starts once it passes.
  await UpdatePackagePolicy.VerifyArchiveAsync(archive,package,cancellation);
  await Task.Run(()=>UpdatePackagePolicy.ExtractVerifiedArchive(archive,Path.Combine(folder,"validated"),package.Version),cancellation);
  using Process current=Process.GetCurrentProcess();
  // The process id and its UTC start ticks together tell this instance apart from a later process
  // that reuses the id.
  var plan=new UpdateInstallPlan(package,archive,Environment.ProcessPath??throw new IOException("Application path unavailable."),current.Id,current.StartTime.ToUniversalTime().Ticks);
  string planPath=Path.Combine(folder,"install.json");
  await File.WriteAllTextAsync(planPath,JsonSerializer.Serialize(plan),cancellation);return planPath;
 }

 internal static void StartHelper(string planPath)
 {
  string helper=Path.Combine(AppContext.BaseDirectory,"updater","PokerTilingManager.Updater.exe");
  if(!File.Exists(helper))throw new IOException("The updater is missing from this package. Use the official download page.");
  // The working directory is set to the updater folder, and the plan path is passed through
  // ArgumentList, so spaces in it need no manual quoting.
  ProcessStartInfo start=new(helper){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(helper)!};
  start.ArgumentList.Add(planPath);using Process started=Process.Start(start)??throw new IOException("The update helper could not start.");
 }
}
