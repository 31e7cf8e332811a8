/*
 * Writes a mission script host's run-time state into a snapshot and reads it back. SaveTable and
 * LoadTable carry only the entities added after the mission build. Save and Load carry the clock,
 * end state, tactics, every entity, objectives, radio, cameras and the co-op roster. Save writes
 * one record per entity and per seat with no count, so Load needs the entity table already
 * restored by LoadTable and the same roster size. AuditFields names each field the snapshot writes
 * and why every other field is left out.
 */
using System.Numerics;
using I76.Sim.Collision;
using I76.Sim.Save;
using I76.Sim.Vehicles;

namespace I76.Sim.Missions;

public sealed partial class ScriptHost
{
    /// <summary>
    /// Puts each field of the host, its co-op group and its seats in one class: saved, structural
    /// (rebuilt by the mission build), derived or transient, with the reason for each unsaved
    /// group.
    /// </summary>
    internal static void AuditFields(SaveAudit a)
    {
        a.For<ScriptHost>()
            .Saved("Entities", "Objectives", "Cb", "View", "Now", "FsmTick", "End", "FrameDelta",
                "_ptable", "_playerDrivenTick", "SkipPolled", "Coop", "_personal")
            .Structural("the mission build's world, player entity and wiring",
                "World", "Player", "Roads", "Combat", "Damage", "BuiltEntities")
            .Structural("the session's skip latch, linked by the session", "SkipKey")
            .Structural("the AI tactics table, read from the install's executable by the mission build", "Tactics")
            .Structural("a network melee's bot rules, set by its game at its start",
                "HoldFire", "HoldWeapon")
            .Derived("each car's entity, from the entities and their removal", "_byVehicle")
            .Transient("the host's hooks", "Logged", "Movie", "CarStarted", "Salvaged")
            .Transient("the cars ordered this frame, cleared at its end", "_ordered");
        a.For<CoopGroup>()
            .Saved("Seats", "LeadMoved", "WasCutscene")
            .Structural("the build's seats and car builder, and the mission's paths the formation keeps off",
                "RespawnDelay", "Build", "Paths", "ExtraEnemies", "BuildEnemy", "RollingStart")
            .Transient("the host's hooks", "Happened", "Spawned");
        a.For<CoopSeat>()
            .Saved("RespawnAt", "Deaths", "Present")
            .Structural("the build's seat", "Index", "Entity", "CarFile");
    }

    internal void SaveTable(SaveWriter w)
    {
        w.Int(BuiltEntities);
        // The count of added entities only; for example, 40 built and 43 now writes 3.
        w.VarU((ulong)(Entities.Count - BuiltEntities));
        for (var i = BuiltEntities; i < Entities.Count; i++)
        {
            var e = Entities[i];
            w.Str(e.Name);
            w.Bytes(e.Id);
            w.U32(e.Type);
            w.U32(e.ObjectFlags);
            // A removed entity's car is written as null, so it is loaded back without a vehicle.
            w.Car(e.Removed ? null : e.Vehicle);
            // 0 stands for no static, and LoadTable skips the lookup for it.
            w.Int(e.Static?.NetId ?? 0);
        }
    }

    internal void LoadTable(SaveReader r)
    {
        var built = r.Int();
        // A snapshot taken from a different mission build, with another built count, is refused.
        if (built != BuiltEntities) throw r.Mismatch($"the mission has {BuiltEntities} entities, the snapshot's {built}");
        if (Entities is not List<Entity> table) throw new InvalidOperationException("the script host's entities cannot be restored");
        // Added entities are dropped before the snapshot's are re-added, so loading twice does not
        // duplicate them.
        table.RemoveRange(BuiltEntities, table.Count - BuiltEntities);
        for (var n = r.Count(); n > 0; n--)
        {
            // Arguments are read left to right, in the order SaveTable wrote them; a null name
            // becomes empty.
            var e = new Entity(r.Str() ?? "", r.Bytes(), r.U32(), r.U32()) { Vehicle = r.Car() };
            var netId = r.Int();
            if (netId != 0) e.Static = r.Refs.ReadStatic(netId);
            table.Add(e);
        }
    }

