using System;
using System.Collections.Generic;
using System.Numerics;
using I76.Sim.Collision;
using I76.Sim.Save;
using I76.Sim.Terrain;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;

namespace I76.Sim.Damage
{
    /// <summary>The damage flow: packets onto vehicles, helicopters, emplacements and static
    /// objects. <see cref="Rand"/> is the world's generator. The <see cref="Events"/> are
    /// things the outside world can count or draw.</summary>
    public sealed partial class DamageModel : IDamageSink, IStepDamage, IHeliDamage
    {
        /// <summary>The unlimited-damage cheats. They act on the player's vehicle only and are
        /// ignored under NetSession.</summary>
        public bool UnlimitedArmour { get; set; }
        public bool UnlimitedChassis { get; set; }

        /// <summary>The co-op damage factor for humans: 1 in single-player and on AI vehicles.</summary>
        public float CoopDamageFactor { get; set; } = 1f;

        /// <summary>The factor for damage a human takes in co-op: <see cref="CoopDamageFactor"/>.
        /// It is 1 otherwise.</summary>
        private float IncomingFactor(Vehicle v) => (CoopDamageFactor == 1f || !World.Coop || !World.IsHuman(v)) ? 1f : CoopDamageFactor;

        /// <summary>A packet with every channel scaled, keeping the flags/kind the slots read.
        /// With <paramref name="carry"/>, each channel's truncated remainder carries into the
        /// next hit.</summary>
        internal static DamagePacket Scaled(DamagePacket p, float f, float[] carry)
        {
            // The copy keeps attacker, mask, flags and kind, so the slots branch on the scaled
            // packet exactly as on the original.
            var s = new DamagePacket { Attacker = p.Attacker, Mask = p.Mask, Flags = p.Flags, Kind = p.Kind };
            for (int i = 0; i < 4; ++i)
            {
                // Zero channels skip the carry, so a channel that is not hit never banks or spends
                // a remainder.
                if (carry != null && p.Ch[i] != 0)
                {
                    // Example: channel 7 at factor 0.5 with carry 0 gives 3.5, so 3 is dealt and
                    // 0.5 is kept; the next equal hit gives 4.0, so 4 is dealt and 0 is kept.
                    float a = p.Ch[i] * f + carry[i];
                    s.Ch[i] = (int)a;
                    carry[i] = a - s.Ch[i];
                }
                else { s.Ch[i] = (int)(p.Ch[i] * f); }
            }
            return s;
        }

        /// <summary>The cheat bypass passed to VehicleDamage.ArmourStep. It applies to the
        /// player only and is suppressed under NetSession.</summary>
        private int ArmourStep(VehicleDamage d, int zone, DamagePacket p)
        {
            // The cheats need both a player vehicle and no NetSession, so AI vehicles and
            // networked play always take full armour and chassis damage.
            bool live = d.IsPlayer && !Combat.NetSession;
            return d.ArmourStep(zone, p, live && UnlimitedArmour, live && UnlimitedChassis);
        }

        public SimWorld World { get; }
        /// <summary>The combat host, for the explosions and the NetSession test.</summary>
        public Combat Combat { get; }
        /// <summary>The per-world generator (see SimWorld.Rand).</summary>
        private Rng.CrtRand Rand => World.Rand;

        /// <summary>What happened, for whoever counts or draws it.</summary>
        public List<DamageEvent> Events { get; } = new List<DamageEvent>();

        /// <summary>A recorded hit: victim, attacker, kind and mask.</summary>
        public event Action<Vehicle, Vehicle, DamageKind, int> Recorded;
        /// <summary>A vehicle was killed, alongside its VehicleKilled event.</summary>
        public event Action<Vehicle> Killed;
        /// <summary>The chassis is left salvageable.</summary>
        public event Action<Vehicle> Salvageable;
        /// <summary>A vehicle died, with what killed it (null when nothing did).</summary>
        public event Action<Vehicle, object> KilledBy;
        /// <summary>The victim and packet of a hit, before the vehicle takes it.</summary>
        public event Action<Vehicle, DamagePacket> Damaging;

        /// <summary>A vehicle's mass; 0 for anything else.</summary>
        public static float MassOf(object o) => o is Vehicle v ? v.P.Mass : 0f;

        public DamageModel(SimWorld world, Combat combat)
        {
            World = world;
            Combat = combat;
            // The constructor registers this instance as the damage sink of combat, the step,
            // helicopters and car contacts, so building a second model replaces the first
            // everywhere.
            combat.Damage = this;
            world.Step.Damage = this;
            world.HeliDamage = this;
            world.CarContact = CarContact;
        }

        /// <summary>The dead reading.</summary>
        public static bool IsDead(Vehicle v) => (v.Flags & VehicleFlags.Dead) != 0;

        /// <summary>The kick directions a dying chassis spins about.</summary>
        private static readonly Vector3[] KickTable =
        {
            new(1, 0, 0), new(0, 1, 0), new(-1, 0, 0), new(0, -1, 0),
            new(0, 0, 1), new(0, 0, -1),
        };

        /// <summary>Vehicle-on-vehicle impact scale.</summary>
        internal static readonly float KVehicle = 0.000120605724f;
        /// <summary>Impact scale for terrain, landings and static objects.</summary>
        internal static readonly float KOther = 1f / 137216f;

