using System.Text;
using I76.Formats.Vfs;
namespace I76.Formats.Shell;

/// <summary>One row of nitshell.dll's offered-car tables. 28 bytes.</summary>
public sealed record CarRow(int ArtId,int Variants,int BuiltIn,string Stem);

public static class CarTable{
 /// <summary>Rows of the count-prefixed table.</summary>
 public static List<CarRow> Parse(byte[] d){
  var r=new List<CarRow>();
  if(d.Length<4)return r;
  int n=(int)Bin.U32(d,0);
  // The count comes from the data, so rows stop early when the next 28-byte row would run past the
  // end. With 4+2*28=60 bytes, n=5 yields two rows.
  for(int i=0;i<n&&4+(i+1)*28<=d.Length;i++){int o=4+i*28;
   r.Add(new CarRow((int)Bin.U32(d,o),(int)Bin.U32(d,o+4),(int)Bin.U32(d,o+8),Bin.CStr(d,o+12,16)));}
  return r;
 }

 /// <summary>The offered model roster of a Nitro discipline, stems in
 ///  file order. nitcar is Melee, nitscar is Scenario. Disk def files first, then nitshell.dll's copy.</summary>
 public static List<CarRow> NitroMelee(GameInstall install){
  var def=install.FindFile("nitcar.def");
  // An empty or unparsable def falls through to the built-in table rather than offering no cars.
  if(def!=null){var rows=Parse(File.ReadAllBytes(def));if(rows.Count>0)return rows;}
  return BuiltInNitcar(NitShell(install));
 }
 public static List<CarRow> NitroScenario(GameInstall install){
  var def=install.FindFile("nitscar.def");
  if(def!=null){var rows=Parse(File.ReadAllBytes(def));if(rows.Count>0)return rows;}
  return BuiltInNitscar(NitShell(install));
 }
 public static byte[] NitShell(GameInstall install)=>
  install.FindFile("nitshell.dll") is{} f?File.ReadAllBytes(f):null;

 /// <summary>The car tables built into nitshell.dll, used when no .def is on disk:
 ///  melee starts at vagrapl and has 37 rows, scenario starts at valepre and has 31.</summary>
 public static List<CarRow> BuiltInNitcar (byte[]dll)=>BuiltIn(dll,"vagrapl",37,"nitcar" );
 /// <summary>
 /// The counts are exact: a run longer or shorter than this is rejected by the bounds check in
 /// BuiltIn.
 /// </summary>
 public static List<CarRow> BuiltInNitscar(byte[]dll)=>BuiltIn(dll,"valepre",31,"nitscar");
 /// <summary>Find the table by watching for its shape: every occurrence of
 ///  "firstStem\0" is tried, and the one that starts a run of exactly `count`
 ///  plausible rows, with no plausible row right before or right after it, wins.</summary>
 static List<CarRow> BuiltIn(byte[] dll,string firstStem,int count,string name){
  if(dll==null)return new List<CarRow>();
  var needle=Encoding.ASCII.GetBytes(firstStem+"\0");
  // Each search resumes one byte past the last hit, so every occurrence is tried, overlapping ones
  // included.
  for(int at=dll.AsSpan().IndexOf(needle);at>=0;at=dll.AsSpan(at+1).IndexOf(needle) is var next&&next<0?-1:at+1+next){
   // The stem sits 12 bytes into its row, so a hit before offset 12 cannot start a table.
   if(at<12)continue;
   var rows=Rows(dll,at-12,count);
   //   Real only if the run is exactly the whole table: the slot before
   //  it is not a row and the slot after it is not a row.
   if(rows!=null&&Rows(dll,at-12-28,1)==null&&Rows(dll,at-12+count*28,1)==null)return rows;
  }
  // Not finding the table is reported but not fatal: callers get an empty roster.
  Console.Error.WriteLine(name+" table: not found in nitshell.dll");
  return new List<CarRow>();
 }
 /// <summary>`count` rows at `at`: artid in 0..99, variants and builtin in 1..9, a
 ///  v* stem of at least two letters. null if the run is short or any field is not such a row.</summary>
 static List<CarRow> Rows(byte[] dll,int at,int count){
  // A run that would pass the end of the file is not a table.
  if(at+count*28>dll.Length)return null;
  var rows=new List<CarRow>();
  for(int i=0;i<count;i++){int o=at+i*28;
   var r=new CarRow((int)Bin.U32(dll,o),(int)Bin.U32(dll,o+4),(int)Bin.U32(dll,o+8),Bin.CStr(dll,o+12,16));
   // These ranges are what tell a real row from stray bytes that happen to hold the stem.
   if(r.Stem.Length<2||r.Stem[0]!='v'||r.ArtId<0||r.ArtId>99||r.Variants<1||r.Variants>9||r.BuiltIn<1||r.BuiltIn>9)return null;
   rows.Add(r);}
  return rows;
 }

 /// <summary>The base game's offered models, by art id and lowercase stem.</summary>
 public static readonly (int ArtId,string Stem,int Tries)[] BaseModels=[
  (0,"valepre",3),(1,"vastryd",3),(2,"vazamz",3),
  (3,"vccameo",3),(4,"vcgcour",3),(5,"vcmanta",3),
  (7,"vcroyal",3),(6,"vcpolic",3),(8,"vcvan",3),
  (9,"vdlight",3),(10,"vdstag",3),
  (11,"vfcoupe",3),(12,"vfdclyd",3),(13,"vfpalmn",3),(14,"vfratlr",3),(15,"vfypony",3),
  (16,"vgoon",3),
  (17,"vjsovrn",3),
  (18,"vmxmarx",3),
  (19,"vpjrabt",3),
  (20,"vppirna",3),
  (21,"vavikea",3),
  (22,"vxbus",1),
];

 /// <summary>The offered stems: the Nitro melee roster on a Nitro install, else the base models.</summary>
 public static HashSet<string>OfferedStems(GameInstall install)=>new(
  install.IsNitro?NitroMelee(install).Select(r=>r.Stem) :BaseModels.Select(m=>m.Stem),StringComparer.OrdinalIgnoreCase);
}
