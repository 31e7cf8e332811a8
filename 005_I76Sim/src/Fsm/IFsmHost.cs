using System;
using System.Collections.Generic;
using System.Numerics;
using I76.Sim;
using I76.Sim.Ai;

namespace I76.Sim.Fsm;

/// <summary>The world the AIF runner acts on. Kept behind an interface so the
/// script engine is unit-testable without a full domain state and can be driven
/// by [DriverState](I76.Sim/...) once wired in.</summary>
public interface IFsmHost
{
    /// <summary>
    /// This is the clock the scripts use for waits and timers. The ease-in of held keys in
    /// DriveControl is described as running on the game clock, so this value should advance with
    /// the sim and not with wall time.
    /// </summary>
    float Now { get; }

    // --- world lookups / queries ---
    object? FindByInstanceId(byte[] id);
    /// <summary>
    /// Every object handle passed to the queries below is opaque and comes from this host's own
    /// lookups. A script may keep a handle after the object has left the world, so this should be
    /// checked before the other queries.
    /// </summary>
    bool IsRemoved(object o);
    /// <summary>
    /// A removed object and a dead one are kept as separate states, so a wreck can still be queried
    /// after it dies.
    /// </summary>
    bool IsDead(object o);
    bool IsVehicle(object o);
    bool IsStructure(object o);
    bool IsAirborne(object o);
    /// <summary>
    /// This is a percentage, not a fraction or raw hit points. Scripts that compare it against
    /// thresholds rely on that scale.
    /// </summary>
    float HealthPercent(object o);
    /// <summary>
    /// This is System.Numerics.Vector3 written out in full. It is the same type as the Vector3 used
    /// elsewhere in this interface.
    /// </summary>
    System.Numerics.Vector3 Position(object o);
    /// <summary>
    /// This is a plain integer. The interface gives teams no meaning of its own beyond comparing
    /// them.
    /// </summary>
    int Team(object o);
    /// <summary>
    /// These sequences may be enumerated again on each query. The default AiVehicles returns this
    /// same sequence, so a host that leaves AiVehicles alone hands the AI every vehicle, human cars
    /// included.
    /// </summary>
    IEnumerable<object> Vehicles { get; }
    IEnumerable<object> Structures { get; }

    // --- AI3D order verbs (FSMcharacter.c FSM_AICommand, cases 0..40) ---
    void Order(object actor, object? target, AiOrder order,
               IReadOnlyList<Vector3>? path = null, float speed = 0,
               int followFlag = 0, float f1 = 0, float f2 = 0,
               object? reference = null);

    /// <summary>Latches that an actor finished its walk/drive path (the intDestination
    /// "route complete" follow flag). Read-and-clear: returns true once per arrival.</summary>
    bool ConsumeArrived(object actor);

    /// <summary>Latches that a CMD_FOLLOW actor has reached its leader's desired
    /// distance (the intFormation "at formation spot" flag). Read-and-clear.</summary>
    bool ConsumeAtFollow(object actor);

    /// <summary>A primary weapon fired this sim sub-step from this object (case 47).</summary>
    bool ConsumeShot(object o);

    /// <summary>This in-AI-pursuit car rammed something since last poll (case 48).</summary>
    bool ConsumeRammed(object o);

    /// <summary>This object took a hit since last poll (case 51). Read-and-clear.</summary>
    bool ConsumeAttacked(object o);
    /// <summary>Who last hit <paramref name="o"/>, of type kind 0=car 1=structure
    /// 2=character. Null if unknown or not that kind (case 57).</summary>
    object? LastAttacker(object o, int kind);
    /// <summary>True if the palyer ever hit this object this mission (case 61).</summary>
    bool KilledByPlayer(object o);

    // --- AI behaviour (UpdateVehicleBehavior / per-vehicle fields) ---
    void SetSkill(object o, int a, int b);
    /// <summary>
    /// Unlike SetAvoid, this takes a plain int with no null option. Nothing here fixes its range.
    /// </summary>
    void SetAggression(object o, int n);
    /// <summary>
    /// Null is a separate state from any number, which lets a script leave or restore the setting
    /// instead of forcing it on or off.
    /// </summary>
    void SetAvoid(object o, int? on);
    /// <summary>
    /// This is a per-object cap on how many attackers may engage it at once.
    /// </summary>
    void SetMaxAttackers(object o, int n);