    internal void Save(SaveWriter w)
    {
        // Load reads these back in this order, field for field.
        w.F32(Now);
        w.Int(FsmTick);
        w.F32(FrameDelta);
        w.Int(_playerDrivenTick);
        w.Int(SkipPolled);
        w.Bool(End is not null);
        if (End is { } end) { w.Bool(end.Success); w.F32(end.At); w.Int(end.FailMessage); }
        Ptable.Save(w);
        foreach (var e in Entities) e.Save(w, Roads?.Pieces);
        w.Ints(Objectives.Flags);
        Cb.Save(w);
        View.Save(w);
        w.VarU((ulong)_personal.Count);
        // Sorting by seat writes the same bytes whatever order the scenes were opened in.
        foreach (var (seat, (camera, started)) in _personal.OrderBy(kv => kv.Key))
        {
            w.Int(seat);
            w.F32(started);
            camera.Save(w);
        }
        w.Bool(Coop is not null);
        if (Coop is { } c)
        {
            w.Bool(c.LeadMoved);
            w.Bool(c.WasCutscene);
            // Seats are written in roster order without a count.
            foreach (var s in c.Seats)
            {
                // The respawn time is nullable and stays null while the seat's car is alive.
                w.NF32(s.RespawnAt);
                w.Int(s.Deaths);
                w.Bool(s.Present);
            }
        }
    }

    internal void Load(SaveReader r)
    {
        Now = r.F32();
        FsmTick = r.Int();
        FrameDelta = r.F32();
        _playerDrivenTick = r.Int();
        SkipPolled = r.Int();
        // Reads the presence flag, then success, time and message, as Save wrote them.
        End = r.Bool() ? (r.Bool(), r.F32(), r.Int()) : null;
        Ptable.Load(r);
        // Ptable is loaded first because each entity's load takes its built bridges.
        foreach (var e in Entities) e.Load(r, Roads?.Pieces, Ptable.BuiltBridges);
        var flags = r.Ints();
        // A snapshot with a different number of objectives is refused rather than partly copied.
        if (flags.Length != Objectives.Flags.Length)
            throw r.Mismatch($"{Objectives.Flags.Length} objectives, the snapshot's {flags.Length}");
        flags.CopyTo(Objectives.Flags, 0);
        Cb.Load(r);
        View.Load(r);
        // Cleared so that a seat with no scene in the snapshot loses any scene it has now.
        _personal.Clear();
        for (var n = r.Count(); n > 0; n--)
        {
            var seat = r.Int();
            var started = r.F32();
            // Each camera is rebuilt with the same ground-height lookup that PersonalCamera gives
            // it.
            var camera = new ScriptCamera((x, z) => World.Ground.BareHeight(x, z)) { Log = Log };
            camera.Load(r);
            _personal[seat] = (camera, started);
        }
        // Solo and co-op snapshots cannot be loaded into each other's games.
        if (r.Bool() != (Coop is not null))
            throw r.Mismatch(Coop is null ? "the snapshot is of a co-op game" : "the snapshot is not of a co-op game");
        if (Coop is { } c)
        {
            c.LeadMoved = r.Bool();
            c.WasCutscene = r.Bool();
            foreach (var s in c.Seats)
            {
                s.RespawnAt = r.NF32();
                s.Deaths = r.Int();
                s.Present = r.Bool();
            }
        }
        // The host indexes only the cars not removed.
        _byVehicle.Clear();
        foreach (var e in Entities)
            if (e.Vehicle is { } v)
            {
                if (!e.Removed) _byVehicle[v] = e;
                else _byVehicle.Remove(v);
            }
    }
}
