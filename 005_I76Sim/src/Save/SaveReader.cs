using System.Numerics;
using System.Text;
using I76.Sim.Collision;
using I76.Sim.Math;
using I76.Sim.Missions;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;
using I76.Formats.Mission;

namespace I76.Sim.Save;

/// <summary>
/// Bytes come back through the reader they were written with, and in the order written, <strong>and</strong> through
/// the same <see cref="SaveRefs"/>. A snapshot is consumed in the order it was made, and a car is read from this
/// point the same way it is written from this point.
/// </summary>
public sealed class SaveReader
{
    /// <summary>
    /// Shared with sub-readers built over the same buffer, so every offset in an error message is
    /// one into the whole snapshot rather than into a section.
    /// </summary>
    private readonly byte[] _b;
    private int _p;
    private readonly int _end;

    /// <summary>The session's read-back. Present for every reader, and empty on a load that has built nothing yet.</summary>
    internal SaveRefs Refs { get; }

    /// <summary>
    /// An end below zero reads to the buffer's end. A start and end mark out a section; reads past
    /// end fail even when the buffer goes on.
    /// </summary>
    internal SaveReader(byte[] b, SaveRefs refs, int start = 0, int end = -1)
    {
        _b = b; _p = start; _end = end < 0 ? b.Length : end; Refs = refs;
    }

    public bool AtEnd => _p >= _end;

    /// <summary>
    /// Rejects a read of k bytes that would run past the section's end, so no read ever reaches
    /// into the next section or off the array.
    /// </summary>
    private void Need(int k)
    {
        if (_p + k > _end)
            throw new SnapshotFormatException($"snapshot truncated at byte {_p}");
    }

    public byte U8()
    {
        Need(1);
        return _b[_p++];
    }

    public bool Bool() => U8() switch
    {
        0 => false,
        1 => true,
        var v => throw new SnapshotFormatException($"bad bool {v} at byte {_p - 1}"),
    };

    /// <summary>
    /// LEB128: seven bits a byte, low group first, high bit set on every byte but the last. Bytes
    /// 0xAC 0x02 give 0x2C | (2 &lt;&lt; 7) = 300.
    /// </summary>
    public ulong VarU()
    {
        ulong v = 0;
        int shift = 0;
        while (true)
        {
            // Ten bytes cover 64 bits (shift 63 on the last). An eleventh byte with its high bit
            // still set fails rather than looping on.
            if (shift > 63)
                throw new SnapshotFormatException($"bad varint at byte {_p}");
            byte b = U8();
            v |= (ulong)(b & 0x7F) << shift;
            if (b < 0x80)
                return v;
            shift += 7;
        }
    }

    public long VarI()
    {
        ulong z = VarU();
        // Zigzag decoding: 0, 1, 2, 3, 4 read back as 0, -1, 1, -2, 2, so small negatives stay
        // short on disk.
        return (long)(z >> 1) ^ -(long)(z & 1);
    }

    /// <summary>
    /// checked: a value saved wider than an int throws OverflowException here instead of wrapping
    /// into a wrong id or index.
    /// </summary>
    public int Int() => checked((int)VarI());
    public uint U32() => checked((uint)VarU());

    /// <summary>
    /// Used before anything is allocated for it, and so checked against a ceiling: a saved count of
    /// 40 000 000 against a 25 kB entry would otherwise grind here, while the entry is being browsed.
    /// </summary>
    public int Count(int max = 1 << 24)
    {
        // Compared as ulong before the cast, so a huge count cannot wrap into a small or negative
        // int.
        ulong n = VarU();
        if (n > (ulong)max)
            throw new SnapshotFormatException($"count {n} out of range at byte {_p}");
        return (int)n;
    }

    public float F32()
    {
        Need(4);
        // Read in the machine's byte order, the same order the writer used.
        float f = BitConverter.UInt32BitsToSingle(BitConverter.ToUInt32(_b, _p));
        _p += 4;
        return f;
    }

    public double F64()
    {
        Need(8);
        double d = BitConverter.UInt64BitsToDouble(BitConverter.ToUInt64(_b, _p));
        _p += 8;
        return d;
    }

