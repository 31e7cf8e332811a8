/*
 * Builds and runs a car's arsenal. Armory.Create reads each mounted gizmo, places it on its
 * hardpoint through Mount and MuzzleOn, keeps the read order in LoadOrder and sorts Weapons from
 * it. Weapon holds one gun's live state: aim, hit points, ammunition, the wait before its next
 * shot, and its trigger. The muzzle pose is derived from the aim on each read rather than stored.
 * Selected and Group are indices into the sorted Weapons list, so Sort must run before Select or
 * PlayerTriggers use them. Combat reads each Trigger once a tick and clears it, so PlayerTriggers
 * has to set triggers again every tick.
 */
using I76.Formats.Assembly;
using I76.Formats.Bwd2;
using I76.Formats.Vfs;
using I76.Sim.Math;
using System.Numerics;

namespace I76.Sim.Weapons;

/// <summary>
/// One mounted gun. Combat fires it while Trigger is set, Hp is above zero and WaitA has run out,
/// and spends Ammo unless ammunition is unlimited.
/// </summary>
public sealed class Weapon
{
    /// <summary>
    /// Aim angles in radians.
    /// </summary>
    public float AimYaw;

    /// <summary>
    /// Aim angles in radians.
    /// </summary>
    public float AimPitch;

    /// <summary>
    /// Render-only gun pitch in radians.
    /// </summary>
    public float GunPitch;

    /// <summary>
    /// Render-only gun pitch in radians.
    /// </summary>
    public float GunPitchWant;

    /// <summary>
    /// Hp, MaxHp, Damage and Ammo are copied from the gizmo's definition when the gun is mounted.
    /// </summary>
    public int Hp;
    public int MaxHp;
    public int Damage;
    public int Ammo;

    /// <summary>
    /// Seconds until the gun may fire again. Combat counts it down to zero and resets it after a
    /// shot: a rate of 4 gives 0.25 s, and a gun with no rate waits its delay, at least 0.05 s.
    /// </summary>
    public float WaitA;

    public float WaitB;

    public int BurstLeft;

    /// <summary>
    /// Set by PlayerTriggers and reset to false by Combat after each tick, so it must be set again
    /// on every tick the gun should keep firing.
    /// </summary>
    public bool Trigger;

    /// <summary>
    /// Last tick's fire state; Combat clicks an empty gun only when this was false.
    /// </summary>
    public bool WasFiring;

    public float LockTime;

    public bool OnTarget;

    public required GizmoDef Def { get; init; }
    public required Hardpoint Hardpoint { get; init; }

    /// <summary>
    /// Style 3 is the turret case for MuzzlePos and MuzzleRot; Mount sets it from StyleOn.
    /// </summary>
    public uint Style { get; init; }

    /// <summary>Mount classification of the weapon.</summary>
    public int MountKind { get; init; }

    /// <summary>
    /// A turret with a pivot swings its rest muzzle about the pivot: the pivot-to-muzzle offset is
    /// taken into the base frame, then out through the aimed rotation. At zero yaw and pitch the
    /// aimed rotation is BaseRot, so the result is RestMuzzle.
    /// </summary>
    public Vector3 MuzzlePos
    {
        get =>
            Style == 3 && TurretPivot is { } pivot
                ? pivot + MuzzleRot.ToWorld(BaseRot.ToLocal(RestMuzzle - pivot))
                : RestMuzzle;
        // An initializer value is stored as the rest position; the getter derives the current
        // position from it.
        init => RestMuzzle = value;
    }

    public Vector3 RestMuzzle { get; private init; }

    public Rows BaseRot { get; init; }

    public Vector3? TurretPivot { get; init; }

    /// <summary>
    /// A turret aims by yaw then pitch on top of BaseRot; a fixed gun tilts only by GunPitch, and
    /// uses BaseRot unchanged at zero.
    /// </summary>
    public Rows MuzzleRot => Style == 3
        ? TurretRot(AimYaw, AimPitch)
        : GunPitch == 0 ? BaseRot : Rows.Concat(Rows.AboutX(-GunPitch), BaseRot);

