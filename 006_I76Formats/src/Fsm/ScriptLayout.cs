using System;
using System.Collections.Generic;
using System.Linq;

namespace I76.Formats.Fsm;

/// <summary>The flat layout of a script, for the writers: every step's continuation and, when it is the tail of a <c>repeat</c>,
/// its back-edge — plus the recovery of the nested <c>repeat</c>/arm shape from that flat graph, which the script language's
/// own writer needs and the flat-pipeline ones do not.</summary>
public static class ScriptLayout
{
    /// <summary>The target that stops the script rather than naming a step.</summary>
    public const int Stop = -1;

    /// <summary>A step's position in the flat array, with its continuation and back-edge filled in.</summary>
    public sealed class Flat
    {
        public required ScriptStep Step { get; init; }
        /// <summary>This step's slot in the flat array.</summary>
        public int Index { get; init; }
        /// <summary>Where falling off this step (no rule fired) goes: the next step, or — when this is the tail of an
        /// enclosing <c>repeat</c> — its head again.</summary>
        public int Cont { get; set; }
        /// <summary>When falling through runs straight on to another step rather than looping: that step; <c>null</c> at the
        /// end of a list of steps.</summary>
        public int? Next { get; set; }
        /// <summary>For a step inside a <c>repeat</c>: the head of its innermost loop and where the loop continues once left.</summary>
        public (int Head, int End)? Loop { get; set; }
    }

