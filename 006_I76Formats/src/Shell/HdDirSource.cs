namespace I76.Formats.Shell;

/// <summary>
///  A pack's content as a folder - the dev mirror, or an unzipped release.
///  Names are read relative to the folder, `pack.json` at its root.
/// </summary>
public sealed class HdDirSource:HdSource{
 readonly string _dir;
 readonly Lazy<int>_count;
 public HdDirSource(string dir){
  _dir=dir;
  // Counted once on first use, over every file at any depth, pack.json included; a missing folder
  // counts 0.
  _count=new(()=>Directory.Exists(dir)?Directory.EnumerateFiles(dir,"*",SearchOption.AllDirectories).Count():0);
  var pj=Path.Combine(dir,"pack.json");
  // Without pack.json Info stays null.
  if(File.Exists(pj))Info=HdPackInfo.Parse(File.ReadAllBytes(pj));
 }
 public override string Origin=>_dir;
 public override int Count=>_count.Value;
 /// <summary>
 /// Names are joined as given; case sensitivity follows the file system.
 /// </summary>
 string P(string rel)=>Path.Combine(_dir,rel.Replace('/',Path.DirectorySeparatorChar));
 public override bool Exists(string rel)=>File.Exists(P(rel));
 public override byte[]? Read(string rel){
  var p=P(rel);return File.Exists(p)?File.ReadAllBytes(p):null;
 }
}