    public Rows TurretRot(float yaw, float pitch) =>
        Rows.Concat(Rows.AboutX(-pitch), Rows.Concat(Rows.AboutY(yaw), BaseRot));

    /// <summary>
    /// With MaxHp of 0 the ratio is 0, so Select, Cycle and LinkGroup treat the gun as destroyed.
    /// </summary>
    public float HpRatio => MaxHp > 0 ? (float)Hp / MaxHp : 0f;
}

/// <summary>
/// Selected is -1 when nothing is selected. Group holds the indices linked to the selection, never
/// the selection itself. The two Handguns slots are the right and left sidearms, kept outside
/// Weapons.
/// </summary>
public sealed class Armory
{
    public List<Weapon> Weapons { get; } = [];
    public List<Weapon> LoadOrder { get; } = [];
    public int Selected = -1;
    public bool Link;
    public List<int> Group { get; } = [];
    public Weapon?[] Handguns { get; } = new Weapon?[2];
    /// <summary>
    /// Carries the link state over from a previous armory, and its selection and group only when
    /// both hold the same weapons on the same hardpoints in the same order.
    /// </summary>
    public void InheritLinks(Armory? old)
    {
        if (old is null || old == this)
        {
            return;
        }

        // Link is copied even when the layout differs and the selection is not.
        Link = old.Link;
        if (!Link || old.Weapons.Count != Weapons.Count)
        {
            return;
        }

        for (var i = 0; i < Weapons.Count; i++)
        {
            if (old.Weapons[i].Hardpoint.Id != Weapons[i].Hardpoint.Id ||
                old.Weapons[i].Def.Name != Weapons[i].Def.Name)
            {
                return;
            }
        }

        // The old selection must still be a valid index here; group indices out of range are
        // dropped.
        if (old.Selected < 0 || old.Selected >= Weapons.Count)
        {
            return;
        }

        Selected = old.Selected;
        Group.Clear();
        foreach (var i in old.Group)
        {
            if (i >= 0 && i < Weapons.Count)
            {
                Group.Add(i);
            }
        }
    }

    public float WeaponMass => Weapons.Sum(w => w.Def.Mass);

    /// <summary>
    /// Definition of one sidearm on the given channel.
    /// </summary>
    public static GizmoDef HandgunDef(int channel) => new(
        "handgn",
        ".45 Handgun",
        1,
        (uint)channel,
        1,
        45,
        0f,
        2.5f,
        0f,
        3f,
        1,
        120f,
        18,
        0x0FFFFFFF,
        0.2f,
        "",
        "h45ch.wav",
        0,
        [],
        [],
        new OrdnanceDef(18, 120f, 0f, 4, 240,
            ["xbulg1.xdf", "xbulc1.xdf", "xbulb1.xdf", ""],
            ["wmgr2.wav", "wmgr1.wav", "hssr1.wav", "hssr2.wav"]),
        [])
    {
        PlateOn = "3sp_empty_on",
        PlateOff = "3sp_empty_off",
    };