        public void Apply(object victim, DamagePacket p, Vector3 hitLocal) => Apply(victim, p, hitLocal, -1);

        /// <summary>The entry with a node, for static objects.</summary>
        public void Apply(object victim, DamagePacket p, Vector3 hitLocal, int node)
        {
            switch (victim)
            {
                case Vehicle v:
                    VehicleSlot(v, p, hitLocal);
                    if (p.Attacker is Vehicle atk && atk != v) Record(v, atk, p.Kind, p.Mask);
                    break;
                case StaticObject { Vehicle: { } em }:
                    EmplacementSlot(em, p);
                    if (p.Attacker is Vehicle emk && emk != em) Record(em, emk, p.Kind, p.Mask);
                    break;
                case StaticObject o: StaticSlot(o, node, p); break;
            }
        }

        /// <summary>Raises <see cref="Recorded"/>.</summary>
        private void Record(Vehicle victim, Vehicle attacker, DamageKind kind, int mask)
            => Recorded?.Invoke(victim, attacker, kind, mask);

        /// <summary>A packet on a vehicle: helicopter, emplacement or car.</summary>
        public void VehicleSlot(Vehicle v, DamagePacket? p, Vector3 hitLocal)
        {
            // damage a human takes in co-op is scaled first
            if (p != null)
            {
                float k = IncomingFactor(v);
                // The carry array belongs to the vehicle's health, so fractions survive between
                // hits; a vehicle without health scales with plain truncation.
                if (k != 1f) p = Scaled(p, k, v.Health?.CoopCarry);
            }
            // the script hook, which fires before the dead test and the kind branch
            if (p != null) Damaging?.Invoke(v, p);

            // the kind branch — heli, emplacement, vehicle
            if (v.Heli is { } h) { HeliSlot(v, h, p); return; }
            // An emplacement with a null packet returns here, so the no-attacker kill path in
            // Destroy never reaches emplacements through this slot.
            if (v.Emplacement != null) { if (p != null) EmplacementSlot(v, p); return; }
            var d = v.Health;
            if (d == null) return;

            bool dead = IsDead(v);
            // A packet on an already dead car does nothing, so a wreck is never killed twice or
            // made to fire its death branch again.
            if (p != null && dead) return;
            if (p != null && !dead)
            {
                var (zone, sound) = VehicleDamage.Zones(hitLocal);
                // Flag 1 replaces the packet with 5 points on channel 0 while health is above 33
                // percent, and this happens before the armour step reads it.
                if ((p.Flags & 1) != 0 && d.HealthPercent() > 33f) { p.Mask = 1; p.Ch[0] = 5; }
                // Flag 16 skips the armour step and sends the packet's remaining amount straight
                // to the components.
                int sh = (p.Flags & 16) != 0 ? VehicleDamage.Remaining(p) : ArmourStep(d, zone, p);
                bool killed = false, fatalChassis = false;
                // The loop runs until the spill-over is used up or a kill happens; a kill stops
                // it, so later components are spared.
                while (sh != 0 && !killed)
                {
                    sh = d.ComponentLoop(sound, p, true, d.HealthPercent(), Rand, out int slot, out killed,
                        out fatalChassis, Combat.NitroRules);
                    // Only the six wheel slots can blow, and only at 25 percent or less of their
                    // hp; BlowOut returning false keeps a tyre from being reported twice.
                    if (slot is >= 0 and < 6 && d.Slots[slot] is WheelPart { Ratio: <= .25f } t && t.BlowOut())
                        Events.Add(new TyreBlown(v, slot));
                }
                // A fatal chassis hit adds DestroyedChassis, which sends the kill to the salvage
                // branch below instead of Die.
                if (killed) v.Flags |= fatalChassis ? VehicleFlags.Dead | VehicleFlags.DestroyedChassis : VehicleFlags.Dead;

                if (!dead) Events.Add(new ZoneDamaged(v, zone, d.ZoneLevel(zone)));
                // KilledBy fires only on the transition from alive to dead within this call.
                if (!dead && IsDead(v)) KilledBy?.Invoke(v, p.Attacker);
            }

            // the killed branch; a destroyed chassis starts its timer and stays salvageable
            if (!IsDead(v) || (dead && p != null)) return;
            if ((v.Flags & VehicleFlags.DestroyedChassis) == 0) Die(v, true);
            else
            {
                // Ten is the death timer; Update makes Timer count it down, and Death is the latch
                // Timer turns into a wreck for non-humans.
                v.Timer = 10; v.Flags |= VehicleFlags.Update | VehicleFlags.Death;
                Events.Add(new VehicleKilled(v, true));
                Killed?.Invoke(v);
                Salvageable?.Invoke(v);
            }
        }

        /// <summary>A random fraction in [0, 1] from the world's generator.</summary>
        private float U() => Rand.Next() * 3.051851e-05f;

