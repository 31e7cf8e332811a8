/*
 * Looks up the builtin calls a .fsm script may make, and the kind of argument each position takes.
 * Standard holds the builtin names in registry order, and Known adds "playScene" at the end. Sig
 * maps each name to a signature string with one letter per argument. IsKnown, Arity and SlotOf
 * read only Sig. Canonical scans Known in order and returns the first name that matches regardless
 * of case. So a name's correct spelling comes from one list, and its arity and slots come from the
 * other.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace I76.Formats.Fsm;

/// <summary>
/// The builtin names a script may call, and the slot type each of their arguments takes.
/// </summary>
public static class FsmVocabulary
{
    // ---------- the .fsm standard library: builtins, in registry order -------------
    public static readonly IReadOnlyList<string> Standard = new[] {
        "null", "behave", "attack", "sit", "goto", "follow", "guard", "evade", "driveControl",
        "camObjObj", "camObjDir", "camPosObj", "camPosDir", "camTransObj", "camTransDir", "do",
        "set", "inc", "dec", "rand", "success", "successAll", "fail", "failAll", "reveal",
        "playMovie", "setId", "setHeliHeight", "setSkill", "setAgg", "setUserRadar", "setSiren",
        "setAvoid", "whoAttacked", "whoRammed", "whoShot", "nearestEnemy", "nearestBlg", "destroy",
        "control", "controlAll", "startTimer", "cb", "teleport", "teleportOffset", "triggerGate",
        "toggleAvoid", "cbFrom", "salvage", "pushCam", "popCam", "setMaxAttackers", "true", "false",
        "failAllObj", "isEqual", "isGreater", "isLesser", "isEqualId", "timeLesser", "timeGreater",
        "test", "isWithin", "isWithinNav", "isWithinSqNav", "isWithinEnemy", "isAttacked", "isShot",
        "isRammed", "hpLesser", "isDead", "allBlgDead", "allEnemyDead", "ammoLesser", "isArrived",
        "isAtFollow", "camIsArrived", "controlDone", "isLit", "isCBEmpty", "canSee", "isAirborne",
        "isKeypress", "camF12", "killCB", "cbPrior", "cbFromPrior", "isGroovesFault",
        "setLights", "hide", "startCar", "race", "setArtillery", "setArtilleryRate", "stopCB",
    };

    /// <summary>The standard library names plus "playScene".</summary>
    public static IEnumerable<string> Known => Standard.Append("playScene");

    // Argument slot types per builtin, one letter per argument: O actor, V value, N path, S sound, W out,
    // A out-actor.
    const string NoArgs = "";
    /// <summary>
    /// Keys are compared with OrdinalIgnoreCase, so "GOTO" and "goto" reach the same "ONV" entry.
    /// The string's length is the arity: Arity("goto") returns 3. SlotOf turns each letter into a
    /// slot, so SlotOf("goto", 1) returns Path and SlotOf("goto", 5) returns Value because the
    /// index is past the end. Any letter besides O, N, S, W and A, including V, becomes Value. For
    /// example, "follow" = "OOOVVV" gives six arguments, with Actor at 0–2 and Value at 3–5. NoArgs
    /// entries have arity 0, so every index falls back to Value. The indexer-style initializer
    /// overwrites a repeated key rather than throwing.
    /// </summary>
    static readonly Dictionary<string, string> Sig = new(StringComparer.OrdinalIgnoreCase) {
        ["null"] = NoArgs,                       ["behave"] = "OV", ["attack"] = "OOV", ["sit"] = "O",                      ["goto"] = "ONV",
        ["guard"] = "OO", ["do"] = "OV",          ["set"] = "WV",   ["inc"] = "W",                         ["dec"] = "W",
        ["rand"] = "WV",  ["whoRammed"] = "OA",   ["whoShot"] = "OA", ["startTimer"] = "W",                   ["success"] = "V",
        ["successAll"] = "V", ["fail"] = "V",     ["failAll"] = "V",  ["failAllObj"] = "VV",                   ["cb"] = "S",
        ["cbPrior"] = "SV",   ["cbFromPrior"] = "SOV", ["playScene"] = NoArgs, ["nearestEnemy"] = "OA",       ["nearestBlg"] = "OA",
        ["true"] = NoArgs,    ["false"] = NoArgs,  ["isEqual"] = "VV",  ["isGreater"] = "VV",                     ["isLesser"] = "VV",
        ["test"] = "OV",      ["isWithin"] = "OOV", ["isShot"] = "O",   ["hpLesser"] = "OVV",                     ["ammoLesser"] = "OVV",
        ["isRammed"] = "O",   ["isDead"] = "O",    ["isLit"] = "O",     ["timeGreater"] = "VV",                    ["timeLesser"] = "VV",
        ["isArrived"] = "O",  ["isEqualId"] = "OO", ["isWithinNav"] = "NOV", ["isWithinSqNav"] = "NOV",          ["isWithinEnemy"] = "OV",
        ["isAttacked"] = "O", ["whoAttacked"] = "OA", ["setId"] = "WV",  ["follow"] = "OOOVVV",                   ["teleport"] = "ONVV",
        ["destroy"] = "O",    ["playMovie"] = "S", ["pushCam"] = NoArgs, ["popCam"] = NoArgs,                        ["camObjObj"] = "OVVVO",
        ["camObjDir"] = "OVVVVVV", ["camPosObj"] = "NVO", ["camPosDir"] = "NVVVV", ["camTransObj"] = "NVVO",         ["camF12"] = "OOVV",
        ["camTransDir"] = "NVVVVV", ["camIsArrived"] = NoArgs, ["isKeypress"] = NoArgs, ["triggerGate"] = "O",      ["evade"] = "ONVO",
        ["toggleAvoid"] = "O", ["allBlgDead"] = NoArgs,  ["allEnemyDead"] = "O", ["setHeliHeight"] = "OV",          ["setSkill"] = "OVV",
        ["isAtFollow"] = "O", ["control"] = "OVV",     ["controlAll"] = "OVVVVVV", ["driveControl"] = "O",          ["controlDone"] = "O",
        ["reveal"] = "V",    ["isCBEmpty"] = NoArgs,  ["setAgg"] = "OV",       ["setUserRadar"] = "V",      ["cbFrom"] = "SO",
        ["killCB"] = NoArgs, ["salvage"] = "S", ["setSiren"] = "OV",         ["setAvoid"] = "OV",        ["setMaxAttackers"] = "OV",
        ["canSee"] = "OO",   ["isAirborne"] = "O", ["teleportOffset"] = "ONVVVV", ["isGroovesFault"] = "O",         ["hide"] = "O",
        ["startCar"] = "O",  ["setLights"] = "OV", ["race"] = "ONVO",        ["setArtillery"] = "OV",    ["setArtilleryRate"] = "OV",
        ["stopCB"] = NoArgs,
    };

    /// <summary>
    /// <see langword="true"/> for a known builtin name (case-insensitive), else <see langword="false"/>.
    /// </summary>
    public static bool IsKnown(string name) => Sig.ContainsKey(name);

    /// <summary>
    /// The builtin's declared arity, or -1 for an unknown name (case-insensitive).
    /// </summary>
    public static int Arity(string name) => Sig.TryGetValue(name, out var s) ? s.Length : -1;

    /// <summary>
    /// The slot type of argument <paramref name="i"/> of a builtin; <see cref="FsmSlot.Value"/> past the arity
    /// or for an unknown name.
    /// </summary>
    public static FsmSlot SlotOf(string name, int i) =>
        Sig.TryGetValue(name, out var s) && i < s.Length
            ? s[i] switch {
                'O' => FsmSlot.Actor, 'N' => FsmSlot.Path, 'S' => FsmSlot.Sound,
                'W' => FsmSlot.Out, 'A' => FsmSlot.OutActor, _ => FsmSlot.Value,
            }
            : FsmSlot.Value;

    /// <summary>
    /// The canonical spelling of a builtin name matched case-insensitively, or <see langword="null"/> if unknown.
    /// </summary>
    public static string Canonical(string name) =>
        Known.FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
}
