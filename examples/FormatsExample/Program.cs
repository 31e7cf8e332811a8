// Two jobs of I76.Formats that no program reaches: a mission's script decompiled to YAML and
// compiled back, and an assembled model exported to OBJ, MTL and PNG.
//   dotnet run --project examples/FormatsExample -- INSTALL MISSION MODEL OUTDIR
using I76.Formats.Assembly;
using I76.Formats.Export;
using I76.Formats.Fsm;
using I76.Formats.Imaging;
using I76.Formats.Mission;
using I76.Formats.Vfs;

// The exit code is 2 for a usage error, 1 for a missing mission or model and 0 for success.
if (args.Length != 4) { Console.WriteLine("usage: FormatsExample INSTALL MISSION MODEL OUTDIR"); return 2; }
// The output folder is created if it is absent, and the program works with its full path.
var (install, mission, name, dir) = (new GameInstall(args[0]), args[1], args[2], Directory.CreateDirectory(args[3]).FullName);
if (install.FindMission(mission) is not { } msnPath) { Console.WriteLine($"no mission {mission} in {install.Root}"); return 1; }

byte[] msn = File.ReadAllBytes(msnPath);
// A mission whose script payload is empty is reported and skipped; the model export below runs
// either way.
if (MissionScriptFile.Payload(msn).Length == 0) Console.WriteLine($"{mission} has no script");
else
{
    string yaml = MissionScriptFile.ToYaml(msn, mission), yamlPath = Path.Combine(dir, mission + ".yaml"), copyPath = Path.Combine(dir, Path.GetFileName(msnPath));
    // Compile gets the YAML together with the original file's bytes. The check below compares only
    // the two payloads, not the whole files.
    byte[] copy = MissionScriptFile.Compile(yaml, msn);
    File.WriteAllText(yamlPath, yaml);
    File.WriteAllBytes(copyPath, copy);
    bool same = MissionScriptFile.Payload(copy).AsSpan().SequenceEqual(MissionScriptFile.Payload(msn));
    Console.WriteLine($"script: {msnPath} -> {yamlPath} -> {copyPath}: the FSM is {(same ? "byte-for-byte the same" : "different")}");
}

var vfs = new AssetVfs(install);
if (new ModelAssembler(vfs).Assemble(name) is not { } model) { Console.WriteLine($"no model {name}"); return 1; }
// The palette comes from the mission's world settings. If the VFS can't read it, palette stays
// null and textures are converted without one.
var palette = vfs.TryRead(WorldSettings.Read(new MissionFile(msnPath)).Palette) is { } act ? new Palette(act) : null;
var textures = new TextureResolver(vfs);
var pngs = new Dictionary<string, byte[]>();
var materials = new Dictionary<string, ObjMaterial>();
var obj = new ObjMesh();
// Parts that are not drawn get a null name. The face callback returns the name of the material
// that each face uses.
int triangles = ModelObj.AddModel(obj, model, p => model.Drawn(p) ? p.NodeName : null, (_, f) =>
{
    string? file = ModelObj.Textured(f) ? textures.ResolveFace(f.Texture, model.ObjectCode, model.TmtNames, '1', model.VtfMaps) : null;
    if (textures.Load(file) is { } tex)
    {
        string texName = Path.GetFileNameWithoutExtension(file!);
        // TryAdd keeps the first encoding when several faces share one texture.
        pngs.TryAdd(texName, PngWriter.Encode(tex.Width, tex.Height, TextureReader.ToRgba(tex, palette, true), true));
        materials.TryAdd(texName, new ObjMaterial { Name = texName, Texture = texName + ".png" });
        return texName;
    }
    // Faces without a loadable texture share a flat material named after their colour in hex: red
    // 255, green 128 and blue 0 give flatff8000.
    string flat = $"flat{f.R:x2}{f.G:x2}{f.B:x2}";
    materials.TryAdd(flat, new ObjMaterial { Name = flat, Colour = new(f.R / 255f, f.G / 255f, f.B / 255f) });
    return flat;
});
string stem = Path.Combine(dir, Path.GetFileNameWithoutExtension(name));
using (var w = new StreamWriter(stem + ".obj")) obj.Write(w, Path.GetFileName(stem) + ".mtl");
using (var w = new StreamWriter(stem + ".mtl")) MtlWriter.Write(w, materials.Values);
foreach (var (tex, png) in pngs) File.WriteAllBytes(Path.Combine(dir, tex + ".png"), png);
Console.WriteLine($"model: {name}, {model.Parts.Count} parts, {triangles} triangles -> {stem}.obj, {stem}.mtl, "
    + string.Join(", ", pngs.Keys.Select(t => Path.Combine(dir, t + ".png"))));
return 0;
