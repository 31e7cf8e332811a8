/*
 * Serves a pack zip's files below one root folder by relative name: the constructor indexes the
 * entries once, and Read reuses the opening thread's archive but opens a separate one for each
 * other thread.
 */
using System.IO.Compression;
namespace I76.Formats.Shell;

/// <summary>
///  An `i76-hd-menus-*.zip`, read straight from the zip. Threads other than the
///  one that opened it get their own archive.
/// </summary>
public sealed class HdZipSource:HdSource{
 readonly string _path;
 readonly ZipArchive _zip;
 readonly ThreadLocal<ZipArchive>_local;
 public const string Root="tex-menu/";
 readonly Dictionary<string,string>_entries=new();//rel -> zip entry name
 readonly int _owner=Environment.CurrentManagedThreadId;

 public HdZipSource(string path,string root="tex-menu/"){
  _path=path;
  root=Norm(root);if(!root.EndsWith('/'))root+="/";
  _zip=Open(path);
  foreach(var e in _zip.Entries){
   var n=Norm(e.FullName);
   // Keys are normalized with root stripped, e.g. "Tex-Menu\A.png" becomes "a.png"; folders are
   // skipped and duplicate names keep the last entry.
   if(n.StartsWith(root)&&n.Length>root.Length&&!n.EndsWith('/'))
    _entries[n[root.Length..]]=e.FullName;}
  // trackAllValues lets Dispose reach every per-thread archive.
  _local=new(()=>Environment.CurrentManagedThreadId==_owner?_zip:Open(_path),trackAllValues:true);
  // pack.json is looked for under root first, then at the zip's top level.
  Info=HdPackInfo.Parse(Slurp(_zip,_zip.Entries.FirstOrDefault(e=>Norm(e.FullName)==root+"pack.json")?.FullName))
     ??HdPackInfo.Parse(Slurp(_zip,"pack.json"));
 }

 static ZipArchive Open(string path)=>new(File.OpenRead(path),ZipArchiveMode.Read,leaveOpen:false);

 public override string Origin=>_path;
 public override int Count=>_entries.Count;
 public override bool Exists(string rel)=>_entries.ContainsKey(Norm(rel));
 public override byte[]? Read(string rel){
  return _entries.TryGetValue(Norm(rel),out var e)?Slurp(_local.Value!,e):null;
 }

 static byte[]? Slurp(ZipArchive zip,string? name){
  if(name==null)return null;
  var e=zip.GetEntry(name);if(e==null)return null;
  try{
   using var s=e.Open();
   using var ms=new MemoryStream((int)Math.Min(e.Length,int.MaxValue));
   s.CopyTo(ms);return ms.ToArray();
  }catch(InvalidDataException){return null;}//corrupt entry = missing, not a crash
 }

 public override void Dispose(){
  // The owner's archive is skipped here because it is disposed once afterwards.
  foreach(var z in _local.Values)if(!ReferenceEquals(z,_zip))z.Dispose();
  _local.Dispose();_zip.Dispose();
 }
}
