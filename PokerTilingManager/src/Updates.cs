/*
 * Holds the rules that decide whether a release manifest, a downloaded archive and its contents
 * are accepted, plus the plan record written for the updater. The checks run in a fixed order:
 * manifest, then exact size, then SHA-256 hash. Only then is extraction attempted, and it
 * validates every entry before writing any file. After extraction, the extracted DLL's version
 * must match the manifest.
 */
using System.Diagnostics; using System.Formats.Asn1; using System.IO; using System.IO.Compression; using System.Net.Http.Json; using System.Security.Cryptography.X509Certificates; using System.Text.Json; using System.Windows.Shell; namespace PokerTilingManager.Updates;
public sealed record UpdateInstallPlan(VerifiedUpdatePackage Package, string ArchivePath, string PreviousExecutable, int ProcessId, long ProcessStartedUtcTicks);

public static class UpdatePackagePolicy
{
 public const long MaxDownloadBytes=200L*1024*1024;
 public const long MaxExpandedBytes=800L*1024*1024;
 /// <summary>
 /// Exactly three parts, each made of ASCII digits that fit an int: "1.2.3" passes, while "1.2",
 /// "1..3" and "1.2.x" fail.
 /// </summary>
 public static bool ValidVersion(string value)=>value.Split('.') is {Length:3} p&&p.All(q=>q.Length>0&&q.All(char.IsAsciiDigit)&&int.TryParse(q,out var n)&&n>=0);
 /// <summary>
 /// The URL must be https on the default port, with no user info or fragment, and must match the
 /// exact host and path.
 /// </summary>
 public static bool ValidManifest(VerifiedUpdatePackage p)=>ValidVersion(p.Version)&&p.Bytes>0&&p.Bytes<=MaxDownloadBytes&&p.Sha256.Length==64&&p.Sha256.All(Uri.IsHexDigit)&&Uri.TryCreate(p.Url,UriKind.Absolute,out Uri? u)&&u.Scheme=="https"&&u.IsDefaultPort&&u.Host.Equals("downloads.example",StringComparison.OrdinalIgnoreCase)&&u.UserInfo==""&&u.Fragment==""&&u.AbsolutePath=="/downloads/PokerTilingManager-Windows.zip";
 public static async Task VerifyArchiveAsync(string archive,VerifiedUpdatePackage package,CancellationToken cancellation=default)
 {
  // Checking the length first avoids hashing a file that cannot match.
  if(!ValidManifest(package)||new FileInfo(archive).Length!=package.Bytes)throw new InvalidDataException("Update package size or manifest is invalid.");
  await using FileStream input=File.OpenRead(archive);
  byte[] hash=await System.Security.Cryptography.SHA256.HashDataAsync(input,cancellation);
  // The comparison ignores case, since ToHexString produces uppercase while the manifest hash may
  // be lowercase.
  if(!Convert.ToHexString(hash).Equals(package.Sha256,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update verification failed. The current application has not been changed.");
 }
 // Validate the complete archive, then copy to a new destination.
 public static string ExtractVerifiedArchive(string archivePath,string destination,string version)
 {
  if(Directory.Exists(destination)) throw new IOException("The update destination must be a new folder.");
  using ZipArchive archive=ZipFile.OpenRead(archivePath);
  // Archives with fewer than 4 or more than 3000 entries are refused, counting directory entries
  // too.
  if(archive.Entries.Count<4||archive.Entries.Count>3000) throw new InvalidDataException("Unexpected update archive.");
  var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  long total=0;
  foreach(var e in archive.Entries)
  {
   // Backslashes are normalised so that the same rules and duplicate detection apply to both
   // separator styles.
   string name=e.FullName.Replace('\\','/');
   if(name.EndsWith('/')) continue;
   // Rejects absolute, empty, dot and dot-dot segments, trailing dots or spaces, invalid
   // characters and drive colons. It also rejects case-insensitive duplicates, Unix symlink modes
   // in the high attribute word and the Windows reparse-point attribute.
   if(name.Length==0||name.StartsWith('/')||name.Split('/').Any(p=>p is ""or "."or ".."||p.EndsWith('.')||p.EndsWith(' ')||p.IndexOfAny(Path.GetInvalidFileNameChars())>=0)||name.Contains(':')||!names.Add(name)||((e.ExternalAttributes>>16)&0xF000)==0xA000||(e.ExternalAttributes&0x400)!=0) throw new InvalidDataException("Unsafe path in update archive.");
   // checked turns overflow into an exception. The sum uses each entry's declared uncompressed
   // size.
   total=checked(total+e.Length);
   if(total>MaxExpandedBytes) throw new InvalidDataException("Update archive is too large.");
  }
  foreach(string required in new[]{"PokerTilingManager.exe","PokerTilingManager.dll","PokerTilingManager.runtimeconfig.json","PokerTilingManager.deps.json"})
   if(!names.Contains(required)) throw new InvalidDataException("Update archive is missing application files.");
  if(names.Any(p=>p.StartsWith("ReviewData/",StringComparison.OrdinalIgnoreCase)||p.EndsWith("settings.json",StringComparison.OrdinalIgnoreCase)||p.EndsWith("session.bin",StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("Unexpected private data in release archive.");
  // The destination is created only after every entry has passed, so a rejected archive leaves no
  // extracted files.
  Directory.CreateDirectory(destination);
  foreach(var entry in archive.Entries.Where(e=>!e.FullName.Replace('\\','/').EndsWith('/')))
  {
   string target=Path.GetFullPath(Path.Combine(destination,entry.FullName.Replace('/',Path.DirectorySeparatorChar)));
   // This is a second containment check on the resolved full path, after the name rules above.
   if(!IsWithin(target,destination)) throw new InvalidDataException("Invalid archive destination.");
   // Each parent folder is checked after creation, so a link placed in the destination tree stops
   // the copy.
   Directory.CreateDirectory(Path.GetDirectoryName(target)!);RejectReparseParents(Path.GetDirectoryName(target)!);
   using Stream source=entry.Open();using FileStream output=new(target,FileMode.CreateNew,FileAccess.Write);source.CopyTo(output);
  }
  FileVersionInfo identity=FileVersionInfo.GetVersionInfo(Path.Combine(destination,"PokerTilingManager.dll"));
  if(!Version.TryParse(identity.FileVersion,out Version? actual)||$"{actual.Major}.{actual.Minor}.{actual.Build}"!=version||identity.ProductVersion!=version)
   throw new InvalidDataException("The downloaded application version does not match its release metadata.");
  return Path.Combine(destination,"PokerTilingManager.exe");
 }
 public static bool IsWithin(string path,string root)=>Path.GetFullPath(path).StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
 // Reject symbolic links, junctions and other reparse points in every destination segment.
 public static void RejectReparseParents(string path){for(DirectoryInfo? d=new(path);d!=null;d=d.Parent)if(d.Exists&&(d.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("Update folders must not be symbolic links or junctions.");}
}