        /// <summary>The dead-chassis branch. With <paramref name="init"/>: start the death timer,
        /// zero the controls, explode, kick the body into the air, blow the tyres, wreck an NPC's
        /// parts and leave it salvageable. Then a random pick over sixteen:
        /// <list type="bullet">
        /// <item>0 — fling one of the first five parts;</item>
        /// <item>1 — fling one of the weapon slots 10..15;</item>
        /// <item>4–5 — one piece of debris;</item>
        /// <item>6–7 — a second explosion near the body;</item>
        /// <item>anything else — nothing.</item>
        /// </list></summary>
        public void Die(Vehicle v, bool init)
        {
            // Die draws from the shared generator in a fixed order, so adding or removing any Next
            // call shifts every random result after it.
            var at = v.Pos.ToVector3();
            var d = v.Health;
            if (init)
            {
                v.Timer = 10;
                v.Flags |= VehicleFlags.Update | VehicleFlags.Death;
                v.Flags &= ~VehicleFlags.LotsOfGrip;
                v.Throttle = 0; v.Steer = 0;
                World.Ai.Remove(v);
                Events.Add(new VehicleKilled(v, false));
                Killed?.Invoke(v);
                Combat.Explode("x1_carx1", at, v);
                // U() - -1 lies in [1, 2], so mag is in [2, 4] and twist in [1, 2].
                float mag = (U() - -1f) * 2f, twist = U() - -1f;
                // Only the first four kick directions are reachable, because the cell is masked to
                // 0..3.
                int cell = Rand.Next() & 3;
                v.AngVel = KickTable[cell] * mag;
                // Example: twist 1.5 raises Vel.Y by 9, capped at 20.
                v.Vel.Y = MathF.Min(v.Vel.Y - twist * -6, 20);
                // Speed is recomputed because Vel.Y was just changed.
                v.Speed = v.Vel.Length();
                v.Flags |= VehicleFlags.Airborne;
                if (d != null)
                    for (int i = 0; i < 6; ++i)   // blows the tyres, unconditionally
                        if (d.Slots[i] is WheelPart t && t.BlowOut()) Events.Add(new TyreBlown(v, i));
                // NPC chassis: each remaining slot takes a random [129,256)/256 fraction of its
                // own hp, slot order
                if (d is { IsPlayer: false })
                    for (int i = 0; i < 20; ++i)
                        if (d.Slots[i] is { } p)
                        {
                            // Example: a draw of 0 with hp 200 deals (129 * 200) >> 8 = 100; the
                            // largest draw, 127, deals 256 * 200 >> 8 = 200.
                            int hp = ((Rand.Next() & 127) + 129) * p.Hp >> 8;
                            var pk = new DamagePacket { Mask = 2 };
                            pk.Ch[1] = hp;
                            p.Apply(pk);
                        }
                Salvageable?.Invoke(v);
            }
            // Sixteen equally likely cases: 0 and 1 fling parts, 4 and 5 add debris, 6 and 7
            // explode, and 2, 3 and 8 to 15 do nothing.
            switch (Rand.Next() & 15)
            {
                default: return;
                case 0:                                  // fling one of the first five parts
                    if (d == null) return;
                    // The scan starts at a random slot and wraps around, so the first attached
                    // part at or after the start is flung and at most one goes.
                    int start = Rand.Next() % 5;
                    for (int i = 0; i < 5; ++i)
                    {
                        int z = (start + i) % 5;
                        if (d.Slots[z] is not { Detached: false } p) continue;
                        p.Detached = true;
                        var mount = p is WheelPart w ? w.Wheel.Offset : Vector3.UnitX;
                        var flat = new Vector3(mount.X, 0, mount.Z);
                        // A mount straight above or below the centre has no flat direction, so it
                        // falls back to +X instead of normalizing a zero vector.
                        Vector3 dir = flat.LengthSquared() > 1e-8f ? Vector3.Normalize(flat) : Vector3.UnitX;
                        Events.Add(new PartFlung(v, z, v.Rot.ToWorld(new Vector3(8 * dir.X, 2, 8 * dir.Z))));
                        return;
                    }
                    return;
                case 1:                                  // fling a weapon, slots 10..15
                    if (d == null) return;
                    int first = Rand.Next() % 6;
                    for (int i = 0; i < 6; ++i)
                    {
                        int z = 10 + (first + i) % 6;
                        if (d.Slots[z] is not { Detached: false } p) continue;
                        p.Detached = true;
                        var muzzle = p is WeaponPart w ? w.Weapon.MuzzlePos : Vector3.UnitY;
                        Vector3 dir = muzzle.LengthSquared() > 1e-8f ? Vector3.Normalize(muzzle) : Vector3.UnitY;
                        Events.Add(new PartFlung(v, z, v.Rot.ToWorld(dir * 15)));
                        return;
                    }
                    return;
                case 4: case 5:
                    // The discarded draw keeps the generator sequence in step with the debris
                    // spawn.
                    Rand.Next();
                    Events.Add(new Debris(at, new Vector3(0, 15, 0)));
                    return;
                case 6: case 7:                          // the second explosion
                    break;
                case 2: case 3:
                    return;
            }
            // one explosion scattered about the body by its collider's second extent
            float cy = Combat.Collider(v).Item2;
            // (Next - 32767) >> 1 is roughly in [-16384, 0], so the offsets scatter to one side,
            // scaled by the collider's second extent.
            float ex = at.X - ((Rand.Next() - 32767) >> 1) * cy * -6.103888e-05f;
            float ey = at.Y - ((Rand.Next() - 32767) >> 1) * cy * -1.5259255e-05f;
            float ez = at.Z - ((Rand.Next() - 32767) >> 1) * cy * -6.103888e-05f;
            Combat.Explode("x1_cars1", new Vector3(ex, ey, ez), v);
        }

