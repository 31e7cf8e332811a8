namespace I76.Formats.Bwd2;

/// <summary>A particle / effect definition (.eff model): an XDFC header plus XGEO geometry nodes.</summary>
public sealed record EffectDef(string File, uint Frames, float Life, float SplashDamage,
    float SplashRadius, List<SceneNode> Geometry)
{
    /// <summary>Parse an .eff: count/life/splash from the XDFC header, geometry from the body.</summary>
    public static EffectDef? Read(string file, byte[] data)
    {
        // Chunk offsets below are relative to the XDFC payload; a file without an XDFC chunk is
        // not an effect and yields null rather than a default.
        var b = new Bwd2File(data);
        if (b.First("XDFC") is not Chunk dfc) return null;
        int p = dfc.PayloadOffset; // u32 frames; life +24; splash dmg +28, radius +32
        // Geometry is gathered from every XGEO scene node in file order; nodes of other kinds are
        // ignored.
        return new EffectDef(file, Bin.U32(b.Data, p), Bin.F32(b.Data, p + 24),
            Bin.F32(b.Data, p + 28), Bin.F32(b.Data, p + 32),
            b.SceneNodes().Where(t => t.Tag == "XGEO").SelectMany(t => t.Nodes).ToList());
    }
}