    /// <summary>Flattens an entry state's steps for the binary format: the steps in textual order, with each one's continuation,
    /// and each rule arm's first step.</summary>
    public static (List<Flat> Flat, Dictionary<ScriptRule, int> Arms) Flatten(List<ScriptNode> steps)
    {
        // first maps each step and each repeat to its slot; a repeat shares the slot of its body's
        // first step, so jumps to either land on the same flat entry.
        var (first, flat, arms) = (new Dictionary<ScriptNode, int>(), new List<Flat>(), new Dictionary<ScriptRule, int>());
        // An empty script flattens to nothing rather than throwing, unlike an empty repeat or arm
        // body below.
        if (steps.Count == 0)
        {
            return (flat, arms);
        }
        Assign(steps);
        // The top level continues to Stop (-1) when it falls off its last step, and sits inside no
        // loop.
        Link(steps, -1, null);
        return (flat, arms);

        // Pass 1: every step draws its slot in the flat array, in textual order (a rule's own nested bodies right after the step
        // that opens them), and every repeat takes the slot of its body's first step: a jump to a repeat's head is a jump to the
        // first step of its body, since the repeat isn't a step at all, but a shape.
        void Assign(List<ScriptNode> nodes)
        {
            if (nodes.Count == 0)
            {
                throw new ScriptError("an empty list of steps (a repeat or a branch needs at least one)");
            }
            foreach (var node in nodes)
            {
                switch (node)
                {
                    case ScriptStep step:
                        // The slot is recorded before the rule bodies are assigned, so a step
                        // always precedes its own nested arms in the flat array.
                        first[node] = flat.Count;
                        flat.Add(new Flat { Step = step, Index = flat.Count });
                        foreach (var rule in step.Rules)
                        {
                            if (rule.Steps is not null)
                            {
                                Assign(rule.Steps);
                                // Assign has already placed the body, so its first node is in the
                                // map; an arm opening with a repeat resolves to that repeat's
                                // first step.
                                arms[rule] = first[rule.Steps[0]];
                            }
                        }
                        break;
                    case ScriptRepeat repeat:
                        Assign(repeat.Steps);
                        // Safe to read after the recursive Assign, which throws on an empty body,
                        // so Steps[0] exists.
                        first[node] = first[repeat.Steps[0]];
                        break;
                }
            }
        }

        // Pass 2: every step's continuation, and where its fall-through goes; a repeat's tail gets the back-edge; a rule's nested
        // body is read the same way as the script around it and continues where its step does.
        void Link(List<ScriptNode> nodes, int after, (int Head, int End)? loop)
        {
            for (var i = 0; i < nodes.Count; i++)
            {
                // Fall-through is the following sibling's slot, not flat index + 1, since nested
                // arm bodies are laid out in between.
                var fall = i + 1 < nodes.Count ? (int?)first[nodes[i + 1]] : null;
                // The last node of a list inherits its parent's continuation: Stop at the top, the
                // step after the rule's owner in an arm, or the head in a repeat.
                var cont = fall ?? after;
                switch (nodes[i])
                {
                    case ScriptStep step:
                        var entry = flat[first[step]];
                        entry.Cont = cont;
                        entry.Next = fall;
                        entry.Loop = loop;
                        foreach (var rule in step.Rules)
                        {
                            if (rule.Steps is not null)
                            {
                                // An arm's body ends where the owning step would have gone, and
                                // stays in the same loop, since arms open no loop of their own.
                                Link(rule.Steps, cont, loop);
                            }
                        }
                        break;
                    case ScriptRepeat repeat:
                        var head = first[repeat];
                        // Inside the repeat, falling off the tail goes back to the head; the
                        // loop's End is where the repeat itself would continue. Example: a repeat
                        // at slots 3–5 followed by slot 6 links its tail with Cont 3 and Loop (3,
                        // 6).
                        Link(repeat.Steps, head, (head, cont));
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Recover the script's shape — the nested <c>repeat</c> and arm blocks — from the flat graph of each state's outgoing
    /// targets, so a writer can emit the script language rather than a flat pile of <c>to</c>s. A state that a later state
    /// jumps back to opens a <c>repeat</c> reaching to the last such state. A state with forward targets is read as a dispatch:
    /// every candidate end of its arms is tried, the arms' heads being its targets in between, in ascending order and in the
    /// order they appear among its targets; each candidate is scored by the transitions that its nesting would leave out, and
    /// the lowest score wins, the earlier candidate on a tie. A state that no candidate fits lays flat.
    /// </summary>
    public sealed class Structurer(IReadOnlyList<IReadOnlyList<int>> targets)
    {
        /// <summary>Per dispatching state, its arms: the arm's position among the state's targets, its first state, and the
        /// state just past its body.</summary>
        public Dictionary<int, List<(int Value, int State, int Next)>> Arms { get; } = [];

        /// <summary>An arm's nested body, keyed by (source state, the arm's own first state).</summary>
        public Dictionary<(int State, int Arm), List<Node>> Branches { get; } = [];

        /// <summary>The structured nest, from state 0 over all states.</summary>
        public List<Node> Run() => Seq(0, targets.Count, []);

        /// <summary>The end of the loop whose head is <paramref name="i"/>: the farthest state within the stretch
        /// [<paramref name="i"/>, <paramref name="end"/>) still jumping back to it, or <c>null</c> when none does.</summary>
        private int? LoopEnd(int i, int end)
        {
            int? bestEnd = null;
            // Scanning to the end keeps the last match, so the loop spans every later state in the
            // stretch that jumps back to i.
            for (var j = i + 1; j < end; j++)
            {
                if (targets[j].Contains(i))
                {
                    bestEnd = j;
                }
            }
            return bestEnd;
        }

        private List<Node> Seq(int i, int end, List<(int Head, int End)> loops)
        {
            var nodes = new List<Node>();
            while (i < end)
            {
                // A head already being structured as a loop is not reopened, otherwise the
                // recursive Seq would wrap the same head forever.
                if (LoopEnd(i, end) is { } loopEnd && !loops.Any(x => x.Head == i))
                {
                    // The inner loop's recorded End is one past its tail, the state the loop
                    // leaves to.
                    nodes.Add(new RepeatNode(Seq(i, loopEnd + 1, [.. loops, (i, loopEnd + 1)])));
                    i = loopEnd + 1;
                    continue;
                }
                nodes.Add(new StateNode(i));
                i = State(i, end, loops);
            }
            return nodes;
        }

        private int State(int s, int end, List<(int Head, int End)> loops)
        {
            var targetsAtS = targets[s];
            // Only a jump skipping at least one state and landing inside the stretch makes a
            // dispatch; jumps to s + 1, backward, or beyond end leave the state flat.
            if (!targetsAtS.Any(t => t > s + 1 && t < end))
            {
                return s + 1;
            }
            // Loop heads and ends are reachable from anywhere inside the loop, so jumps to them
            // never count against a nesting.
            var declared = loops.SelectMany(x => new[] { x.Head, x.End }).ToHashSet();

            // Try each candidate end of the arms; score by the transitions the nesting would leave out, keeping the earliest
            // of the lowest.
            (int Out, int End, List<int> Heads, List<int> Rank)? best = null;
            // cand may equal end, letting the last arm run to the end of the enclosing stretch.
            for (var cand = s + 2; cand <= end; cand++)
            {
                var prefixOk = true;
                for (var j = s + 1; j < cand && prefixOk; j++)
                {
                    foreach (var t in targets[j])
                    {
                        // Every state between s and cand must jump only within (s, cand], to
                        // itself, to Stop or to a loop bound; otherwise nesting would cut an edge
                        // out of the block.
                        if (t != -1 && t != j && !declared.Contains(t) && (t <= s || t > cand))
                        {
                            prefixOk = false;
                            break;
                        }
                    }
                }
                if (!prefixOk)
                {
                    continue;
                }
                var heads = targetsAtS.Where(t => t > s && t < cand).Distinct().Order().ToList();
                // The first arm must start right after s, so no state between s and the first arm
                // is left unowned.
                if (heads.Count == 0 || heads[0] != s + 1)
                {
                    continue;
                }
                // rank holds each head's first position among s's targets; heads must appear in
                // ascending target order as well as ascending state order.
                var rank = heads.Select(a => targets[s].ToList().IndexOf(a)).ToList();
                var ordered = true;
                for (var r = 1; r < rank.Count; r++)
                {
                    if (rank[r] < rank[r - 1])
                    {
                        ordered = false;
                    }
                }
                if (!ordered)
                {
                    continue;
                }

                // Transitions left out: the state's own targets that are neither an arm's head, the end of the arms, itself,
                // a stop nor a loop bound, and every jump inside an arm's body that isn't to the next state in order.
                var indirect = 0;
                for (var r = 0; r < targetsAtS.Count; r++)
                {
                    // A target is free when it is the chosen end, a stop, a self-loop, a loop
                    // bound, or the arm position an arm head takes.
                    if (targetsAtS[r] != -1 && targetsAtS[r] != s && targetsAtS[r] != cand && !declared.Contains(targetsAtS[r]) && !rank.Contains(r))
                    {
                        indirect++;
                    }
                }
                for (var idx = 0; idx < heads.Count; idx++)
                {
                    var a = heads[idx];
                    var bodyEnd = idx + 1 < heads.Count ? heads[idx + 1] : cand;
                    for (var j = a; j < bodyEnd; j++)
                    {
                        foreach (var t in targets[j])
                        {
                            // Inside an arm, the expected next state is j + 1 until the body's
                            // last state, whose expected next is the end of the whole dispatch,
                            // not the following arm.
                            if (t != -1 && t != j && !declared.Contains(t) && t != (j + 1 < bodyEnd ? j + 1 : cand))
                            {
                                indirect++;
                            }
                        }
                    }
                }
                // Strict less-than keeps the earliest candidate on a tie.
                if (best is null || indirect < best.Value.Out)
                {
                    best = (indirect, cand, heads, rank);
                }
            }

            if (best is not { } chosen)
            {
                return s + 1; // no reading fits: this state just lays flat with the layer's `to`s
            }
            var dispatchEnd = chosen.End;
            var bodyHeads = chosen.Heads;
            var ranks = chosen.Rank;
            var arms = new List<(int Value, int State, int Next)>();
            for (var idx = 0; idx < bodyHeads.Count; idx++)
            {
                var o = bodyHeads[idx];
                var bodyEnd = idx + 1 < bodyHeads.Count ? bodyHeads[idx + 1] : dispatchEnd;
                // Value is the arm's position among s's targets, which is what a writer matches
                // against the rule order.
                arms.Add((ranks[idx], o, bodyEnd));
            }
            Arms[s] = arms;
            foreach (var (_, o, bodyEnd) in arms)
            {
                // Arms nest under the same loops as their dispatch, not a new one.
                Branches[(s, o)] = Seq(o, bodyEnd, loops);
            }
            // The stretch resumes after the last arm, so states inside the arms never appear at
            // this level.
            return dispatchEnd;
        }

        public abstract record Node;
        public sealed record StateNode(int State) : Node;
        /// <summary>A repeat block: its body's first state is its head.</summary>
        public sealed record RepeatNode(List<Node> Body) : Node;
    }
}