    public Vector2 V2() => new(F32(), F32());
    public Vector3 V3() => new(F32(), F32(), F32());
    public Rows Rows() => new(V3(), V3(), V3());
    public Double3 D3() => new(F64(), F64(), F64());

    public string? Str()
    {
        // Tag 0 is null, and tag n+1 gives n bytes, so the empty string (tag 1) stays distinct
        // from null.
        ulong tag = VarU();
        if (tag == 0) return null;
        // checked: a tag beyond int range throws rather than passing a negative length to Need.
        int n = checked((int)(tag - 1));
        Need(n);
        string s = Encoding.UTF8.GetString(_b, _p, n);
        _p += n;
        return s;
    }

    public byte[] Bytes()
    {
        int n = Count();
        Need(n);
        // A copy, so the result outlives the snapshot buffer and writing to it never touches the
        // buffer.
        var r = _b.AsSpan(_p, n).ToArray();
        _p += n;
        return r;
    }

    /// <summary>
    /// The nullable readers share one shape: a Bool presence flag, then the value only when it is
    /// true.
    /// </summary>
    public float? NF32() => Bool() ? F32() : null;
    public int? NInt() => Bool() ? Int() : null;
    public Vector3? NV3() => Bool() ? V3() : null;
    public Rows? NRows() => Bool() ? Rows() : null;

    /// <summary>
    /// A four-letter marker at a section's head. These cost nothing and they are the whole point of this being
    /// hand-written: without an alignment point, one writer field out of step and the reader builds a wreck of a
    /// car and says nothing at all.
    /// </summary>
    public void Tag(string fourcc)
    {
        // Kept before the loop so the message names where the marker started, not where it broke
        // off.
        int at = _p;
        foreach (char c in fourcc)
            if (U8() != (byte)c)
                throw new SnapshotFormatException(
                    $"section {fourcc} expected at byte {at}: the reader has lost step with the writer");
    }

    public int[] Ints()
    {
        int n = Count();
        var r = new int[n];
        for (int i = 0; i < n; i++) r[i] = Int();
        return r;
    }

    /// <summary>Reads a car through the session's identifiers, or null for the ones that had none to begin with.</summary>
    public Vehicle? Car() => Refs.ReadCar(this);
    /// <summary>
    /// Like Car, these resolve through the session's tables and throw on an identifier they do not
    /// hold.
    /// </summary>
    public Entity? Ent() => Refs.ReadEntity(this);
    public object? Obj() => Refs.ReadObject(this);

    /// <summary>
    /// A navigation path: by its index among the mission's paths, by the entity that holds it, or in full where
    /// neither does.
    /// </summary>
    public IReadOnlyList<Vector3>? Path() => Refs.ReadPath(this);

    /// <summary>
    /// A logic error in the caller rather than bad data, and typed apart from <see cref="SnapshotFormatException"/>:
    /// a caller that catches the one must not also swallow a bug.
    /// </summary>
    public SnapshotMismatchException Mismatch(string what) =>
        new("the snapshot does not fit the rebuilt mission: " + what);
}

/// <summary>
/// A save refers to a car, a structure and an entity by an identifier, and never stores one of them: a car by its
/// network id, a structure by its id, and an entity by its index in the script host's list. A navigation path is
/// named by the mission path or the entity that holds it, and a weapon by its car and slot. A reference that does
/// not resolve fails rather than reading a wrong object.
/// </summary>
internal sealed class SaveRefs
{
    /// <summary>
    /// Kind bytes on disk; renumbering them breaks every save made before.
    /// </summary>
    private const byte OBNull = 0, OBCar = 1, OBStatic = 2, OBEntity = 3;

    public readonly Dictionary<int, Vehicle> CarById = new();
    public readonly Dictionary<Entity, int> EntityIndex = new();
    public readonly List<Entity> Entities = new();
    public readonly Dictionary<int, StaticObject> StaticById = new();
    public IReadOnlyList<NavPath> Paths = Array.Empty<NavPath>();

