using System.IO.Compression;
namespace I76.Formats.Shell;

/// <summary>
/// The HD packs found on disk, by the folder they serve (<c>tex-menu</c> and the like): a folder of
/// that name, or a zip named <c>I26-HD-*.zip</c> / <c>i76-hd-*.zip</c> holding one. Where several
/// hold the same folder, the newest by <c>pack.json</c> version wins; a loose folder beats any zip.
/// </summary>
public sealed class HdPackDiscovery{
 /// <summary>One found pack folder: where it is, and whether it sits in a zip.</summary>
 public sealed record Pack(string Kind,string Path,bool Zipped,HdPackInfo? Info){
  public HdSource Open()=>Zipped?new HdZipSource(Path,Kind+"/"):new HdDirSource(Path);
 }

 public static readonly string[] ZipPatterns={"I26-HD-*.zip","i76-hd-*.zip"};
 readonly Dictionary<string,Pack>_packs=new(StringComparer.OrdinalIgnoreCase);
 readonly List<string>_looked=[];

 public IReadOnlyCollection<Pack> Packs=>_packs.Values;
 public Pack? Get(string kind)=>_packs.GetValueOrDefault(kind);

 /// <summary>Looks in the user folder, the program's folder and any further folders given.
 ///  An unreadable zip is passed over.</summary>
 public static HdPackDiscovery Scan(string? userDir,string? appFolder,IEnumerable<string>? userMounted){
  var d=new HdPackDiscovery();
  var folders=new[]{userDir,appFolder}.Concat(userMounted??[]).OfType<string>().Where(Directory.Exists).Distinct().ToList();
  d._looked.AddRange(folders);
  foreach(var dir in folders){
   foreach(var sub in Directory.EnumerateDirectories(dir).OrderBy(f=>f,StringComparer.Ordinal))
    if(Path.GetFileName(sub).StartsWith("tex-",StringComparison.OrdinalIgnoreCase))
     d._packs.TryAdd(Path.GetFileName(sub).ToLowerInvariant(),new Pack(Path.GetFileName(sub).ToLowerInvariant(),sub,false,null));
   foreach(var zip in ZipPatterns.SelectMany(p=>Directory.EnumerateFiles(dir,p)).Distinct().OrderBy(f=>f,StringComparer.Ordinal)){
    try{
     using var z=new ZipArchive(File.OpenRead(zip),ZipArchiveMode.Read);
     foreach(var kind in z.Entries.Select(e=>e.FullName.Replace('\\','/')).Where(n=>n.IndexOf('/')>0)
              .Select(n=>n[..n.IndexOf('/')].ToLowerInvariant()).Distinct()){
      var info=Info(z,kind);
      if(d._packs.TryGetValue(kind,out var had)&&(!had.Zipped||HdPackInfo.Compare(info?.Version??"",had.Info?.Version??"")<=0))continue;
      d._packs[kind]=new Pack(kind,zip,true,info);
     }
    }catch(Exception e) when(e is InvalidDataException or IOException or UnauthorizedAccessException){}
   }
  }
  return d;
 }

 static HdPackInfo? Info(ZipArchive z,string kind){
  var e=z.GetEntry(kind+"/pack.json")??z.GetEntry("pack.json");
  if(e==null)return null;
  using var s=e.Open();using var m=new MemoryStream();s.CopyTo(m);
  return HdPackInfo.Parse(m.ToArray());
 }

 /// <summary>One line for the log: each pack found, or that there was none and where it looked.</summary>
 public string Summary()=>_packs.Count==0?"none in "+string.Join(", ",_looked)
  :string.Join(", ",_packs.Values.OrderBy(p=>p.Kind,StringComparer.Ordinal).Select(p=>$"{p.Kind} from {p.Path}"+(p.Info is{}i?$" ({i})":"")));
}
