using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using I76.Formats.Assembly;

namespace I76.Formats.Bwd2;

/// <summary>
/// A gizmo record — the data an assembly needs to mount and operate it.
///
/// Gizmos serve two roles that this one structure covers. As MOUNTED equipment
/// they are hardpoint options: their class and tier, their geometry (<c>GGEO</c>),
/// and the gun points for each hardpoint form (P / S / T / I). As WEAPONS they are
/// what a strike fires: ammo type, damage, rate, muzzle flash, and the projectile
/// they spawn (<c>ORDF</c> with its <c>OGEO</c> geometry). Carrying both here means
/// a strike is one lookup, not a join against the hardpoint step.
/// </summary>
public sealed record GizmoDef(
    string File, string Name, uint Class, uint Tier,
    uint Damage, uint HitPoints, float Mass,
    float Life, float Delay, float Rate, uint Burst, float Speed,
    uint Kind, uint Ammo, float Spread,
    string MuzzleFlash, string FireSound, uint SoundMode,
    Transform[] GunPoints,
    List<SceneNode> Geometry,
    OrdnanceDef? Ordnance,
    List<SceneNode> OrdnanceGeometry)
{
    /// <summary>Plate-over swap names (<c>GDFC +132/+148</c>), empty when unset.</summary>
    public string PlateOn { get; init; } = "";
    public string PlateOff { get; init; } = "";

    // IsTurret: tier 100 and up. MountsAsTurret widens that to tier 10 and up, the test
    // used when choosing the hardpoint style a gun mounts on.
    public bool IsTurret => Tier >= 100;
    /// <summary>
    /// Tiers 10 to 99 mount as turrets without counting as IsTurret.
    /// </summary>
    public bool MountsAsTurret => Tier >= 10;

    /// <summary>
    /// The hardpoint style a gun is mounted ON: turret (style 3) for every gun that
    /// mounts as a turret, otherwise the hardpoint's own style.
    /// </summary>
    public uint StyleOn(Hardpoint h) => MountsAsTurret ? 3u : h.Style;

    /// <summary>
    /// The gun POINT for the mount form. GDFC carries four gun points — whole transforms, not
    /// bare positions, so a barrel aims and its flash orients as well as sits: index 0 is
    /// style 1, index 1 style 2, index 2 style 3 and index 3 style 5. Any other style has
    /// no gun point.
    /// </summary>
    public Transform? GunPoint(uint style) => style switch
    {
        1 => GunPoints[0],
        2 => GunPoints[1],
        3 => GunPoints[2],
        5 => GunPoints[3],
        _ => null,
    };

    /// <summary>
    /// World-space POINT of a turret gun's pivot: the first <c>Geometry</c> node whose
    /// name carries <c>T11GN</c> from its fourth character on, composed with its parent
    /// chain — and <b>nothing else</b>.
    ///
    /// There is deliberately no fallback here. A missing pivot node returns no point at
    /// all, or the caller is handed a plausible number with nothing to compare it against.
    /// </summary>
    public Vector3? TurretGun()
    {
        // Walk the node's own parent CHAIN towards the root (at most eight levels) and
        // compose each ancestor's transform, so the result is a world point.
        var byName = new Dictionary<string, SceneNode>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first node of each name and ignores later duplicates, so a repeated
        // name resolves to its earliest node. Lookup ignores case.
        foreach (var n in Geometry) byName.TryAdd(n.Name, n);

        // Matches names like "xxxT11GN…": character 3 is 'T' in either case, characters 4 and 5
        // are exactly "11", and 6–7 are "GN" in either case. A name must have at least eight
        // characters, so shorter names never match.
        var pv = Geometry.FirstOrDefault(n => n.Name.Length >= 8
            && char.ToUpperInvariant(n.Name[3]) == 'T' && n.Name[4] == '1' && n.Name[5] == '1'
            && n.Name.Substring(6, 2).Equals("GN", StringComparison.OrdinalIgnoreCase));
        if (pv is null) return null;

        // Starts from the pivot's local transform. With no ancestors, the result is just its own
        // translation.
        var w = Affine.From(pv.Transform);
        var cur = pv;
        for (int depth = 0; depth < 8 && !cur.IsRoot; depth++)
        {
            // Stops at an unknown parent name or a node that names itself as parent. Together with
            // the eight-level cap, this keeps a malformed or cyclic chain from looping.
            if (!byName.TryGetValue(cur.Parent, out var parent) || ReferenceEquals(parent, cur)) break;
            // The parent goes on the left, so each step maps the point from a child's space into
            // its parent's space.
            w = Affine.From(parent.Transform).Compose(w);
            cur = parent;
        }
        return w.T;
    }

    /// <summary>The hardpoint form letter a style maps to (P/S/T/I).</summary>
    public static char StyleLetter(uint style) => style switch
    {
        1 => 'P', 2 => 'S', 3 => 'T', 5 => 'I', _ => '?',
    };

    /// <summary>
    /// Parse one <c>vol1/gdfc.vol</c> gizmo record (one file = one record).
    /// </summary>
    public static GizmoDef? Read(string file, byte[] data)
    {
        var b = new Bwd2File(data);
        // A file with no GDFC chunk is not a gizmo record and yields null.
        if (b.First("GDFC") is not { } df) return null;

        var d = b.Data;
        int o = df.PayloadOffset;

        var gp = new Transform[4];
        // Each gun point is a 48-byte transform. Only whole transforms that end within the chunk
        // are read, so a chunk 100 bytes past its payload start yields two, and the rest stay
        // default.
        if (b.First("GPOF") is { } gof)
            for (int i = 0; i < 4 && gof.PayloadOffset + (i + 1) * 48 <= gof.Offset + gof.Size; i++)
                gp[i] = Bwd2File.ReadTransform(d, gof.PayloadOffset + i * 48);

        // Scene nodes are grouped by title. GGEO nodes become Geometry and OGEO nodes become
        // OrdnanceGeometry, and each is empty when its group is absent.
        var groups = b.SceneNodes();

        // ORDF exists only on the records that carry an ordnance — plain firearms have none.
        Chunk? of = b.First("ORDF");
        // OrdnanceDef.Read is only reached when an ORDF chunk is present, so Ordnance is null
        // otherwise.
        var ordn = of is { } ordf ? OrdnanceDef.Read(d, ordf.PayloadOffset) : null;

        return new GizmoDef(file,
            Bin.CStr(d, o, 16), Bin.U32(d, o + 16), Bin.U32(d, o + 20),
            Bin.U32(d, o + 44), Bin.U32(d, o + 48), Bin.F32(d, o + 52),
            Bin.F32(d, o + 70), Bin.F32(d, o + 74), Bin.F32(d, o + 78), Bin.U32(d, o + 82), Bin.F32(d, o + 86),
            Bin.U32(d, o + 90), Bin.U32(d, o + 94), Bin.F32(d, o + 98),
            Bin.CStr(d, o + 102, 13), Bin.CStr(d, o + 115, 13), Bin.U32(d, o + 128),
            gp,
            groups.Where(t => t.Tag == "GGEO").SelectMany(t => t.Nodes).ToList(),
            ordn,
            groups.Where(t => t.Tag == "OGEO").SelectMany(t => t.Nodes).ToList())
        {
            // Read only when the GDFC payload is long enough to hold them.
            PlateOn = df.PayloadSize >= 148 ? Bin.CStr(d, o + 132, 16) : "",
            PlateOff = df.PayloadSize >= 164 ? Bin.CStr(d, o + 148, 16) : "",
        };
    }
}
