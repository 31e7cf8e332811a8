using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using I76.Formats.Assembly;
using I76.Formats.Export;
using I76.Formats.Geo;
using I76.Formats.Imaging;
using I76.Game.Sim;

namespace I76.Game.Assets;

/// <summary>
/// Builds engine meshes from assembled models: each drawn part's faces, placed in the model's
/// frame, fan-triangulated and grouped into one surface per material. Textured faces take the
/// library's shared material of their texture file; flat faces carry their colour per vertex.
/// Pure mesh construction, so it may run off the main thread.
/// </summary>
public sealed class MeshBuilder
{
    /// <summary>What a wheel mesh was built from: the mesh itself, its smoothed twin (modern look),
    /// its animated strip materials, and whether it rolls.</summary>
    public sealed class WheelLook
    {
        public Mesh? Original { get; init; }
        public Mesh? Smooth { get; init; }
        public List<(ShaderMaterial Mat, Texture2D[] Frames)>? Strips { get; init; }
        public bool Rolls { get; init; } = true;
    }

    static readonly ConditionalWeakTable<Mesh, WheelLook> Looks = new();

    /// <summary>The look a wheel mesh was built with; null for any other mesh.</summary>
    public static WheelLook? LookOf(Mesh? mesh) => mesh is not null && Looks.TryGetValue(mesh, out var look) ? look : null;

    private readonly TextureResolver _resolver;
    private readonly MaterialLibrary _materials;
    private readonly HashSet<string> _painted = new(StringComparer.OrdinalIgnoreCase);

    public MeshBuilder(TextureResolver resolver, MaterialLibrary materials)
    {
        _resolver = resolver;
        _materials = materials;
    }

