using System;
using I76.Sim.Session;
using I76.Sim.Vehicles;
using I76.Sim.Damage;
using I76.Sim.Collision;

namespace I76.Net;

public sealed class PredictDamage : IStepDamage, IHeliDamage
{
    private readonly DamageModel? damage;
    public bool Fresh;

    public PredictDamage(DamageModel model)
    {
        damage = model;
    }

    public void Timer(Vehicle v, float dt)
    {
        // Built with a null model this predictor does nothing per tick.
        if (damage == null) return;
        // True only when Destroyed is set and NotDestructible is not, so a non-destructible
        // vehicle counts as alive here.
        bool was = (v.Flags & (VehicleFlags.Destroyed | VehicleFlags.NotDestructible)) == VehicleFlags.Destroyed;
        int before = damage.Events.Count;
        damage.Timer(v, dt, !was);
        // Walks back from the end so RemoveAt never shifts an index still to be visited; only
        // events added by this call (index >= before) are touched.
        for (int i = damage.Events.Count - 1; i >= before; i--)
        {
            // Keeps only ignition and engine start/stop events, and only while Fresh; when Fresh
            // is false every new event is dropped.
            if (!Fresh || damage.Events[i] is not (IgnitionStarted or EngineStarted or EngineStopped))
                damage.Events.RemoveAt(i);
        }
    }

    public void ShootDown(Vehicle v)
    {
        v.Flags |= VehicleFlags.Destroyed;
        // Fixed spin given to a shot-down vehicle, the same on every call.
        v.AngVel = new System.Numerics.Vector3(0.2f, 0f, -0.5f);
    }

    public void Crash(Vehicle v) { v.Throttle = 0; v.Steer = 0; }

    public void TerrainImpact(Vehicle v, System.Numerics.Vector3 relVel, System.Numerics.Vector3 n,
        System.Numerics.Vector3 cLocal) { }

    public void Landing(Vehicle v, System.Numerics.Vector3 impactVel, System.Numerics.Vector3 n) { }
    public void FallKill(Vehicle v) { }
    public void Rough(Vehicle v, float dt) { }
    public void StaticContact(Vehicle v, StaticObject o, Contact rec) { }
}

/// <summary>
/// Wire protocol constants. Each message has Write(NetWriter), which leads with its message type
/// byte, and a static Read(ref NetReader).
/// </summary>
public static class Protocol
{
    public const ushort Version = 26;
    public const string Magic = "I76N";
    /// <summary>Default dedicated host UDP port.</summary>
    public const int DefaultPort = 7676;
    public const int MaxSeats = 64;
    public const int MaxCoopSeats = 8;
    public const int MaxPassword = 32;
    /// <summary>Car-name sentinel for a server mission start.</summary>
    public const string MissionCar = "*mission";
    /// <summary>JoinDeny text when a passworded room is entered without one, so the client knows
    /// to ask and retry rather than simply failing.</summary>
    public const string NeedsPassword = "This game needs a password";
    /// <summary>Deny texts for a kick and a ban.</summary>
    public const string Booted = "The host booted you from the game.";
    public const string Banned = "The host has banned you from this game.";
    /// <summary>JoinDeny text for a wrong password.</summary>
    public const string WrongPassword = "Wrong password";
    /// <summary>Deny text for a retry inside the anti-bruteforce window — milder than
    /// <see cref="WrongPassword"/>.</summary>
    public const string PasswordTooSoon = "Too many tries - wait a moment";
    /// <summary>Per-address gap between password tries, in seconds.</summary>
    public const double PasswordRetrySeconds = 1;
    public const int MaxInputsPerMessage = 32;
    public const int MaxName = 24;
    public const int MaxChat = 120;
    /// <summary>Inbound control-message bandwidth an admitted client may spend.</summary>
    public const int ClientOverheadBytesPerSecond = 768;
    /// <summary>Minimum snapshot rate the host sends each client, whatever its chosen send rate.
    /// A floor, not a ceiling.</summary>
    public const int MinSnapshotBytesPerSecond = 4096;
    /// <summary>How long a pending invite is remembered for, in seconds.</summary>
    public const double InviteSeconds = 30;
    /// <summary>Deny text on a refused invite — distinct from a timeout so the client's dialog can
    /// say which one happened.</summary>
    public const string InviteDeclined = "The host has rejected you. Go find another game, pink boy.";
    /// <summary>Deny text when the host never answered (dialog timed out).</summary>
    public const string InviteTimedOut = "Your request timed out. Try again.";

    /// <summary>Predictor: 200 ms of input history, in ticks of the given rate.</summary>
    public static int InputHistory(SimRate r) => r.TicksFor(0.2f);
    /// <summary>Inputs kept queued on the host: 288 ms in ticks of the given rate.</summary>
    public static int MaxQueuedInputs(SimRate r) => r.TicksFor(0.288f);
    /// <summary>Cap on how far host ingest catches up per tick when its own sim hitched, on wall
    /// time (200 ms) rather than a tick count.</summary>
    public static int CatchUpInputs(SimRate r) => r.TicksFor(0.2f);
    /// <summary>Client-side snapshot buffer depth: 2.3 s in ticks of the given rate.</summary>
    public static int BufferTicks(SimRate r) => r.TicksFor(2.3f);
}

