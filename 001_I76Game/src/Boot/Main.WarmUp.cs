using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Godot;
using I76.Sim.Vehicles;
using I76.Game.Editor;
using I76.Game.Sim;
using I76.Game.World;

namespace I76.Game.Boot
{
    public partial class Main
    {
        /// <summary>
        /// Runs the combat effects, a stand-in car's death and the drop shadows once,
        /// out of sight below the camera and behind a paused tree, a step per frame,
        /// so that their first real use does not hitch.
        /// </summary>
        private IEnumerable<object> WarmUpEffects(bool sliced)
        {
            if (System.Environment.GetEnvironmentVariable("I76_NO_WARMUP") == "1")
                yield break;
            var camera = GetViewport().GetCamera3D();
            // Without a camera there is no out-of-sight place to put the effects, so nothing is
            // warmed.
            if (camera is null)
                yield break;
            // In a playtest each look (1997 or modern) is warmed only once,
            // unless I76_WARM_AGAIN asks for it again.
            if (EditorSession.Playtest && (_warmedLooks & (_mode1997 ? 2 : 1)) != 0
                && System.Environment.GetEnvironmentVariable("I76_WARM_AGAIN") != "1")
            {
                GD.Print("effects warm-up: done already in this look");
                yield break;
            }
            // The look is marked warmed before any work, so a run that stops early still counts.
            // Bit 2 stands for the 1997 look and bit 1 for the modern one.
            _warmedLooks |= _mode1997 ? 2 : 1;

            var started = Stopwatch.GetTimestamp();
            // The earlier pause state is kept so that play resumes only if it was running before.
            var pausedWas = GetTree().Paused;
            GetTree().Paused = true;
            // The effects play 400 units below the camera, where the camera cannot see them.
            var at = camera.GlobalPosition + Vector3.Down * 400f;

            if (_combatView is CombatView cv)
                foreach (var turn in cv.WarmSteps(at))
                    yield return turn;
            MissionBuilder.Trace("warm-up: blasts");
            yield return null;
            _combatView?.WarmImpacts(at);
            MissionBuilder.Trace("warm-up: impacts");
            yield return null;
            _combatView?.WarmExplosions();
            MissionBuilder.Trace("warm-up: explosions");
            yield return null;

            // A stand-in copy of the player's car (never a helicopter) is built
            // below the camera and its death is warmed on it.
            CarNode stage = null;
            if (_car is CarNode stock && stock.Definition is string stockDef
                && stock.Sim is Vehicle stockSim && !stockSim.IsHeli
                && _builder is MissionBuilder mb && mb.CarParts.Get(stockDef) is CarPartsCache.Parts stockParts)
            {
                // Modern follows the current look, so the death effects warmed are the ones this
                // look will use.
                stage = new CarNode { Name = "WarmStage", Definition = stockDef, Modern = !_mode1997 };
                AddChild(stage);
                stage.Init(stockSim, stockParts.Body);
                stage.GlobalPosition = at;
                MissionBuilder.Trace("warm-up: a stand-in car");
                yield return null;
                _damageView?.Warm(stage);
                MissionBuilder.Trace("warm-up: its death");
                yield return null;
            }

            // Every view is let run while the tree is paused, and its own
            // process mode is put back afterwards.
            var present = new List<Node>();
            Collect(this, present);
            // Each runner entry is the node's original process mode, kept at the same index as in
            // present so the later restore can pair them.
            var runners = present.Select(n => n.ProcessMode).ToList();
            if (sliced && _drops is not null) _drops.GrowPerFrame = 24;
            foreach (var view in present)
            {
                view.ProcessMode = ProcessModeEnum.Always;
                if (sliced)
                {
                    MissionBuilder.Trace($"warm-up: {view.Name}'s first frame");
                    yield return NextFrame;
                }
            }

            // The shadows get up to sixty frames to grow in, then the rest at once.
            if (sliced && _drops is DropShadows drops)
            {
                for (var i = 0; i < 60 && drops.Growing; i++)
                    yield return NextFrame;
                // Whatever is left of the shadows is grown in a single frame.
                drops.GrowPerFrame = int.MaxValue;
            }
            // These four frames let the last views run before their modes are put back.
            for (var i = 0; i < 4; i++)
                yield return NextFrame;
            for (var i = 0; i < present.Count; i++)
                if (GodotObject.IsInstanceValid(present[i])) present[i].ProcessMode = runners[i];

            if (stage is not null)
            {
                _damageView?.EndWarm(stage);
                stage.QueueFree();
            }
            _combatView?.EndWarm();

            GetTree().Paused = pausedWas;
            // The elapsed ticks are turned into milliseconds. For example, 5,000,000 ticks at a
            // frequency of 10,000,000 per second is 500 ms.
            GD.Print($"effects warmed up in {(Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency:0} ms");
        }
    }
}