    /// <summary>
    /// Mount the two sidearms on the GRPF / GLPF nodes of the vehicle's geometry,
    /// falling back to fixed poses when a node is missing.
    /// </summary>
    public void AddHandguns(Bwd2File vdf, bool right, bool left)
    {
        // Flattens the nodes of every VGEO scene into one list to search.
        var nodes = vdf.SceneNodes()
            .Where(t => t.Item1 == "VGEO")
            .SelectMany(t => t.Item2)
            .ToList();
        for (var slot = 1; slot <= 2; slot++)
        {
            if (slot == 1 ? !right : !left)
            {
                continue;
            }

            var code = slot == 1 ? "GRPF" : "GLPF";
            // Chars 4 to 7 of a node name hold the slot code. A name with '5' at char 2 is
            // preferred; any matching name is the fallback.
            var node = nodes.FirstOrDefault(n => n.Name.Length >= 8 && n.Name[2] == '5' &&
                                                 n.Name.AsSpan(4, 4).Equals(code, StringComparison.OrdinalIgnoreCase))
                       ?? nodes.FirstOrDefault(n => n.Name.Length >= 8 && n.Name.AsSpan(4, 4).Equals(code, StringComparison.OrdinalIgnoreCase));
            Vector3 p;
            Rows r;
            if (node is not null)
            {
                var a = Affine.From(node.Transform);
                p = a.T;
                r = RowsOf(a);
            }
            else
            {
                // Without a node the right gun sits at +X, yawed 88°, and the left at -X, yawed
                // -111°, both pitched 5°.
                p = slot == 1 ? new Vector3(0.41f, 1.14f, 0.05f) : new Vector3(-0.81f, 1.16f, -0.12f);
                r = Rows.Concat(Rows.AboutX(5f * (MathF.PI / 180f)),
                    Rows.AboutY(slot == 1 ? 88f * (MathF.PI / 180f) : -111f * (MathF.PI / 180f)));
            }

            var def = HandgunDef(slot);
            // Hardpoint ids 6 and 5 are above 4, so Sort would leave them out; Combat fires the
            // sidearms after the sorted weapons.
            var hp = new Hardpoint("handgn", (uint)(slot == 1 ? 6 : 5), 0, 0,
                node?.Transform ?? new Transform(
                    [1, 0, 0, 0, 1, 0, 0, 0, 1],
                    [p.X, p.Y, p.Z]));
            Handguns[slot - 1] = new Weapon
            {
                Def = def,
                Hardpoint = hp,
                MountKind = slot == 1 ? 8 : 16,
                MuzzlePos = p,
                BaseRot = r,
                Hp = (int)def.HitPoints,
                MaxHp = (int)def.HitPoints,
                Damage = (int)def.Damage,
                Ammo = (int)def.Ammo,
            };
        }
    }

    /// <summary>
    /// Lower keys sort first; style 2 facing 1 gives 1, and any pair not listed gives 9, after all
    /// others.
    /// </summary>
    public static int SortKey(uint style, uint facing) => style switch
    {
        2 when facing == 1 => 1,
        5 when facing == 1 => 1,
        1 when facing == 1 => 2,
        3 when facing == 1 => 2,
        2 when facing == 2 => 3,
        5 when facing == 2 => 3,
        4 when facing == 2 => 4,
        _ => 9,
    };

    /// <summary>
    /// The hardpoint transform, composed with the gun's own gunpoint for this style when it has
    /// one.
    /// </summary>
    public static Affine MuzzleOn(GizmoDef g, Hardpoint hp, uint style)
    {
        var a = Affine.From(hp.Transform);
        var gp = g.GunPoint(style);
        return gp is null ? a : a.Compose(Affine.From(MirroredGunPoint(gp, hp, style)));
    }

    /// <summary>
    /// Negate part of the gunpoint rotation on style-2 mounts whose hardpoint sits
    /// on the side opposite its facing.
    /// </summary>
    static Transform MirroredGunPoint(Transform gp, Hardpoint hp, uint style)
    {
        var armX = hp.Transform.Translation[0];
        // Only style 2 is mirrored: facing 1 with the arm at negative X, or facing 2 at positive
        // X.
        if (style != 2 || !(hp.Facing == 1 && armX < 0 || hp.Facing == 2 && armX > 0))
        {
            return gp;
        }

        var r = (float[])gp.Rotation.Clone();
        // Entries 0, 1, 2, 3, 6 and 7 of the rotation are negated; entries 4, 5 and 8 are kept.
        foreach (var i in new[] { 0, 1, 2, 3, 6, 7 })
        {
            r[i] = -r[i];
        }

        return gp with { Rotation = r };
    }

    /// <summary>
    /// Each row is a column of the stored matrix, so the rows are its transpose.
    /// </summary>
    static Rows RowsOf(Affine a) => new(
        new Vector3(a.R[0], a.R[3], a.R[6]),
        new Vector3(a.R[1], a.R[4], a.R[7]),
        new Vector3(a.R[2], a.R[5], a.R[8]));

