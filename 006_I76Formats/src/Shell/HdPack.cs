using System.IO.Compression;
using System.Text.Json;
namespace I76.Formats.Shell;

public sealed record HdPackInfo(string Name,string Version,string Date,string MinEngine){
 public override string ToString()=>Name+" "+Version;

 public static HdPackInfo? Parse(byte[]? json){
  if(json==null)return null;
  try{
   using var doc=JsonDocument.Parse(json);var r=doc.RootElement;
   // A missing or non-string field reads as "" so records never hold null.
   string S(string k)=>r.TryGetProperty(k,out var p)&&p.ValueKind==JsonValueKind.String?p.GetString()??"":"";
   var name=S("name");
   // Unnamed packs still get a display name; version may be "" and then compares ordinally.
   return new HdPackInfo(name.Length>0?name:"HD Menu Pack",S("version"),S("date"),S("min_engine"));
  }catch(Exception e) when(e is JsonException or InvalidOperationException)
   {return null;}
 }

 /// <summary>Orders two version strings: as versions when both parse, else ordinally.</summary>
 public static int Compare(string a,string b)=>
  System.Version.TryParse(a,out var x)&&System.Version.TryParse(b,out var y)?x.CompareTo(y):string.CompareOrdinal(a,b);
}

/// <summary>
///  Finds the HD Menu pack zip to use - where `tex-menu/` is looked for, newest pack wins.
///  Old packs coexist, so 4.4 and 4.3.7 may both be there and
///  the newer must always be the one played.
/// </summary>
public static class HdPackFinder{
 /// <summary>The newest pack zip among `folders`. Compared by version, not mtime:
 ///  copying a pack around would otherwise flip it. Packs with no `pack.json`, or with no
 ///  `tex-menu/` files, are not used at all.</summary>
 public static HdZipSource? Newest(IEnumerable<string> folders,Action<string>? warn=null){
  HdZipSource?best=null;
  foreach(var dir in folders.Where(Directory.Exists).Distinct()){
   // Ordinal file order makes ties deterministic: with equal versions the first file in this order
   // is kept, since only a strictly newer one replaces it.
   foreach(var zip in Directory.EnumerateFiles(dir,"i76-hd-menus*.zip").OrderBy(f=>f,StringComparer.Ordinal)){
    HdZipSource s;
    try{s=new(zip);}catch(Exception e) when(e is InvalidDataException or IOException or UnauthorizedAccessException)
     {warn?.Invoke(zip+": "+e.Message);continue;}
    // Each rejected or beaten source is disposed here so no archive handle is left open; only the
    // returned one stays open.
    if(s.Info==null||s.Count==0){warn?.Invoke(zip+": no pack.json or no tex-menu/ files");s.Dispose();continue;}
    if(best==null||HdPackInfo.Compare(s.Info.Version,best.Info.Version)>0){best?.Dispose();best=s;}
    else s.Dispose();
   }
  }
  return best;
 }
}
