using System;

namespace I76.Net;

/// <summary>One car (player vehicle or AI/NPC) on the host, for the join-sync snapshot. Names are direct
/// port NAMS strings; VCF/paint are the live per-car images — the joiner rebuilds each car with the
/// ORIGINAL vehicle structure replayed and exactly these bytes, so customization and mechanical damage
/// both arrive as-is. Paint may be absent (a car colored only via structure-paint commands).</summary>
public sealed record CarInfo(int Serial, string Def, sbyte Owner, byte Team, string Name,
    byte[]? Vcf = null, byte[]? Paint = null)
{
    public void Write(NetWriter w)
    {
        w.VarU((uint)Serial); w.Str(Def); w.I8(Owner); w.U8(Team); w.Str(Name);
        w.BlobU16(Vcf ?? []); w.BlobU16(Paint ?? []);
    }

    public static CarInfo Read(ref NetReader r)
    {
        uint serial = r.VarU();
        string def = r.Str();
        sbyte owner = r.I8();
        byte team = r.U8();
        string name = r.Str();
        // An empty blob is written for a null image, so length zero maps back to null and a round
        // trip keeps Vcf absent.
        byte[]? vcf = r.BlobU16(); vcf = vcf is { Length: > 0 } ? vcf : null;
        byte[]? paint = r.BlobU16(); paint = paint is { Length: > 0 } ? paint : null;
        return new CarInfo((int)serial, def, owner, team, name, vcf, paint);
    }
}

/// <summary>One occupied non-vehicle cockpit slot (driver/gunner), for join-sync: its serial and the
/// host-authoritative WHOLE mask bytes.</summary>
public sealed record StructureState(int Serial, byte[] Mask)
{
    public void Write(NetWriter w)
    {
        w.VarU((uint)Serial);
        w.VarU((uint)Mask.Length);
        w.Bytes(Mask);
    }

    public static StructureState Read(ref NetReader r)
    {
        uint serial = r.VarU();
        // Caps the mask length at 4096 before reading the bytes.
        int n = JoinAccept.Count(ref r, 4096);
        return new StructureState((int)serial, r.Bytes(n).ToArray());
    }

    /// <summary>
    /// Compares mask contents rather than array references, so two records read from separate
    /// messages with identical bytes count as equal.
    /// </summary>
    public bool Equals(StructureState? o) =>
        o is not null && Serial == o.Serial && Mask.AsSpan().SequenceEqual(o.Mask);

    /// <summary>
    /// Hashes on Serial alone, which stays consistent with Equals because equal records always
    /// share a serial; records differing only in mask bytes fall in the same bucket.
    /// </summary>
    public override int GetHashCode() => Serial;
}