    public static Weapon Mount(GizmoDef g, Hardpoint hp)
    {
        var style = g.StyleOn(hp);
        var hardpoint = Affine.From(hp.Transform);
        var muzzle = MuzzleOn(g, hp, style);
        var muzzleRot = RowsOf(muzzle);
        Vector3? pivot = style == 3 && g.TurretGun() is { } tg ? hardpoint.Apply(tg) : null;
        // Turrets are kind 4; style 6 is 8 on facing 3, else 16. Other guns are 2 when they point
        // toward -Z and 1 otherwise. LinkGroup links only guns of equal kind.
        var mountKind = style switch
        {
            3 => 4,
            6 => hp.Facing == 3 ? 8 : 16,
            _ => muzzleRot.Forward.Z < 0 ? 2 : 1,
        };

        return new Weapon
        {
            Def = g,
            Hardpoint = hp,
            Style = style,
            MountKind = mountKind,
            MuzzlePos = muzzle.T,
            BaseRot = muzzleRot,
            TurretPivot = pivot,
            Hp = (int)g.HitPoints,
            MaxHp = (int)g.HitPoints,
            Damage = (int)g.Damage,
            Ammo = (int)g.Ammo,
        };
    }

    /// <summary>
    /// Rebuilds Weapons from LoadOrder, so the sorted order does not depend on an earlier sort.
    /// </summary>
    public void Sort()
    {
        var move = LoadOrder
            // Slots 5+ are the body sidearms and are not part of the sorted arsenal.
            .Where(w => w.Hardpoint.Id <= 4)
            .OrderBy(w => SortKey(w.Style, w.Hardpoint.Facing))
            .ThenBy(w => w.Hardpoint.Id)
            .ToList();
        Weapons.Clear();
        Weapons.AddRange(move);
    }

    public static Armory Create(AssetVfs vfs, Bwd2File vcf, Bwd2File vdf)
    {
        var a = new Armory();
        var hps = Hardpoint.Read(vdf);
        // A mount with no matching hardpoint, no readable file or no parsable gizmo is skipped
        // without error.
        foreach (var m in vcf.WeaponMounts().Where(w => !w.Empty))
        {
            var hp = hps.FirstOrDefault(h => h.Id == m.Slot);
            if (hp is null)
            {
                continue;
            }

            var raw = vfs.TryRead(m.Gizmo);
            if (raw is null)
            {
                continue;
            }

            var g = GizmoDef.Read(m.Gizmo, raw);
            if (g is not null)
            {
                a.Weapons.Add(Mount(g, hp));
            }
        }

        a.LoadOrder.AddRange(a.Weapons);
        a.Sort();
        // An empty armory keeps Selected at -1.
        if (a.Weapons.Count > 0)
        {
            a.Selected = 0;
        }

        return a;
    }

    /// <summary>
    /// Handle the cycle and link keys. Returns one for a changed selection plus the
    /// number of weapons linked or unlinked.
    /// </summary>
    public int Select(bool cycleKey, bool linkKey, out bool selectionChanged, bool cyclePrevKey = false)
    {
        // With Link on, a successful cycle that links two others returns 1 + 2 = 3.
        selectionChanged = false;
        // Cycle/link only look at the first five weapons.
        const int CycleCap = 5;
        // When none of the first five guns has hit points left, nothing changes and 0 is returned.
        if (!Weapons.Take(CycleCap).Any(w => w.HpRatio > 0))
        {
            return 0;
        }

        var linked = 0;

        // A destroyed selection forces a cycle to the next live gun.
        if (Selected >= 0 && Selected < Weapons.Count && Weapons[Selected].HpRatio == 0)
        {
            cycleKey = true;
        }

        if (cycleKey && Cycle())
        {
            selectionChanged = true;
            linked++;
        }
        else if (cyclePrevKey && CyclePrev())
        {
            selectionChanged = true;
            linked++;
        }

        if (linkKey)
        {
            Link = !Link;
        }

        // LinkGroup adds nothing while a group exists, so after a cycle has cleared the group it
        // builds a new one. Unlink returns how many were dropped.
        linked += Link ? LinkGroup() : Unlink();
        return linked;
    }