        /// <summary>A fall kills the vehicle as <see cref="Destroy(Vehicle)"/> does.</summary>
        public void FallKill(Vehicle v) => Destroy(v);

        /// <summary>Kills a vehicle outright with no attacker: a helicopter is shot down, an
        /// emplacement is left alone, anything else dies through the vehicle slot.</summary>
        public void Destroy(Vehicle v)
        {
            // Dead or disabled vehicles are skipped, so a helicopter that was already shot down is
            // not exploded again.
            if ((v.Flags & (VehicleFlags.Dead | VehicleFlags.Disabled)) != 0) return;
            if (v.IsHeli) { ShootDown(v); if (IsDead(v)) KilledBy?.Invoke(v, null); }
            else if (v.IsEmplacement) return;
            else { v.Flags |= VehicleFlags.Dead; VehicleSlot(v, null, Vector3.Zero); KilledBy?.Invoke(v, null); }
        }

        /// <summary>Flattens the tyre in <paramref name="slot"/> and blows it out.</summary>
        public void FlattenTyre(Vehicle v, int slot)
        {
            if (v.Health?.Slots[slot] is not WheelPart w) return;
            // With hp 0 and max 80 the ratio is 0, below the blow-out threshold.
            w.Hp = 0; w.Max = 80;
            if (w.BlowOut()) Events.Add(new TyreBlown(v, slot));
        }

        /// <summary>A caltrop under the wheel nearest to <paramref name="at"/>. Ownerless, so
        /// nothing records; ties go to the earlier wheel.</summary>
        public void CaltropTyreHit(Vehicle v, Vector3 at)
        {
            // Only object class 1 ground cars with health are considered.
            if (v.ObjectClass != 1 || v.IsHeli || v.IsEmplacement || v.Health is not { } d) return;
            WheelPart best = null; int bestZ = -1; float bd = float.MaxValue;
            for (int z = 0; z < 6; z++)
                if (d.Slots[z] is WheelPart w)
                {
                    // the wheel's contact point: its mount in world space, dropped by its rest length
                    var c = v.Pos.ToVector3() + v.Rot.ToWorld(w.Wheel.Mount) - new Vector3(0, w.Wheel.Rest, 0);
                    float dd = (at - c).LengthSquared();
                    if (dd < bd) { bd = dd; best = w; bestZ = z; }
                }
            if (best == null) return;
            // a special part of type 11 hardens the wheels
            bool ironwheel = false;
            // Only slots 17 to 19 are searched for the special part.
            for (int s = 17; s < 20; s++)
                if (d.Slots[s] is SpecialPart { Type: 11 }) ironwheel = true;
            if (ironwheel)
            {
                // A hardened wheel loses a quarter of its hp per caltrop and survives while it
                // keeps 26 or more; example: 40 becomes 30 and holds, while 30 becomes 22 and goes
                // on to the blow-out test.
                best.Hp = (int)(best.Hp * 0.75f);
                if (best.Hp >= 26) return;
            }
            else
            {
                // An unhardened tyre is set to 25 of 100, exactly the 0.25 ratio, so the blow-out
                // test below passes.
                best.Hp = 25; best.Max = 100;
            }
            if (best.Ratio <= .25f && best.BlowOut())
                Events.Add(new TyreBlown(v, bestZ));
        }

        /// <summary>An emplacement scores the packet only; a channel that exceeds what is left
        /// kills it.</summary>
        public void EmplacementSlot(Vehicle v, DamagePacket p)
        {
            if (v.Emplacement is not { } e || IsDead(v)) return;
            for (int i = 0; i < 4; ++i)
                if ((p.Mask & 1 << i) != 0)
                {
                    // Only a channel strictly greater than the remaining hp kills; an equal amount
                    // leaves hp at 0 and the emplacement alive.
                    if (e.Hp < p.Ch[i]) { KillEmplacement(v); KilledBy?.Invoke(v, p.Attacker); return; }
                    e.Hp -= p.Ch[i];
                }
        }

        /// <summary>Kills an emplacement: its collider collapses, it explodes and throws ten
        /// pieces of debris.</summary>
        public void KillEmplacement(Vehicle v)
        {
            // Repeat kills are ignored because the Dead flag is tested first.
            if (v.Emplacement is not { } e || IsDead(v)) return;
            e.Hp = 0;
            v.Flags |= VehicleFlags.Dead;
            v.Throttle = 0; v.Steer = 0; World.Ai.Remove(v);
            e.Collider?.Collapse();
            var at = v.Pos.ToVector3();
            Combat.Explode("x1_bldx1", at, v);
            Events.Add(new VehicleKilled(v, false));
            Killed?.Invoke(v);
            for (int i = 0; i < 10; ++i) { Rand.Next(); Events.Add(new Debris(at, Vector3.Zero)); }
        }

        /// <summary>A packet on a helicopter; a channel that exceeds what is left shoots it down.</summary>
        private void HeliSlot(Vehicle v, HeliState h, DamagePacket p)
        {
            if (p == null || (v.Flags & (VehicleFlags.Dead | VehicleFlags.Disabled)) != 0) return;
            for (int i = 0; i < 4; ++i)
                if ((p.Mask & 1 << i) != 0)
                {
                    // As with emplacements, damage equal to the remaining hp leaves the helicopter
                    // alive at 0.
                    if (h.Hp < p.Ch[i]) { h.Hp = 0; ShootDown(v); KilledBy?.Invoke(v, p.Attacker); return; }
                    h.Hp -= p.Ch[i];
                }
        }