/// <summary>Host -> client mid-session re-spec: deploy me as this car with this inventory, and run
/// the replacement vehicle locally from here on.</summary>
public sealed record Reconfigure(string Car, byte[] Config, byte[]? Paint = null)
{
    public void Write(NetWriter w)
    {
        w.U8(16);
        w.Str(Car);
        w.BlobU16(Config);
        // A null Paint goes out as an empty blob, keeping the field present.
        w.BlobU16(Paint ?? System.Array.Empty<byte>());
    }
    /// <summary>
    /// Paint is trailing and optional; a message that ends after Config reads back with a null
    /// Paint.
    /// </summary>
    public static Reconfigure Read(ref NetReader r) => new(r.Str(), r.BlobU16(),
        r.Remaining > 0 ? r.BlobU16() : null);
}
public sealed record ReconfigureAnswer(bool Taken, string Text)
{
    public void Write(NetWriter w) { w.U8(17); w.Bool(Taken); w.Str(Text); }
    public static ReconfigureAnswer Read(ref NetReader r) => new(r.Bool(), r.Str());
}
/// <summary>"Tell me what these serials cost and are worth". Up to 32; the host answers with a
/// <see cref="CarList"/>.</summary>
public sealed record CarQuery(int[] Serials)
{
    public const int Max = 32;

    public void Write(NetWriter w)
    {
        w.U8(14);
        // The count is capped at Max to match the entries written below, so Read's count check on
        // the same Max accepts it.
        w.VarU((uint)System.Math.Min(Serials.Length, Max));
        foreach (var s in System.Linq.Enumerable.Take(Serials, Max)) w.VarU((uint)s);
    }

    public static CarQuery Read(ref NetReader r)
    {
        // Count is bounded by Max, the same cap Write applies.
        int n = JoinAccept.Count(ref r, Max);
        var serials = new int[n];
        for (int i = 0; i < n; i++) serials[i] = (int)r.VarU();
        return new(serials);
    }
}

/// <summary>The host's answer to <see cref="CarQuery"/>: one <see cref="CarInfo"/> per car.</summary>
public sealed record CarList(CarInfo[] Cars)
{
    public void Write(NetWriter w)
    {
        w.U8(15);
        // The full length is written here, but Read caps the count at CarQuery.Max, so a list
        // longer than 32 would not read back intact.
        w.VarU((uint)Cars.Length);
        foreach (var c in Cars) c.Write(w);
    }

    public static CarList Read(ref NetReader r)
    {
        var n = JoinAccept.Count(ref r, CarQuery.Max);
        var cars = new CarInfo[n];
        for (int i = 0; i < n; i++) cars[i] = CarInfo.Read(ref r);
        return new(cars);
    }
}

/// <param name="Password">When set it must match the host's, else the host sends <see cref="JoinDeny"/>.</param>
public sealed record JoinRequest(ushort Version, string Name, string Car, byte Team, byte[] Config,
    string Password = "", byte[]? Paint = null)
{
    /// <summary>
    /// Masks the password so logging a request never prints it.
    /// </summary>
    public override string ToString() => $"{nameof(JoinRequest)} {{ Version = {Version}, Name = {Name}, Car = {Car}, Team = {Team}, Password = {(Password.Length > 0 ? "***" : "")} }}";
    public void Write(NetWriter w)
    {
        w.Str(Protocol.Magic);
        w.U16(Version);
        w.Str(Name);
        w.Str(Car);
        w.U8(Team);
        w.BlobU16(Config);
        // Trims to MaxPassword characters; e.g. a 40-character password sends only its first 32.
        w.Str(Password.Length > Protocol.MaxPassword ? Password[..Protocol.MaxPassword] : Password);
        // Rejoin is flagged by one byte, then the slot and the 64-bit key as two U32 halves, low
        // half first.
        if (Rejoin is var (slot, key)) { w.U8(1); w.U8(slot); w.U32((uint)key); w.U32((uint)(key >> 32)); }
        else w.U8(0);
        // Optional trailing paint blob.
        w.BlobU16(Paint ?? System.Array.Empty<byte>());
    }
    /// <summary>Re-admit an existing player into the old slot instead of filling a new one, with
    /// the key the JoinAccept carried.</summary>
    public (byte Slot, ulong Key)? Rejoin { get; init; }
    public static JoinRequest Read(ref NetReader r)
    {
        // The magic string is read before anything else, and a mismatch throws before the version
        // is looked at.
        if (r.Str() != Protocol.Magic) throw new WireException("not an I76 join request");
        var version = r.U16();
        var name = r.Str();
        var car = r.Str();
        var team = r.U8();
        var config = r.BlobU16();
        // A request with nothing after Config gets an empty password, so fields added later stay
        // optional on the wire.
        var request = new JoinRequest(version, name, car, team, config, r.Remaining > 0 ? r.Str() : "");
        // Rejoin is read only when the flag byte is 1 and its 9 bytes (slot plus two U32) remain;
        // otherwise it stays null.
        if (r.Remaining > 0 && r.U8() == 1 && r.Remaining >= 9)
            request = request with { Rejoin = (r.U8(), r.U32() | (ulong)r.U32() << 32) };
        // The paint blob needs at least its U16 length prefix; an empty blob becomes a null Paint.
        if (r.Remaining >= sizeof(ushort))
        {
            var paint = r.BlobU16();
            request = request with { Paint = paint != null && paint.Length > 0 ? paint : null };
        }
        return request;
    }
}