    // --- callouts (cases 5,6; third arg is FSM_AddCallout's priority) ---
    void CbSay(string sound, object speaker, int priority);
    /// <summary>No callout on the object's callQueue.</summary>
    bool CbEmpty { get; }
    /// <summary>
    /// This drops queued callouts, while CbStop cuts the one that is playing. After either call
    /// CbEmpty should read true once the queue is drained.
    /// </summary>
    void CbKill();
    /// <summary>
    /// This is separate from CbKill so a script can silence the line being spoken without losing
    /// the callouts queued behind it.
    /// </summary>
    void CbStop();

    // --- objectives / mission (cases 14,15,27) ---
    void ObjectiveSuccess(int n);
    /// <summary>
    /// Objectives are addressed by the same number n across success, fail and reveal, so a script
    /// must use one numbering scheme for all three.
    /// </summary>
    void ObjectiveFail(int n);
    /// <summary>
    /// Revealing an objective does not settle it. Success or fail can still follow for the same n.
    /// </summary>
    void ObjectiveReveal(int n);
    /// <summary>
    /// failMessage is passed even when success is true; it is only meaningful on a failure. The
    /// delay lets closing callouts or cameras play before the mission ends.
    /// </summary>
    void EndMission(bool success, float delay, int failMessage);

    // --- scene / misc (cases 3 move, 16 destroy, 24 cameras, 58 input) ---
    void Teleport(object o, Vector3 at, int angleDegrees, float speed);
    /// <summary>
    /// When a host moves or removes an object here, IsRemoved on it is expected to turn true
    /// afterwards; callers should check that instead of holding on to the handle.
    /// </summary>
    void Destroy(object o);
    /// <summary>Start a car's engine immediately — the cutscene "take the keys out of
    /// the ignition" primitive (FSM_START_CAR, `ptCar->carCntrl.isIgnitionOn = 1`).
    /// Idempotent: starting an already-running engine is a no-op. Deliberately light —
    /// no reverse latch or auto-shift history, so a scripted drive-off begins clean.</summary>
    void StartCar(object o);
    /// <summary>Headlights on/off — flips the object's `lightsFlag` (FSM_TURN_LIGHTS, case
    /// 18 → SyncLights; HUSTLER.FSM's driving-away car turns its lights fully on once
    /// clear of Glenrio, and the lead turns its off when it peels away at the crash).</summary>
    void SetLights(object o, bool on);
    /// <summary>The cmdArchetype=17 blue-light siren beacons (case 35 → VCarBeginEffect;
    /// DEFAULT.INI `COP_SIREN_BEACON_SHAPE/COLOR/GEOM_SIZE`). Idempotent: switching the
    /// same beacon on twice must not double it.</summary>
    void SetSiren(object o, bool on);
    /// <summary>Force an area gate's open/closed transition now (case 77 →
    /// intAreaGateTrigger: the SiteCode "Destruct Camera" gate at LairGate's retirement
    /// — its trigger sphere's radius is 0, so the gate never opens at its own bench).</summary>
    void TriggerGate(object o);
    /// <summary>
    /// Each op is passed through as given, with its integer args, object handles and path points
    /// kept in separate lists, so one signature covers every camera op. PersonalCamera falls back
    /// to this same call with the seat dropped.
    /// </summary>
    void Camera(string op, IReadOnlyList<int> args, IReadOnlyList<object?> objects, IReadOnlyList<Vector3> path);
    /// <summary>
    /// Personal camera arrival defaults to this result, so a solo host reports one shared arrival
    /// for every seat.
    /// </summary>
    bool CameraArrived();
    /// <summary>
    /// This takes no object and no seat, so a single skip applies to every scene that polls it.
    /// </summary>
    bool SkipPressed();