        public void ShootDown(Vehicle v)
        {
            // Disabled, not Dead: the helicopter falls, and Crash is what finishes it.
            v.Flags |= VehicleFlags.Disabled;
            v.AngVel = new Vector3(.2f, 0, -.5f);
            World.Ai.Remove(v);                          // ReleaseOwnership
            Combat.Explode("x1_bldx1", v.Pos.ToVector3(), null);
        }

        /// <summary>A helicopter hits the ground: two explosions, ten pieces of debris, and a
        /// non-human one is left a wreck.</summary>
        public void Crash(Vehicle v)
        {
            var at = v.Pos.ToVector3();
            v.Throttle = 0; v.Steer = 0;
            World.Ai.Remove(v);
            Combat.Explode("x1_bldx1", at, null);
            Combat.Explode("x1_bldx1", at, v);
            Events.Add(new VehicleKilled(v, false));
            Killed?.Invoke(v);
            for (int i = 0; i < 10; ++i) { Rand.Next(); Events.Add(new Debris(at, Vector3.Zero)); }
            if (!World.IsHuman(v)) { v.Wreck = true; Events.Add(new VehicleWrecked(v)); }
        }

        /// <summary>The per-frame timer: the death frame (skipped when <paramref name="effects"/>
        /// is false), the starter key, then the timer's expiry, which starts the engine or leaves
        /// a dead non-human vehicle a wreck.</summary>
        public void Timer(Vehicle v, float dt) => Timer(v, dt, true);
        public void Timer(Vehicle v, float dt, bool effects)
        {
            var f = v.Flags;
            // DestroyedChassis vehicles skip the per-frame Die roll, so a salvageable chassis
            // throws no parts or explosions.
            if (effects && (f & VehicleFlags.Death) != 0 && (f & VehicleFlags.DestroyedChassis) == 0)
                Die(v, false);
            f = v.Flags;
            // the starter key stops a running engine or starts a stopped one
            if (v.StartEngineKey != 0)
            {
                v.StartEngineKey = 0;
                // The key is consumed even when the vehicle is dead, so a press made while dead is
                // dropped.
                if ((f & VehicleFlags.Dead) == 0)
                {
                    if ((f & VehicleFlags.Ignited) != 0)
                    {
                        v.Flags &= ~VehicleFlags.Ignited;
                        Events.Add(new EngineStopped(v));
                        f = v.Flags;
                    }
                    else if ((f & (VehicleFlags.Ignited | VehicleFlags.Enabled)) == 0)
                    {
                        Ignite(v);
                        f = v.Flags;
                    }
                }
            }
            if ((f & VehicleFlags.Update) == 0) return;
            v.Timer -= dt;
            // The timer is clamped at zero when it expires so it never goes negative.
            if (v.Timer > 0) return;
            v.Timer = 0;
            var bits = f & ~VehicleFlags.Update;
            var latches = VehicleFlags.Death | VehicleFlags.EngineDestruction | VehicleFlags.EngineReviving | VehicleFlags.Enabled;
            // The engine starts only when Enabled is the sole latch set; death or
            // engine-destruction latches block it.
            if ((f & latches) == VehicleFlags.Enabled)
            {
                bits |= VehicleFlags.Ignited;
                Events.Add(new EngineStarted(v));
            }
            else if ((f & latches) == VehicleFlags.Death && !World.IsHuman(v))
            {
                v.Wreck = true;
                World.Ai.Remove(v);
                v.Flags = f & ~VehicleFlags.Update & ~latches;
                Events.Add(new VehicleWrecked(v));
                return;
            }
            // Update and every latch are cleared, so the timer fires once per arming.
            v.Flags = bits & ~latches;
        }

        /// <summary>The ignition sound and its delay for a human's vehicle, picked by the engine's
        /// health; none for anything else.</summary>
        public (string Sound, float Delay) Ignition(Vehicle v)
        {
            if (!World.IsHuman(v) || v.Ignition is not { } ig) return (null, 0);
            int z = ig.Pick(v.Health?.Engine?.Ratio ?? 1f);
            // A picked slot with no sound has delay 0, so the engine starts on the next timer
            // tick.
            return (ig.Sounds[z], ig.Sounds[z] == null ? 0 : ig.Times[z]);
        }

        public void Ignite(Vehicle v)
        {
            var (sound, delay) = Ignition(v);
            v.Timer = delay;
            v.Flags |= VehicleFlags.Update | VehicleFlags.Enabled;
            if (sound != null) Events.Add(new IgnitionStarted(v, sound));
        }

        /// <summary>The impact amount, m·v²·k truncated, with v the velocity along −n. The
        /// arithmetic is done in double.</summary>
        internal static int ImpactAmount(float m, float k, Vector3 n, Vector3 v)
        {
            // Each product is formed in double, so the sum and the truncation can differ from
            // float arithmetic near whole values.
            float nv = (float)(-(double)n.X * v.X + (double)v.Z * -n.Z + (double)v.Y * -n.Y);
            // Example: mass 1000, normal speed 10 and KOther give 100000 / 137216, about 0.73,
            // which truncates to 0; the cast through long avoids an int overflow for huge values.
            return (int)(long)((double)m * nv * nv * k);
        }

