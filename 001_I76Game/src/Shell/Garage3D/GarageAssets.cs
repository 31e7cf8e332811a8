using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using I76.Formats.Assembly;
using I76.Formats.Imaging;
using I76.Formats.Mission;
using I76.Formats.Vfs;
using I76.Game.Assets;
using I76.Game.Sim;
using I76.Game.World;
using I76.Sim.Trip;
using I76.Sim.Vehicles;
using Godot;

namespace I76.Game.Shell.Garage3D;

/// <summary>
/// One asset stack shared by every 3D scene, so none of them decodes a model twice.
/// </summary>
public sealed class GarageAssets
{
    /// <summary>
    /// The one stack the game holds. It is dropped when a different install takes
    /// the shell over.
    /// </summary>
    private static GarageAssets? _held;

    public static GarageAssets For(Shell shell)
    {
        // The stack is not guarded for two threads, so the warm-up must hand it back before the
        // shell may use it.
        GarageWarmup.Finish();
        if (GarageWarmup.Busy)
            throw new InvalidOperationException(
                "the garage's assets are the warm-up thread's until it is done");
        var assets = Held(shell.Vfs);
        // This runs on every call, so a flush held during warm-up runs when the shell first takes
        // the stack.
        assets.TakeBack();
        return assets;
    }

    /// <summary>When the warm-up thread gives the stack back, release the held
    /// prop-map flush and run it.</summary>
    internal void TakeBack()
    {
        if (!Materials.HoldFlush)
            return;
        Materials.HoldFlush = false;
        Materials.FlushPropMaps();
    }

    internal static GarageAssets Held(AssetVfs vfs)
    {
        var held = _held;
        // The stack stays bound to one VFS, and a different install gets a fresh stack with empty
        // caches.
        if (held is not null && ReferenceEquals(held.Vfs, vfs))
            return held;
        return _held = new GarageAssets(vfs);
    }

    /// <summary>The shell dropped its garage; the next build derives a fresh stack.</summary>
    public static void Forget() => _held = null;

    public AssetVfs Vfs { get; }
    public TextureResolver Resolver { get; }
    public TextureFactory Textures { get; }
    public MaterialLibrary Materials { get; }
    public MeshBuilder Meshes { get; }
    public Palette? Palette { get; }
    public byte[]? Luma { get; }
    public LightPreset Light { get; } = Lighting.ForHour(12);
    private readonly Dictionary<string, CarPartsCache.Parts> _parts = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _order = new();
    private readonly CarPartsCache _cache;
    private const int Keep = 40;

    private GarageAssets(AssetVfs vfs)
    {
        Vfs = vfs;
        // The first of these palettes that is present wins, and its .lum table is looked up under
        // the same base name.
        string? palName = new[] { "t01.act", "p01.act", "m02.act", "t02.act" }
            .FirstOrDefault(n => vfs.TryRead(n) is not null);
        byte[]? actPal = palName is not null ? vfs.TryRead(palName) : null;
        Palette = actPal is not null ? new Palette(actPal) : null;
        byte[]? lum = palName is not null && Palette is not null
            ? vfs.TryRead(palName[..^4] + ".lum")
            : null;
        // Luma stays null without a palette or a .lum table, and LumaRamp then falls back to a
        // curve.
        if (lum is not null)
            Luma = LumaTable.Build(Palette!, lum);

        Resolver = new TextureResolver(vfs);
        Textures = new TextureFactory(Resolver, Palette);
        Materials = new MaterialLibrary(Textures);
        Meshes = new MeshBuilder(Resolver, Materials);
        // Meshes is read lazily through the delegate, so the cache sees the builder set on the
        // line above.
        _cache = new CarPartsCache(vfs, () => Meshes);
    }

    /// <summary>The key a paint's VCF is served under.</summary>
    public string NameOf(byte[] vcf) =>
        "zgar" + Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(vcf))
                   [..12].ToLowerInvariant() + ".vcf";

    public CarPartsCache.Parts PartsOf(string name, byte[] vcf, bool heli = false)
    {
        // A hit skips assembly entirely, so the heli flag is only used the first time a name is
        // built.
        if (_parts.TryGetValue(name, out var hit)) return hit;
        CarPartsCache.Parts made;
        // The VCF must stay served while the assembler resolves it, and it is withdrawn before the
        // result is cached.
        using (Serve(name, vcf))
        {
            var asm = new ModelAssembler(Vfs) { SkipParts = new HashSet<string>() };
            var model = asm.Assemble(name)
                        ?? throw new InvalidDataException($"the garage cannot assemble {name}");
            made = _cache.Make(model, heli, CarNode.BuildLamps(Meshes, model, null));
        }
        _parts[name] = made;
        _order.Add(name);
        // A plain FIFO bounded at Keep, where the oldest inserted name goes first whether or not
        // it was used recently.
        while (_order.Count > Keep)
        {
            _parts.Remove(_order[0]);
            _order.RemoveAt(0);
        }
        return made;
    }

    /// <summary>
    /// Hand the assembler a VCF it will resolve, serve it under `name`, and take
    /// it away again when the caller is done.
    /// </summary>
    public IDisposable Serve(string name, byte[] vcf)
    {
        // A later Serve under the same name replaces the bytes, and any Release removes the entry
        // for that name.
        AssetVfs.Addon[name] = vcf;
        return new Release(name);
    }

    public void SetLook(bool mode1997)
    {
        Materials.SetMode1997(mode1997);
    }

    /// <summary>Put the renderer's own object light globals back.</summary>
    public void RestoreGlobals() => ObjectLight.Reapply();

    public void SetGlobals(bool mode1997)
    {
        var direction = Coords.ToGodot(Light.Direction).Normalized();
        RenderingServer.GlobalShaderParameterSet("i76_light_dir", direction);
        RenderingServer.GlobalShaderParameterSet("i76_light_intensity", Light.Intensity);
        RenderingServer.GlobalShaderParameterSet("i76_ambient", Light.Ambient);
        RenderingServer.GlobalShaderParameterSet("i76_night", false);
        RenderingServer.GlobalShaderParameterSet("i76_fade",
            new Vector2(Lighting.FadeA, Lighting.FadeB));
        RenderingServer.GlobalShaderParameterSet("i76_mode_1997", mode1997);
        // Only the even slots hold values and the odd slots stay zero; the false matches the night
        // flag set above.
        ObjectLight.SetRamp(LumaRamp(), false);
    }

    /// <summary>The 32 ramp steps on the even slots, from the palette's luma table
    /// or, without one, a 0.4 power curve; /255.</summary>
    private float[] LumaRamp()
    {
        var ramp = new float[64];
        for (int i = 0; i < 32; i++)
            ramp[2 * i] = (Luma?[i] ?? (byte)(255f * Mathf.Pow(i / 31f, 0.4f))) / 255f;
        return ramp;
    }

    private sealed class Release : IDisposable
    {
        private string _name;

        public Release(string name)
        {
            _name = name;
        }

        public void Dispose() => AssetVfs.Addon.TryRemove(_name, out _);
    }
}