    /// <summary>
    /// An entity listed twice keeps its first index for writing, while both list positions still
    /// read back as that entity.
    /// </summary>
    public void AddEntities(IEnumerable<Entity> es)
    {
        foreach (var e in es)
        {
            EntityIndex.TryAdd(e, Entities.Count);
            Entities.Add(e);
        }
    }

    public void WriteCar(SaveWriter w, Vehicle? v)
    {
        if (v == null)
        {
            // Network id 0 stands for no car, which is why a car with id 0 cannot be written.
            w.Int(0);
            return;
        }
        if (v.NetId == 0 || !CarById.ContainsKey(v.NetId))
            throw new InvalidOperationException(
                $"snapshot: a car outside the session's table ({v.Definition}, id {v.NetId})");
        w.Int(v.NetId);
    }

    public Vehicle? ReadCar(SaveReader r)
    {
        int id = r.Int();
        if (id == 0) return null;
        return CarById.TryGetValue(id, out var v)
            ? v
            : throw new SnapshotFormatException($"snapshot names car {id:x}, which it does not hold");
    }

    public void WriteEntity(SaveWriter w, Entity? e)
    {
        // Entities are indexed from 0, so no entity is written as -1.
        if (e == null) { w.Int(-1); return; }
        w.Int(EntityIndex.TryGetValue(e, out int index)
            ? index
            : throw new InvalidOperationException("snapshot: entity " + e.Name + " is not the script host's"));
    }

    public Entity? ReadEntity(SaveReader r)
    {
        int i = r.Int();
        // Any negative index other than -1 falls through to the range check and fails.
        if (i == -1) return null;
        return i >= 0 && i < Entities.Count
            ? Entities[i]
            : throw new SnapshotFormatException($"snapshot names entity {i} of {Entities.Count}");
    }

    public void WriteObject(SaveWriter w, object? o)
    {
        switch (o)
        {
            case null:
                w.U8(OBNull);
                break;
            case Vehicle v:
                w.U8(OBCar);
                WriteCar(w, v);
                break;
            case StaticObject so:
                w.U8(OBStatic);
                // Written without a check against StaticById, so a structure outside the table
                // fails only on read, in ReadStatic.
                w.Int(so.NetId);
                break;
            case Entity e:
                w.U8(OBEntity);
                WriteEntity(w, e);
                break;
            default:
                throw new InvalidOperationException("snapshot: no id for a " + o.GetType().Name);
        }
    }

    public object? ReadObject(SaveReader r)
    {
        byte t = r.U8();
        return t switch
        {
            OBNull   => null,
            OBCar    => ReadCar(r),
            OBStatic => ReadStatic(r.Int()),
            OBEntity => ReadEntity(r),
            _        => throw new SnapshotFormatException($"bad object reference kind {t}"),
        };
    }

    public StaticObject ReadStatic(int id) => StaticById.TryGetValue(id, out var s)
        ? s
        : throw new SnapshotFormatException($"snapshot names structure {id:x}, which the mission does not have");

    public void WritePath(SaveWriter w, IReadOnlyList<Vector3>? p)
    {
        // Kinds: 0 null, 1 mission path index, 2 an entity's SnapshotPath, 3 its OwnPath, 4 inline
        // points. Found by reference, not content, so an equal copy is written in full.
        if (p == null) { w.U8(0); return; }
        //  The session's own paths and an entity's route are indexed.
        for (int i = 0; i < Paths.Count; i++)
            if (ReferenceEquals(Paths[i].Points, p)) { w.U8(1); w.Int(i); return; }
        // SnapshotPath is tried before OwnPath; an entity whose two paths are the same list is
        // written as kind 2.
        for (int i = 0; i < Entities.Count; i++)
            if (ReferenceEquals(Entities[i].SnapshotPath, p)) { w.U8(2); w.Int(i); return; }
        for (int i = 0; i < Entities.Count; i++)
            if (ReferenceEquals(Entities[i].OwnPath, p)) { w.U8(3); w.Int(i); return; }
        //  Anything else is written out in full.
        w.U8(4);
        // Written without a ceiling, while ReadPath reads it through Count, which refuses more
        // than 2^24 points.
        w.VarU((ulong)p.Count);
        foreach (var v in p) w.V3(v);
    }