        private static DamagePacket Impact(object attacker, float m, float k, Vector3 n, Vector3 impactVel)
        {
            // Impact damage always goes on channel 3, mask 8.
            var p = new DamagePacket { Attacker = attacker, Mask = 8, Kind = DamageKind.Collision };
            p.Ch[3] = ImpactAmount(m, k, n, impactVel);
            return p;
        }

        /// <summary>Terrain impact: the m·v²·scale packet on the usual slot path at the contact
        /// location.</summary>
        public void TerrainImpact(Vehicle v, Vector3 relVel, Vector3 n, Vector3 cLocal)
            => VehicleSlot(v, Impact(null, v.P.Mass, KOther, n, relVel), cLocal);

        /// <summary>A landing: the same packet as a terrain impact, taken under the body.</summary>
        public void Landing(Vehicle v, Vector3 impactVel, Vector3 n)
            => VehicleSlot(v, Impact(null, v.P.Mass, KOther, n, impactVel), new Vector3(0, -.2f, 0));

        /// <summary>Rough ground: the surface's damage rate over <paramref name="dt"/>, carried
        /// between frames, onto a random armour zone.</summary>
        public void Rough(Vehicle v, float dt)
        {
            if (IsDead(v) || v.Health is not { } d) return;
            // Example: a rate of 3 per second at 0.1 s adds 0.3 per frame, so one point lands
            // every few frames while the remainder stays in RoughCarry.
            float scaled = World.Ground.Surface(v.Surface).Damage * dt * IncomingFactor(v);
            d.RoughCarry += scaled;
            int amt = (int)d.RoughCarry;
            d.RoughCarry -= amt;
            var p = new DamagePacket { Mask = 8, Kind = DamageKind.Terrain };
            p.Ch[3] = amt;
            int res = Rand.Next() % 6;
            // The zone is weighted from the same six-way draw: 0 for one in six, 1, 2 and 3 for
            // the rest; the draw also serves as the component-loop sound.
            int z = res < 1 ? 0 : res < 3 ? 1 : res < 5 ? 2 : 3;
            int sh = ArmourStep(d, z, p);
            while (sh != 0) sh = d.ComponentLoop(res, p, false, 100, Rand, out _, out _, out _, false);
        }

        /// <summary>The damage half of a vehicle meeting a static object; the bounce already
        /// happened in the collider. Signs are knocked; otherwise the vehicle takes the impact
        /// (except on a type-3 node) and a plain object takes the reverse packet.</summary>
        public void StaticContact(Vehicle v, StaticObject o, Contact rec)
        {
            // Sign contacts only knock the sign, and the vehicle takes no damage from them.
            if (o.SignPlacement || o.SignNode(rec.Node ?? -1)) { KnockSign(o); return; }
            var vel = -v.Vel;
            // When the contact carries no node, the nearest node is searched only on plain
            // objects; emplacements use -1.
            int nd = rec.Node ?? (o.Vehicle == null ? NearestNode(o, v.Pos.ToVector3() + v.Rot.ToWorld(rec.C)) : -1);
            if (nd < 0 && o.Type == 4) { KnockSign(o); return; }
            // Nodes of type 3 deal no impact to the vehicle but still take damage themselves.
            if (o.TypeAt(nd) != 3) VehicleSlot(v, Impact(null, v.P.Mass, KOther, rec.N, vel), rec.C);
            if (o.Vehicle != null) return;   // emplacements take no structure damage from contacts
            // The reverse packet uses the vehicle-on-vehicle scale and the vehicle as attacker,
            // with the normal flipped.
            var p = Impact(v, v.P.Mass, KVehicle, -rec.N, v.Vel);
            StaticSlot(o, nd, p);
        }