    // --- command mode (FSM_HASH_INPUT_SETUP, FSMcharacter.c:4097; ControlCar's consumer) ---
    /// <summary>Install an input layer on the car: -1024..1024 per axis, unused
    /// axes passed as INT_MAX. `ebrake`/`reverse` 1=press 0/-1=release.</summary>
    void Control(object o, int braccel, int steer, int? ebrake, int? reverse);
    /// <summary>The HustlerMode keyboard frame: held throttle/brake keys eased in
    /// on the game clock, momentary hand brake (and reverse latch on HUSTLER).
    /// The host reads the live held-key state and writes the layer's own fields.</summary>
    void DriveControl(object o);
    /// <summary>Cooperative end of a command: true once `throttle`/`steer` have
    /// returned to neutral — the ICE integrator's ReadInput pops the command
    /// pose on it (FSM_PopCommand, ours PopCommandPose), end of input as end of
    /// action: stop steering ease-off runs through this same layer.</summary>
    bool ControlDone(object o);

    // --- video / logging ---
    void PlayMovie(string name);
    /// <summary>
    /// This is the only diagnostic channel the script engine gets, and a test host can capture it
    /// to check a run.
    /// </summary>
    void Log(string message);

    /// <summary>The vehicles the AI drives. Host default: every vehicle.</summary>
    IEnumerable<object> AiVehicles => Vehicles;
    /// <summary>Host default: no-op.</summary>
    void SetHeliHeight(object o, int height) {}
    /// <summary>Host default: no-op.</summary>
    void SetArtillery(object o, int on) {}
    /// <summary>Host default: no-op.</summary>
    void SetArtilleryRate(object o, int rate) {}
    /// <summary>Terrain height at a point, or null when unknown (host default).</summary>
    float? GroundHeight(float x, float z) => null;
    /// <summary>A camera op for one human seat. Host default: the shared camera.</summary>
    void PersonalCamera(int seat, string op, IReadOnlyList<int> args, IReadOnlyList<object?> objects, IReadOnlyList<Vector3> path)
        => Camera(op, args, objects, path);
    /// <summary>Host default: the shared camera's arrival.</summary>
    bool PersonalCameraArrived(int seat) => CameraArrived();
    /// <summary>Host default: no personal scene.</summary>
    bool PersonalSceneActive(int seat) => false;
    /// <summary>Host default: no-op.</summary>
    void EndPersonalScene(int seat) {}
    /// <summary>Whether <paramref name="a"/> can see <paramref name="b"/>. Host default: always.</summary>
    bool CanSee(object a, object b) => true;
    /// <summary>Host default: no-op.</summary>
    void Salvage(string file) {}

    // ------------------------------------------------------------------
    // CO-OP players as FSM actors. A co-op player is NOT a world object in
    // DriverState.objs — the hooks below let the "Player" FSM handles and
    // the player-addressed orders resolve to the seat's human. On a host
    // with seatCount==1 every seat-0 hook resolves to the local player and
    // these defaults never matter.
    // ------------------------------------------------------------------