    /// <summary>Face texture names no file was found for.</summary>
    public SortedSet<string> Unresolved { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The model's drawn parts (those <paramref name="body"/> takes) as one mesh, less the faces
    /// <paramref name="skip"/> drops, moved so <paramref name="pivot"/> is its origin. Damage-zone
    /// textures show the frame <paramref name="texFrame"/> gives (the wreck frame with
    /// <paramref name="useWreck"/>); <paramref name="lamps"/> and <paramref name="selfLit"/> faces
    /// glow, as do a sign's parts with <paramref name="retro"/>; <paramref name="unkeyed"/> draws
    /// cutouts without their colour key; without <paramref name="undersides"/> faces turned
    /// straight down are left out. Null when no face is left.
    /// </summary>
    public ArrayMesh? Build(AssembledModel? model, bool skipTruck = false, Func<ModelPart, bool>? body = null,
        System.Numerics.Vector3 pivot = default, Func<ModelPart, GeoFace, bool>? skip = null,
        bool useWreck = false, bool lamps = false, Func<string, int>? texFrame = null, bool selfLit = false,
        bool retro = false, bool unkeyed = false, Func<string, bool>? signPart = null, bool undersides = true)
    {
        if (model is null) return null;
        var surfaces = new Dictionary<ShaderMaterial, Surface>();
        foreach (var part in model.Parts)
        {
            if (!model.Drawn(part) || (body != null && !body(part))) continue;
            var geo = part.Mesh;
            bool sign = retro && signPart != null && signPart(part.NodeName);
            foreach (var face in geo.Faces)
            {
                if (face.Vertices.Length < 3 || face.Vertices.Any(v => (uint)v.Index >= geo.Vertices.Length)) continue;
                if (skip != null && skip(part, face)) continue;
                if (!undersides && part.ToModel.Rotate(new System.Numerics.Vector3(face.Plane.X, face.Plane.Y, face.Plane.Z)).Y > 0.9f) continue;
                int frame = texFrame?.Invoke(face.Texture)
                    ?? (useWreck && DamageTextures.Zone(face.Texture) >= 0 ? DamageTextures.WreckFrame : 0);
                var (mat, textured) = MaterialOf(model, face, frame, (selfLit && FaceLight.SelfLit(face)) || lamps || sign, !unkeyed);
                if (!surfaces.TryGetValue(mat, out var s)) surfaces[mat] = s = new Surface();
                s.Add(part, face, pivot, textured ? null : FlatColour(face));
            }
        }
        if (surfaces.Count == 0) return null;
        var mesh = new ArrayMesh();
        foreach (var (mat, s) in surfaces)
        {
            int before = mesh.GetSurfaceCount();
            MeshArrays.AddSurfaceArrays(mesh, Mesh.PrimitiveType.Triangles, s.Arrays());
            if (mesh.GetSurfaceCount() > before) mesh.SurfaceSetMaterial(before, mat);
        }
        return mesh.GetSurfaceCount() == 0 ? null : mesh;
    }

    /// <summary>A wheel's mesh from the model's wheel geometry at location <paramref name="index"/>,
    /// around its own centre. A flying car's wheels do not roll.</summary>
    public ArrayMesh? BuildWheel(AssembledModel? model, int index, bool flying = false)
    {
        if (model is null || !model.WheelGeos.TryGetValue(index, out var w)) return null;
        var wheel = new AssembledModel { Definition = model.Definition, Kind = model.Kind, ObjectCode = model.ObjectCode };
        wheel.TmtNames.AddRange(model.TmtNames);
        wheel.VtfMaps.AddRange(model.VtfMaps);
        var at = new Affine(w.ToModel.R, System.Numerics.Vector3.Zero);
        wheel.Parts.Add(new ModelPart("wheel", w.Geo, at));
        if (w.Inner is { } inner && !ReferenceEquals(inner, w.Geo)) wheel.Parts.Add(new ModelPart("wheel_in", inner, at));
        var mesh = Build(wheel);
        if (mesh is null) return null;
        // The smoothed twin: the textured disc traced into a true round rim.
        ArrayMesh? smooth = null;
        if (w.Geo.Faces.FirstOrDefault(f => f.Texture.Length > 0) is { } disc
            && _resolver.ResolveFace(disc.Texture, model.ObjectCode, model.TmtNames, '1', model.VtfMaps) is { } file
            && _resolver.Load(file) is { } tex
            && SmoothWheel.Build(w.Geo, at, tex) is { } sw)
            smooth = SmoothMesh(sw, file, mesh);
        List<(ShaderMaterial, Texture2D[])>? strips = null;
        foreach (var f in w.Geo.Faces.Where(f => f.Texture.Length > 0).Select(f => f.Texture).Distinct())
            if (AnimatedTextures(f, model) is { } anim && anim.Frames.Length > 1
                && _resolver.ResolveFace(f, model.ObjectCode, model.TmtNames, '1', model.VtfMaps) is { } first)
                (strips ??= new()).Add((_materials.For(first, ModelObj.FaceMode.Cutout), anim.Frames));
        Looks.AddOrUpdate(mesh, new WheelLook { Original = mesh, Smooth = smooth, Strips = strips, Rolls = !flying });
        return mesh;
    }

    /// <summary>The rim traced by <see cref="SmoothWheel"/> as a fan on both wheel faces, the
    /// original's other surfaces kept.</summary>
    ArrayMesh SmoothMesh(SmoothWheel sw, string file, ArrayMesh original)
    {
        var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>();
        foreach (float x in new[] { sw.OuterX, sw.InnerX })
        {
            float side = x == sw.OuterX ? 1f : -1f;
            var centre = Coords.ToGodot(sw.Centre with { X = x });
            for (int i = 0; i < sw.Rim.Length; i++)
            {
                int j = (i + 1) % sw.Rim.Length;
                var a = Coords.ToGodot(sw.Rim[i] with { X = x });
                var b = Coords.ToGodot(sw.Rim[j] with { X = x });
                if (side > 0) { v.Add(centre); v.Add(b); v.Add(a); uv.Add(new(sw.CentreUv.X, sw.CentreUv.Y)); uv.Add(new(sw.RimUv[j].X, sw.RimUv[j].Y)); uv.Add(new(sw.RimUv[i].X, sw.RimUv[i].Y)); }
                else { v.Add(centre); v.Add(a); v.Add(b); uv.Add(new(sw.CentreUv.X, sw.CentreUv.Y)); uv.Add(new(sw.RimUv[i].X, sw.RimUv[i].Y)); uv.Add(new(sw.RimUv[j].X, sw.RimUv[j].Y)); }
                for (int k = 0; k < 3; k++) n.Add(new Vector3(side, 0, 0));
            }
        }
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = v.ToArray();
        arrays[(int)Mesh.ArrayType.Normal] = n.ToArray();
        arrays[(int)Mesh.ArrayType.TexUV] = uv.ToArray();
        var mesh = new ArrayMesh();
        MeshArrays.AddSurfaceArrays(mesh, Mesh.PrimitiveType.Triangles, arrays);
        if (mesh.GetSurfaceCount() > 0) mesh.SurfaceSetMaterial(0, _materials.For(file, ModelObj.FaceMode.Cutout));
        return mesh;
    }

    /// <summary>The colour a face shows: its texture's mean colour, or its own flat colour.</summary>
    public Color? FaceColour(AssembledModel model, GeoFace face)
    {
        if (face.Texture.Length == 0 || face.Unk_0x20 == 0) return FlatColour(face);
        if (_resolver.ResolveFace(face.Texture, model.ObjectCode, model.TmtNames, '1', model.VtfMaps) is not { } file
            || _materials.Textures.GetRgba(file) is not { } t) return null;
        long r = 0, g = 0, b = 0, k = 0;
        for (int i = 0; i + 3 < t.Rgba.Length; i += 4)
        {
            if (t.Rgba[i + 3] == 0) continue;
            r += t.Rgba[i]; g += t.Rgba[i + 1]; b += t.Rgba[i + 2]; k++;
        }
        return k == 0 ? null : new Color(r / (255f * k), g / (255f * k), b / (255f * k));
    }

    /// <summary>The frames of an animated texture (its name with the frame number as last
    /// character) and their rate; null when it has one frame or none.</summary>
    public (Texture2D[] Frames, float Fps)? AnimatedTextures(string texture, AssembledModel? model = null)
    {
        var files = new List<string>();
        for (int frame = 0; frame < 10; frame++)
        {
            var file = _resolver.ResolveFace(texture, model?.ObjectCode, model?.TmtNames ?? [], '1', model?.VtfMaps ?? [], frame);
            if (file is null || (frame > 0 && files.Contains(file, StringComparer.OrdinalIgnoreCase))) break;
            files.Add(file);
        }
        var frames = files.Select(f => _materials.Textures.Get(f)?.Texture).OfType<Texture2D>().ToArray();
        return frames.Length > 1 ? (frames, AnimationFps) : null;
    }

    /// <summary>Frames a second of the models' animated textures.</summary>
    public const float AnimationFps = 4f;

    /// <summary>Makes sure the model's body textures are known as paintable.</summary>
    public void EnsurePaint(AssembledModel? model)
    {
        if (model is null) return;
        lock (_painted)
            foreach (var m in PaintMasks.MembersOf(model, _resolver)) _painted.Add(m);
    }

    /// <summary>Paints a car's node with a chosen paint.</summary>
    public void Paint(CarNode node, AssembledModel? model, CarPaint? paint)
    {
        EnsurePaint(model);
        node.SetPaint(paint);
    }

    /// <summary>A face's shared material, and whether it draws a texture (else its flat colour).</summary>
    (ShaderMaterial Mat, bool Textured) MaterialOf(AssembledModel model, GeoFace face, int frame, bool selfLit, bool keyed)
    {
        var mode = ModelObj.ModeOf(face);
        if (face.Texture.Length == 0 || face.Unk_0x20 == 0) return (_materials.For(null, mode, selfLit, keyed), false);
        var file = _resolver.ResolveFace(face.Texture, model.ObjectCode, model.TmtNames, '1', model.VtfMaps, frame);
        if (file is null) lock (Unresolved) Unresolved.Add(face.Texture);
        return (_materials.For(file, mode, selfLit, keyed), file is not null && _materials.Textures.Get(file) is not null);
    }

    static Color FlatColour(GeoFace f) => Color.Color8(f.R, f.G, f.B);

    /// <summary>One material's triangles, gathered before they become a surface.</summary>
    sealed class Surface
    {
        readonly List<Vector3> _v = new(), _n = new();
        readonly List<Vector2> _uv = new();
        readonly List<Color> _c = new();

        public void Add(ModelPart part, GeoFace face, System.Numerics.Vector3 pivot, Color? colour)
        {
            var geo = part.Mesh;
            var plane = new System.Numerics.Vector3(face.Plane.X, face.Plane.Y, face.Plane.Z);
            var faceN = Coords.ToGodot(-part.ToModel.Rotate(plane)).Normalized();
            if (!faceN.IsFinite() || faceN == Vector3.Zero) faceN = Vector3.Up;
            void Corner(FaceVertex fv)
            {
                _v.Add(Coords.ToGodot(part.ToModel.Apply(geo.Vertices[fv.Index]) - pivot));
                var n = (uint)fv.NormalIndex < geo.Normals.Length ? Coords.ToGodot(-part.ToModel.Rotate(geo.Normals[fv.NormalIndex])).Normalized() : faceN;
                _n.Add(n.IsFinite() && n != Vector3.Zero ? n : faceN);
                _uv.Add(new Vector2(fv.U, fv.V));
                _c.Add(colour ?? Colors.White);
            }
            // Fan from the first corner; the Z flip into engine space turns the winding, so each
            // triangle is given in reverse.
            for (int a = 1; a + 1 < face.Vertices.Length; a++)
            {
                Corner(face.Vertices[0]);
                Corner(face.Vertices[a + 1]);
                Corner(face.Vertices[a]);
            }
        }

        public Godot.Collections.Array Arrays()
        {
            var arrays = new Godot.Collections.Array();
            arrays.Resize((int)Mesh.ArrayType.Max);
            arrays[(int)Mesh.ArrayType.Vertex] = _v.ToArray();
            arrays[(int)Mesh.ArrayType.Normal] = _n.ToArray();
            arrays[(int)Mesh.ArrayType.TexUV] = _uv.ToArray();
            arrays[(int)Mesh.ArrayType.Color] = _c.ToArray();
            return arrays;
        }
    }
}