    /// <summary>
    /// Walks forward with wrap-around, skipping linked and destroyed guns: with four guns and
    /// Selected 3 it tries 0, 1 and then 2. Clearing Group lets the next link rebuild it around the
    /// new selection.
    /// </summary>
    public bool Cycle()
    {
        if (Selected < 0 || Selected >= Weapons.Count)
        {
            return false;
        }

        for (var k = 1; k < Weapons.Count; k++)
        {
            var i = (Selected + k) % Weapons.Count;
            if (Group.Contains(i) || Weapons[i].HpRatio <= 0)
            {
                continue;
            }

            Selected = i;
            Group.Clear();
            return true;
        }

        return false;
    }

    public bool CyclePrev()
    {
        if (Selected < 0 || Selected >= Weapons.Count)
        {
            return false;
        }

        for (var k = 1; k < Weapons.Count; k++)
        {
            // Steps backward with wrap: with four guns, Selected 0 and k = 1, it gives 3.
            var i = (Selected + Weapons.Count - k) % Weapons.Count;
            if (Group.Contains(i) || Weapons[i].HpRatio <= 0)
            {
                continue;
            }

            // While linked, the selection moves to the earliest live gun of the same mount kind
            // and class. Class 3 or 4 guns of tier 4 are neither moved nor chosen.
            if (Link)
            {
                var w = Weapons[i];
                if (w.Def.Class is not (3 or 4) || w.Def.Tier != 4)
                {
                    for (var n = 0; n < Weapons.Count; n++)
                    {
                        var x = Weapons[n];
                        if (x.MountKind == w.MountKind && x.Def.Class == w.Def.Class && x.HpRatio > 0 &&
                            (x.Def.Class is not (3 or 4) || x.Def.Tier != 4))
                        {
                            i = n;
                            break;
                        }
                    }
                }
            }

            Selected = i;
            Group.Clear();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Gathers every other live gun of the selection's mount kind and class, except class 3 or 4 at
    /// tier 4; it returns the group's size.
    /// </summary>
    int LinkGroup()
    {
        if (Selected < 0 || Selected >= Weapons.Count)
        {
            return 0;
        }

        if (Group.Count > 0)
        {
            return 0;
        }

        var sel = Weapons[Selected];
        for (var k = 1; k < Weapons.Count; k++)
        {
            var i = (Selected + k) % Weapons.Count;
            var w = Weapons[i];
            if (w.MountKind != sel.MountKind || w.Def.Class != sel.Def.Class || w.HpRatio <= 0)
            {
                continue;
            }

            if (w.Def.Class is 3 or 4 && w.Def.Tier == 4)
            {
                continue;
            }

            Group.Add(i);
        }

        return Group.Count;
    }

    int Unlink()
    {
        if (Selected < 0 || Selected >= Weapons.Count)
        {
            return 0;
        }

        var n = Group.Count;
        Group.Clear();
        return n;
    }

    /// <summary>
    /// Set the triggers of the first five weapons from the fire button (selected and
    /// linked weapons) or each weapon's own key. Returns the indices of destroyed
    /// weapons that were asked to fire.
    /// </summary>
    public List<int> PlayerTriggers(bool fire, IReadOnlyList<bool> keys)
    {
        // Only the first five guns are set: each fires when the fire button is down and it is
        // selected or linked, or when its own key is down. A destroyed gun asked to fire is
        // reported and left untriggered.
        var destroyed = new List<int>();
        for (var i = 0; i < Weapons.Count && i < 5; i++)
        {
            var w = Weapons[i];
            if (((i == Selected || Group.Contains(i)) && fire) ||
                (i < keys.Count && keys[i]))
            {
                if (w.Hp <= 0)
                {
                    w.Trigger = false;
                    destroyed.Add(i);
                    continue;
                }

                w.Trigger = true;
            }
            else
            {
                w.Trigger = false;
            }
        }

        return destroyed;
    }
}
