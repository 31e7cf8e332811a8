using I76.Formats.Bwd2;
namespace I76.Formats.Shell{
public static class CarNames{
 /// <summary>The car's name, from the start of the VDFC chunk's payload.</summary>
 public static string OfBody(Bwd2File vdf)
  =>vdf.First("VDFC") is{} c?Bin.CStr(vdf.Data,c.PayloadOffset,20).Trim():null;

 /// <summary>A select file → body → name.</summary>
 public static string Of(Vfs.AssetVfs vfs,string file){
  // Damaged or truncated files give null instead of throwing; only the listed parse exceptions are
  // caught, anything else still propagates.
  try{
  if(file.EndsWith(".vcf",StringComparison.OrdinalIgnoreCase)){
   var b=vfs.TryRead(file);
   // A .vcf only names its body; the name comes from following that body file, so a missing body
   // file also gives null.
   return b==null||new Bwd2File(b).VcfcFields() is not{} f?null:Of(vfs,f.Body);}
  if(!file.EndsWith(".vdf",StringComparison.OrdinalIgnoreCase))return null;
  var p=vfs.TryRead(file);return p==null?null:OfBody(new Bwd2File(p))is{Length:>0}n?n:null;
  }catch(Exception e) when(e is InvalidDataException or ArgumentException or IndexOutOfRangeException){return null;}
 }

 /// <summary>From the WHOLE .vcf bytes. The select file's VCFC body.</summary>
 public static string BodyOf(byte[] vcf){
  // An empty or absent Body gives null; a found one is lowercased so it matches stems in any case.
  try{return new Bwd2File(vcf).VcfcFields() is var f&&f?.Body is{Length:>0}
   ?f.Value.Body.ToLowerInvariant():null;
  }catch(Exception e) when(e is InvalidDataException or ArgumentException or IndexOutOfRangeException){return null;}
 }

}}