        /// <summary>The nearest live damageable or gate node to <paramref name="at"/> by its base,
        /// -1 when there is none.</summary>
        private static int NearestNode(StaticObject o, Vector3 at)
        {
            int best = -1; float bestD = float.MaxValue;
            for (int i = 0; i < o.Nodes.Count; ++i)
            {
                var n = o.Nodes[i];
                if (n == null || n.Destroyed || n.Base is not { } b) continue;
                // Nodes that are neither damageable nor gates cannot be picked, even when they are
                // nearest.
                if (!n.Damageable && !n.GateSlot) continue;
                float d = Vector3.DistanceSquared(b, at);
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

        /// <summary>One vehicle meeting another: <paramref name="self"/> takes the impact of
        /// <paramref name="other"/>'s mass and relative velocity.</summary>
        public void CarContact(Vehicle self, Vehicle other, Contact rec)
        {
            // wrecks take and deal nothing
            if (self.Wreck || other.Wreck) return;
            var p = Impact(other, other.P.Mass, KVehicle, rec.N, other.Vel - self.Vel);
            VehicleSlot(self, p, rec.C);
            // an AI ramming a human faster than it is hit records nothing
            if (AiRammedHuman(self, other, rec)) return;
            Record(self, other, DamageKind.Collision, 8);
        }

        private bool AiRammedHuman(Vehicle self, Vehicle other, Contact rec)
            => World.Coop && World.IsHuman(other) && !World.IsHuman(self) && Vector3.Dot(self.Vel, -rec.N) > Vector3.Dot(other.Vel, rec.N);

        /// <summary>A packet on a static object: sign nodes are knocked by mask 2 or 8, gates go
        /// to the gate slot, the rest to the structure slot.</summary>
        public void StaticSlot(StaticObject o, int node, DamagePacket p)
        {
            // Node indices past the end fall back to the whole object instead of throwing.
            if (node >= o.Nodes.Count) node = -1;
            if (node < 0 ? o.Type == 4 : o.SignNode(node))
            {
                // Mask 10 is channels 1 and 3; other channels leave a sign standing.
                if ((p.Mask & 10) != 0) KnockSign(o);
                return;
            }
            bool gate = node < 0 ? o.Type is 7 or 10 : o.Nodes[node].GateSlot;
            if (gate) { GateSlot(o, node, p); return; }
            StructureSlot(o, node, p);
        }

        /// <summary>Knocks a sign over with a random scatter velocity.</summary>
        public void KnockSign(StaticObject o)
        {
            if (!o.Knock()) return;
            float x = (U() - .5f) * 10, y = U() * 20, z = (U() - .5f) * 10;
            Events.Add(new SignKnocked(o, new Vector3(x, y, z)));
        }

        /// <summary>A packet on the structure as a whole.</summary>
        public void StructureSlot(StaticObject o, DamagePacket p) => StructureSlot(o, -1, p);

        /// <summary>Destroys a structure with a packet past its hp, then its root explosion.</summary>
        public void DestroyStructure(StaticObject o)
        {
            var p = new DamagePacket { Mask = 8 };
            // One point past the object's hp makes the packet lethal whatever is left.
            p.Ch[3] = o.Hp + 1;
            StaticSlot(o, -1, p);
            var booms = new List<int>();
            RootExplosion(o, booms);
            // The event is added only when some explosion fired.
            if (booms.Count > 0) Events.Add(new StructureDestroyed(o, booms));
        }

        /// <summary>Kills <paramref name="node"/> and its subtree. node &lt; 0 is the whole
        /// object: hp 0 and every node destroyed.</summary>
        private void Destroy(StaticObject o, int node, List<int> booms)
        {
            if (node < 0) { o.Hp = 0; o.Destroyed = true; foreach (var n in o.Nodes) n.Destroyed = true; }
            else { o.Nodes[node].Hp = 0; Mark(o, node); }
            // Children are visited from the highest index down, so deeper or later nodes explode
            // before earlier siblings.
            for (int i = o.Nodes.Count - 1; i >= 0; --i)
                if (o.Nodes[i].Parent == node) Subtree(o, i, booms);
            if (node >= 0) { RootTest(o, node, booms); Own(o, node, booms); }
            // a nodeless object collapses and explodes as a whole
            else if (o.Nodes.Count == 0)
            {
                o.Collapse();
                if (o.RootExplodes && o.Explosion is { } b) { Combat.Explode(b, o.Centre, null); booms.Add(-1); }
                for (int i = 0; i < 8; ++i) { Rand.Next(); Events.Add(new Debris(o.Centre, new Vector3(0, 15, 0))); }
            }
            o.Refresh();
        }

        private static void Mark(StaticObject o, int node)
        {
            o.Nodes[node].Destroyed = true;
            for (int i = 0; i < o.Nodes.Count; ++i)
                if (o.Nodes[i].Parent == node) Mark(o, i);
        }

        /// <summary>Marks a node and its children destroyed, then runs the root test and the
        /// node's own explosion for each, children first.</summary>
        private void Subtree(StaticObject o, int node, List<int> booms)
        {
            Mark(o, node);
            for (int i = o.Nodes.Count - 1; i >= 0; --i)
                if (o.Nodes[i].Parent == node) Subtree(o, i, booms);
            RootTest(o, node, booms);
            Own(o, node, booms);
        }

        /// <summary>A root node's death destroys the object and fires its root explosion once.</summary>
        private void RootTest(StaticObject o, int node, List<int> booms)
        {
            // Only a parentless node triggers the root explosion, and the Destroyed flag keeps it
            // to once per object.
            if (o.Nodes[node].Parent != -1 || o.Destroyed) return;
            o.Destroyed = true;
            RootExplosion(o, booms);
        }

        /// <summary>The object's explosion at its marker, when it has both and explodes at the root.</summary>
        private void RootExplosion(StaticObject o, List<int> booms)
        {
            if (o.Marker is not Vector3 m || o.Explosion is not { } b || !o.RootExplodes) return;
            Combat.Explode(b, m, null);
            booms.Add(-1);
        }

        /// <summary>A damageable node's own explosion at its base, if it has one, and eight
        /// pieces of debris.</summary>
        private void Own(StaticObject o, int node, List<int> booms)
        {
            var n = o.Nodes[node];
            if (!n.Damageable || n.Base is not Vector3 at) return;
            if (n.Explosion is { } b)
            {
                Combat.Explode(b, at, null);
                booms.Add(node);
            }
            // The discarded draw keeps the generator in step with each piece of debris.
            for (int i = 0; i < 8; ++i) { Rand.Next(); Events.Add(new Debris(at, new Vector3(0, 15, 0))); }
        }
        #region save audit

        // The model's saved state is its cheat flags and the event list; the world, combat and
        // the co-op factor belong to the mission build, the hooks to whoever builds the session.
        internal static void AuditFields(SaveAudit a)
        {
            a.For<DamageModel>().Saved(nameof(Events), "UnlimitedArmour", "UnlimitedChassis")
                .Structural("the mission build's world and combat", "World", "Combat")
                .Structural("the mission build's co-op damage factor (the snapshot's SessionBuild.Coop)", "CoopDamageFactor")
                .Transient("the hooks of the script host, the melee, the salvage and the views (set again by whoever builds the session)",
                    "Recorded", "Killed", "Salvageable", "KilledBy", "Damaging");
            a.For<VehicleKilled>().Saved(nameof(VehicleKilled.Vehicle), nameof(VehicleKilled.DriverKilled));
            a.For<VehicleWrecked>().Saved(nameof(VehicleWrecked.Vehicle));
            a.For<TyreBlown>().Saved(nameof(TyreBlown.Vehicle), nameof(TyreBlown.Slot));
            a.For<PartFlung>().Saved(nameof(PartFlung.Vehicle), nameof(PartFlung.Slot), nameof(PartFlung.Velocity));
            a.For<Debris>().Saved(nameof(Debris.At), nameof(Debris.Velocity));
            a.For<StructureDestroyed>().Saved(nameof(StructureDestroyed.Object), nameof(StructureDestroyed.Booms));
            a.For<ZoneDamaged>().Saved(nameof(ZoneDamaged.Vehicle), nameof(ZoneDamaged.Zone), nameof(ZoneDamaged.Level));
            a.For<EngineStarted>().Saved(nameof(EngineStarted.Vehicle));
            a.For<EngineStopped>().Saved(nameof(EngineStopped.Vehicle));
            a.For<IgnitionStarted>().Saved(nameof(IgnitionStarted.Vehicle), nameof(IgnitionStarted.Sound));
            a.For<SignKnocked>().Saved(nameof(SignKnocked.Object), nameof(SignKnocked.Velocity));
        }

        // With events false the list is written empty.
        internal void Save(SaveWriter w, bool events = true)
        {
            w.Bool(UnlimitedArmour); w.Bool(UnlimitedChassis);
            // The count written always matches the loop below, so an empty list loads as zero
            // events.
            w.VarU((ulong)(events ? Events.Count : 0));
            foreach (var e in events ? Events : new List<DamageEvent>())
                switch (e)
                {
                    case VehicleKilled k: w.U8(1); w.Car(k.Vehicle); w.Bool(k.DriverKilled); break;
                    case VehicleWrecked k: w.U8(2); w.Car(k.Vehicle); break;
                    case TyreBlown b: w.U8(3); w.Car(b.Vehicle); w.Int(b.Slot); break;
                    case PartFlung p: w.U8(4); w.Car(p.Vehicle); w.Int(p.Slot); w.V3(p.Velocity); break;
                    case Debris d: w.U8(5); w.V3(d.At); w.V3(d.Velocity); break;
                    case StructureDestroyed d: w.U8(6); w.Obj(d.Object); w.Ints(d.Booms); break;
                    case ZoneDamaged z: w.U8(7); w.Car(z.Vehicle); w.Int(z.Zone); w.Int(z.Level); break;
                    case EngineStarted e3: w.U8(8); w.Car(e3.Vehicle); break;
                    case EngineStopped e3: w.U8(9); w.Car(e3.Vehicle); break;
                    case IgnitionStarted g: w.U8(10); w.Car(g.Vehicle); w.Str(g.Sound); break;
                    case SignKnocked k: w.U8(11); w.Obj(k.Object); w.V3(k.Velocity); break;
                    // An event type with no tag makes the save fail rather than write a snapshot
                    // that cannot be read.
                    default: throw new InvalidOperationException("snapshot: no tag for a " + e.GetType().Name);
                }
        }

        internal void Load(SaveReader r)
        {
            UnlimitedArmour = r.Bool(); UnlimitedChassis = r.Bool();
            Events.Clear();
            // Loads cap the event count at 2^24 so a corrupt count cannot allocate without bound.
            for (int n = r.Count(1 << 24); n > 0; --n)
            {
                byte tag = r.U8();
                // The tags must match Save's numbering, and the reads run left to right in the
                // order the writes were made.
                Events.Add(tag switch
                {
                    1 => new VehicleKilled(r.Car(), r.Bool()),
                    2 => new VehicleWrecked(r.Car()),
                    3 => new TyreBlown(r.Car(), r.Int()),
                    4 => new PartFlung(r.Car(), r.Int(), r.V3()),
                    5 => new Debris(r.V3(), r.V3()),
                    6 => new StructureDestroyed((StaticObject)r.Obj(), r.Ints()),
                    7 => new ZoneDamaged(r.Car(), r.Int(), r.Int()),
                    8 => new EngineStarted(r.Car()),
                    9 => new EngineStopped(r.Car()),
                    10 => new IgnitionStarted(r.Car(), r.Str()),
                    11 => new SignKnocked((StaticObject)r.Obj(), r.V3()),
                    _ => throw new SnapshotFormatException("bad damage event tag " + tag),
                });
            }
        }
        #endregion
    }
}