    /// <summary>Human seats the host is running this mission (0 solo).</summary>
    int CoopSeats => 0;
    /// <summary>Whether an opaque handle (SelAct.Out0) is a human player's car.</summary>
    bool IsPlayerHandle(object o) => false;
    /// <summary>A human seat's car, for the "Player"/"Player1".."Player3" handles.</summary>
    object? Human(int seat) => null;
    /// <summary>Whether a human seat's car is alive (HRESULT bits 1/2; live
    /// seat-car GetMissionStatus queries). Only consulted for in-range seats.</summary>
    bool HumanAlive(int seat) => false;
    /// <summary>Which human seat's car an opaque handle is, or -1.</summary>
    int HumanSeat(object o) => -1;
    /// <summary>The lowest live human seat — the car a player-addressed order
    /// (operand -1) or an escort (PF=-1) targets; SPI resolved that to the
    /// local player. Host default: the local seat.</summary>
    int LeadSeat => 0;
    /// <summary>The human nearest to <paramref name="commanded"/>. Host default: none.</summary>
    object? NearestHuman(object commanded) => null;
    /// <summary>The (latest live) human seat's last attacker of a kind
    /// (LastObjectToHitOperand / FindObjectWhoShotMe for the human cars).
    /// Host default: none.</summary>
    object? HumansLastAttacker(int kind) => null;
    /// <summary>Host: enter formation on <paramref name="leadSeat"/> — the
    /// "GetInLine"/"GetInLine2" leader the escorts trail (VECHATTR column).</summary>
    void FormUp(int leadSeat) {}
    /// <summary>"Nat'l Star, get out of the car" (HUSTLER.FSM CHARACTER_GetOut*,
    /// SPI FSM_ABANDON_CAR): the seat's human exits if she's in a car; returns
    /// whether she's out (false = still aboard, so the caller keeps waiting).
    /// <paramref name="inBounds"/> is FSM_INSIDE_AREA_TRIGGER over the seat's
    /// trigger-0 (intExitTrigger) sphere — an exit outside it kills the
    /// character (CHARACTER_IGNOSTIC_WARN_KILL's IncrementMissionStatus case
    /// 0x01 flag 0x04). Host default: false (still aboard — the seatless wait
    /// never advances).</summary>
    bool Abandon(int seat, Func<int, bool> inBounds) => false;
    /// <summary>The inside-area "GET OUT"/"WARN_CALLOUT" (SPI
    /// CHARACTER_IGNOSTIC_WARN_CALLOUT/_WARN_KILL, FSMcharacter.c 8029-8086): a
    /// human seat the AI picked up asks her to leave while she's inside the
    /// mission's out-of-bounds area. CHARACTER_IGNOSTIC_WARN_CALLOUT clears
    /// intPending (losing the timer) and, if [character_menu] kill isn't "None",
    /// pins a 10-second timer; WARN_KILL (that timer expiring) speaks "You're
    /// Out of Bounds!"/"You Stupid Machine!" (kind 2/3, the escape-from-the-bucket
    /// cases) and, on a still-vehicle-occupied planted seat, issues IMM_DEATH →
    /// IncrementMissionStatus case 0x01 flag 0x04 (reason 2). Host default: no-op.</summary>
    void LeaveWarning(int seat, string sound, int priority) {}
    /// <summary>Who a human player killed (ptLastObjectToHit) since last taken:
    /// the killer SEAT, or -1 — `CHARACTER_TRIGGER_COMPLETE`'s
    /// ptLastObjectToKill && !ptLastObjectToKillOperand && IsPlayer test
    /// (FSMcharacter.c 4874/4936-4949). Host default: none.</summary>
    int KillerSeat(object victim) => -1;

    /// <summary>FSM_OPEN_GATE (case 74 → VOpenGate): on demand, move a gate
    /// mission object to the closed pose its trigger sphere's far side names —
    /// angle += 45° from the resting previous-angle about the vehicle-attribute
    /// row-3 axis (`ptVA[i*12+5], ptVA[i*12+7]`), position = the object's
    /// current position + `intTargetOffset` (SPI stores the intended end
    /// position with no terrain constraint: `origPos + vehattr[0,2]` and `+[8]`,
    /// NO ground-height follow — a terrain-anchored object's wide gates sit 13 m
    /// in their own slab (HALFLIFE_B gates 1–3, `origPos.y + vehattr[1]`
    /// = 862.02 + 13.12 = 875.14, FSMcharacter.c:11560-11564, M#13), while a
    /// planted non-terrain object's flip reads off its 3D .INI (AREA4 gate 1:
    /// highway_barrier_e `x = -355` + `intTargetOffset = -692`, `y` stays 781 —
    /// directly on the asphalt, 47 wu up in its 3D) — returning the (current,
    /// target) pose pair to step to on the sim clock in place of the in-place `.INI`
    /// rotation T80. Null = the host is not driving this gate: the in-place
    /// rotation runs unchanged.</summary>
    (Vector3 Pos, Vector3 Ang)? OpenGate(object o) => null;

    /// <summary>Bring human seat <paramref name="seat"/> through beside
    /// <paramref name="beside"/>. Host default: no-op.</summary>
    void BringThrough(int seat, int beside) {}
}