    public IReadOnlyList<Vector3>? ReadPath(SaveReader r)
    {
        byte t = r.U8();
        switch (t)
        {
            case 0: return null;
            case 1:
            {
                int i = r.Int();
                return i >= 0 && i < Paths.Count
                    ? Paths[i].Points
                    : throw new SnapshotFormatException($"snapshot names nav path {i} of {Paths.Count}");
            }
            // A null entity gives a null path here, not an error.
            case 2: return ReadEntity(r)?.SnapshotPath;
            case 3: return ReadEntity(r)?.OwnPath;
            case 4:
            {
                int n = r.Count();
                var rest = new List<Vector3>(n);
                for (int i = 0; i < n; i++) rest.Add(r.V3());
                // An inline path reads back as a fresh list, not the list it was written from.
                return rest;
            }
            default:
                throw new SnapshotFormatException($"bad path reference kind {t}");
        }
    }

    /// <summary>
    /// Slot numbers: 0-99 index LoadOrder, 100 up index Handguns, -1 means not held. A load order
    /// of 100 or more would overlap the handgun range.
    /// </summary>
    public static int SlotOf(Armory? a, Weapon w)
    {
        if (a == null) return -1;
        int load = a.LoadOrder.IndexOf(w);
        if (load >= 0) return load;
        for (int i = 0; i < a.Handguns.Length; i++)
            if (ReferenceEquals(a.Handguns[i], w)) return 100 + i;
        return -1;
    }

    public static Weapon? AtSlot(Armory? a, int slot)
    {
        if (a == null) return null;
        if (slot < 100)
            return slot >= 0 && slot < a.LoadOrder.Count ? a.LoadOrder[slot] : null;
        // h is never negative here, since slot is at least 100.
        int h = slot - 100;
        return h < a.Handguns.Length ? a.Handguns[h] : null;
    }

    public void WriteWeapon(SaveWriter w, Vehicle? owner, Weapon weapon)
    {
        // The owner's own slot comes first, so a weapon held by two cars is named on the one
        // passed in.
        if (owner != null && SlotOf(owner.Armory, weapon) is var s and >= 0)
        {
            WriteCar(w, owner);
            w.Int(s);
            return;
        }
        //  Other cars, in a fixed order so that the same session makes byte-identical saves.
        foreach (var v in CarById.Values.OrderBy(v => v.NetId))
        {
            int slot = SlotOf(v.Armory, weapon);
            if (slot >= 0)
            {
                WriteCar(w, v);
                w.Int(slot);
                return;
            }
        }
        //  In no slot of any car: named on its owner by file, tier and hardpoint.
        if (owner != null)
        {
            WriteCar(w, owner);
            // -2 marks the weapon as found by its file, tier and hardpoint id rather than by slot;
            // ReadWeapon matches on all three.
            w.Int(-2);
            w.Str(weapon.Def.File);
            w.U32(weapon.Def.Tier);
            w.U32(weapon.Hardpoint.Id);
            return;
        }
        throw new InvalidOperationException("snapshot: weapon " + weapon.Def.File + " is on no car");
    }

    public Weapon ReadWeapon(SaveReader r)
    {
        var car = ReadCar(r);
        int slot = r.Int();
        if (slot == -2)
        {
            string? file = r.Str();
            uint tier = r.U32(), hp = r.U32();
            // Searches load order then handguns, and the first match wins, so two weapons alike in
            // all three values read back as the first.
            var w = ((IEnumerable<Weapon>?)car?.Armory?.LoadOrder ?? Array.Empty<Weapon>())
                .Concat((IEnumerable<Weapon?>?)car?.Armory?.Handguns ?? Array.Empty<Weapon?>())
                .FirstOrDefault(x => x is not null && x.Def.File == file && x.Def.Tier == tier && x.Hardpoint.Id == hp);
            // A mismatch, not a format error: the bytes are sound but the rebuilt car does not
            // carry the weapon.
            return w ?? throw r.Mismatch($"car {car?.NetId:x} has no {file} on hardpoint {hp}");
        }
        return AtSlot(car?.Armory, slot) ?? throw r.Mismatch($"car {car?.NetId:x} has no weapon in slot {slot}");
    }
}
