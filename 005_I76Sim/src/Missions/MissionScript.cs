using I76.Formats.Mission;
using I76.Sim.Ai;
using I76.Sim.Damage;
using I76.Sim.Fsm;
using I76.Sim.Missions;
using I76.Sim.Rng;
using I76.Sim.Save;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;

namespace I76.Sim.Missions;

/// <summary>
/// The running side of a mission: the FSM program run against the
/// host, the per frame clock and the get-down.
/// </summary>
public sealed class MissionScript
{
    public ScriptHost Host { get; }
    /// <summary>The session's combat, linked by the mission build; null
    /// until then.</summary>
    public I76.Sim.Weapons.Combat? Combat { get; set; }
    public FsmVm? Vm { get; }
    public MeleeGame? Melee { get; init; }
    public Poetry Poetry { get; }

    public MissionScript(I76.Formats.Mission.FsmProgram? program, ScriptHost host, CrtRand rand, int poetrySeed = 1,
        int nitroDriver = 0, bool i76Sounds = false)
    {
        Host = host;
        if (program != null) Vm = new FsmVm(program, host, rand);
        // Without a program there are no actors, so no taurus is found and the default actor's
        // body is passed on.
        var taurus = (Vm?.Actors ?? [])
            .FirstOrDefault(a => a.Id.Equals("taurus", StringComparison.OrdinalIgnoreCase));
        Poetry = new(taurus.Obj!, poetrySeed, nitroDriver, i76Sounds);
    }

    /// <summary>
    /// Asks for a poem on the radio, from the player or from the given speaker.
    /// </summary>
    public void RequestPoem() => Poetry.Request(Host.Cb, Host.Player);
    public void RequestPoem(Entity? speaker) => Poetry.Request(Host.Cb, speaker);

    /// <summary>
    /// The session's resolution. A melee is won once its game is over;
    /// any other mission resolves once the host's end time has been reached.
    /// </summary>
    public bool? Result
    {
        get
        {
            // A melee never resolves as a loss here; until it is over the result stays null.
            if (Melee is { } melee) return melee.Over ? true : null;
            var end = Host.End;
            // The end takes effect only once the clock reaches its time; before then the result is
            // null.
            return end != null && Host.Now >= end.Value.At ? end.Value.Success : null;
        }
    }

    /// <summary>Set once the get-down has begun; the FSM no longer ticks
    /// from then.</summary>
    public bool GotDown { get; private set; }
    /// <summary>When the get-down ends the mission, five seconds after the
    /// player's car is dead. Null until then.</summary>
    public float? GetDownEndAt { get; private set; }

    public void AfterFrame(float frameDelta)
    {
        // The clock holds still for the first three frames and only advances from the fourth on,
        // so Host.Now lags the frame count by three frames' worth of time.
        if (++_frames > 3) Host.Now += frameDelta;
        // Without a running FSM, or once the get-down has stopped it, the tick count is kept by
        // this class, rising by one each frame.
        var ticks = (Vm == null || GotDown) ? ++_ticks : Vm.TickCount;
        Host.FsmTick = ticks;
        Host.FrameDelta = frameDelta;
        if (Melee != null)
        {
            Melee.Frame(frameDelta);
        }
        else if (GotDown)
        {
            GetDownFrame();
        }
        else
        {
            Host.CoopFrame();
            Vm?.Tick();
            if (Vm != null) Host.FsmTick = Vm.TickCount;
            Host.ExtrasFrame();
            Host.OrdersFrame();
        }

        var world = Combat;
        // Emplacements are stepped only once the combat has been linked.
        if (world != null) Emplacements.Frame(world.World, world, Melee?.Rules.Network == true);
        Host.Ptable.EndFrame();
        Host.View.Update(frameDelta);
        Host.UpdatePersonalViews(frameDelta);
        Host.Cb.Update(Host.Now * 1000d);
        Combat?.Frame(frameDelta);
    }


    int _frames;
    int _ticks;
    /// <summary>Sends every AI helicopter to a staggered height, starting
    /// at 25 and rising by 10, and starts the get-down.</summary>
    public bool GetDown()
    {
        // Only a local mission with a player and no coop or network melee can get down, and only
        // once; otherwise nothing changes and false is returned.
        if (Melee?.Rules.Network != true && Host.Coop == null && !GotDown && Host.Player is { } self)
        {
            var tall = 25;
            foreach (var v in AiVehicles().Where(e => e != self && e.IsHeli))
            {
                Host.SetHeliHeight(v, tall);
                tall += 10;
            }
            Host.CbSay("gdsgc69.wav");
            GotDown = true;
            // Carry the FSM's tick count on from here.
            _ticks = (Vm?.TickCount ?? _ticks + 1) - 1;
            self.MaxAttackers = 1000;
            return true;
        }
        return false;
    }
    /// <summary>Every vehicle on the map but the emplacements, ordered by
    /// team.</summary>
    IEnumerable<Entity> AiVehicles() =>
        Host.Entities.Where(e => e.Vehicle is { IsEmplacement: false } && !e.Removed)
            .OrderBy(e => e.Team);
    void GetDownFrame()
    {
        // The end is only triggered while no end is pending, so the mission is ended at most once
        // even though this runs every frame.
        if (GetDownEndAt is { } getDownEnd && Host.Now > getDownEnd && Host.End == null)
            Host.EndMission(true, 0f, -2);
        if (Host.Player is not {} player) return;
        // The five-second timer is set only on the first frame the car is seen dead; later frames
        // leave it unchanged.
        if (GetDownEndAt == null && player.Vehicle is { } self && DamageModel.IsDead(self))
            GetDownEndAt = Host.Now + 5f;
        // Every AI car is given the player as its target each frame.
        foreach (var v in AiVehicles().ToList())
            if (v != player && !v.Dead) Host.Order(v, player, AiOrder.Attack);
    }

    internal void Save(SaveWriter w)
    {
        // Load reads these fields back in exactly this order, so both methods must change
        // together.
        w.Int(_frames); w.Int(_ticks); w.Bool(GotDown); w.NF32(GetDownEndAt);
        Poetry.Save(w); Host.Save(w);
        w.Bool(Vm != null); Vm?.Save(w);
        w.Bool(Melee != null); Melee?.Save(w);
    }

    internal void Load(SaveReader r)
    {
        _frames = r.Int(); _ticks = r.Int(); GotDown = r.Bool(); GetDownEndAt = r.NF32();
        Poetry.Restore(r.Int(), r.Int());
        Host.Load(r);
        // The presence flag must match the program this script was built with, or the save belongs
        // to a different mission.
        if (r.Bool() != (Vm != null)) throw r.Mismatch("the FSM program");
        Vm?.Load(r);
        if (r.Bool() != (Melee != null)) throw r.Mismatch("the melee");
        Melee?.Load(r);
    }

    internal static void AuditFields(SaveAudit a)
    {
        a.For<MissionScript>()
            .Saved("Host", "Vm", "Melee", "_frames", "_ticks", "Poetry", "GotDown", "GetDownEndAt")
            .Structural("the session's combat, linked by the mission build", "Combat");
        I76.Sim.Missions.Poetry.AuditFields(a);
        a.For<Objectives>().Saved("Flags")
            .Structural("the mission's objective text", "Text")
            .Transient("the host's hooks", "Sound", "Log");
        CbRadio.AuditFields(a);
        ScriptCamera.AuditFields(a);
        Ptable.AuditFields(a);
    }
}
