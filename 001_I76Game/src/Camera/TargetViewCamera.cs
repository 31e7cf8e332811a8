using Godot;
using I76.Game.Sim;
using I76.Sim.Math;
using I76.Sim.Vehicles;
using I76.Sim.Views;
using I76.Sim.Weapons;
using Numerics = System.Numerics;
namespace I76.Game.Camera
{
    /// The two periscopes: a target view of whatever the radar has up, and, while a
    /// round is in the air, a projectile view riding it.
    public partial class TargetViewCamera : Camera3D
    {
        float _timer;
        Numerics.Vector3 _seen;
        Round _round;           // the ridden round
        Numerics.Vector3 _roundPos;
        private int _epoch = MouseCamera.ZoomEpoch;
        private float _wheelTarget = MouseCamera.ZoomOf(ViewZoom.Kind.Target);
        private float _wheelRound = MouseCamera.ZoomOf(ViewZoom.Kind.Round);
        private Rows _roundRot = Rows.Identity;

        public enum View { Target, Reverse, Projectile }

        public TargetViewCamera()
        {
            Near = 0.25f;
            Far = 20000f;
            Fov = 73.74f;
        }

        /// The ridden round's spot, relative to the origin; null outside the projectile view.
        public Vector3? Subject =>
            Current && Mode == View.Projectile && _round != null
                ? Coords.ToGodot(_roundPos - (Origin?.Invoke() ?? default))
                : null;
        public View Mode { get; private set; } = View.Target;
        /// The player's car; null while there is none.
        public Node3D Player => PlayerNode?.Invoke();
        public System.Func<Node3D> PlayerNode { get; set; }
        /// The vehicle the radar has up. Null = no radar, no track.
        public System.Func<Vehicle> RadarTarget { get; set; }
        /// Vehicle → node. Null while that car has no node yet.
        public System.Func<Vehicle, Node3D> CarOf { get; set; }
        /// The newest round fired.
        public System.Func<Round> LatestRound { get; set; }
        /// True while the round is still tracked.
        public System.Func<Round, bool> InFlight { get; set; }
        /// The world origin, and the frame's lerp alpha between a round's previous and current position.
        public System.Func<Numerics.Vector3> Origin { get; set; }
        public System.Func<float> Alpha { get; set; }
        /// The ground height under a point.
        public System.Func<float, float, float> Ground { get; set; }
        public System.Action Expired { get; set; }

        /// <summary>
        /// The countdown is 1 s for the projectile view and 3 s for the target view; each view
        /// restarts it at that same value while its subject holds.
        /// </summary>
        public void Start(View mode, Round round = null)
        {
            Mode = mode;
            _round = round;
            // Each expiry path in _Process raises Expired once the timer reaches zero or below.
            _timer = mode == View.Projectile ? 1f : 3f;
            Numerics.Vector3 origin = Origin?.Invoke() ?? default;
            if (mode == View.Projectile && round != null)
            {
                Remember(round, origin);
                return;
            }
            Vehicle target = RadarTarget?.Invoke();
            if (target != null) _seen = Where(target, origin);
        }

        /// Where the target is: its node when it has a live one, else its simulated position.
        Numerics.Vector3 Where(Vehicle target, Numerics.Vector3 origin)
        {
            Node3D node = CarOf?.Invoke(target);
            if (node == null || !GodotObject.IsInstanceValid(node)) return target.Pos.ToVector3();
            return origin + Coords.ToGame(node.GlobalPosition);
        }

        void Remember(Round round, Numerics.Vector3 origin)
        {
            // An unwired Alpha gives 1, so the round shows at its current position with no blend.
            float alpha = Alpha?.Invoke() ?? 1f;
            // Blend between ticks, e.g. PrevPos 10, Pos 20, alpha 0.25 gives 12.5.
            _roundPos = round.PrevPos + (round.Pos - round.PrevPos) * alpha;
            _roundRot = round.Rot;
        }

        public override void _Process(double delta)
        {
            if (!Current) return;
            Node3D player = Player;
            if (player == null) return;
            Fov = ViewFov.Main;
            float dt0 = Mathf.Clamp((float)delta, 0.001f, 0.2f);
            // A changed epoch means the zoom was reset elsewhere, so the eased values jump
            // straight to the new targets instead of sliding.
            if (_epoch != MouseCamera.ZoomEpoch)
            {
                _epoch = MouseCamera.ZoomEpoch;
                _wheelTarget = MouseCamera.ZoomOf(ViewZoom.Kind.Target);
                _wheelRound = MouseCamera.ZoomOf(ViewZoom.Kind.Round);
            }
            // Ease toward the wheel target at rate 9, using the delta clamped to 0.001–0.2 s so a
            // stalled frame cannot overshoot.
            _wheelTarget = ChaseZoom.Ease(_wheelTarget, MouseCamera.ZoomOf(ViewZoom.Kind.Target), dt0, 9f);
            _wheelRound = ChaseZoom.Ease(_wheelRound, MouseCamera.ZoomOf(ViewZoom.Kind.Round), dt0, 9f);
            if (Controls.Down("zoom_factor_reset"))
                MouseCamera.ResetZoom(Mode == View.Projectile ? ViewZoom.Kind.Round : ViewZoom.Kind.Target);

            float dt = Mathf.Clamp((float)delta, 0.001f, 0.2f);

            // Null unwired: the origin stays at zero.
            Numerics.Vector3 origin = Origin?.Invoke() ?? default;

            if (Mode == View.Projectile)
            {
                // The countdown holds while the ridden round is still the newest one.
                Round latest = LatestRound?.Invoke();
                // Once a newer round is fired, or none is reported, the view lingers at most one
                // second before expiring.
                if (latest != null && latest == _round) _timer = 1.0f;
                else
                {
                    _timer -= dt;
                    if (_timer <= 0f) { Expired?.Invoke(); return; }
                }
                // Once the round stops being tracked, its last blended pose is kept and the camera
                // holds there.
                if (_round != null && (InFlight?.Invoke(_round) ?? false))
                    Remember(_round, origin);
                (Numerics.Vector3 roundEye, Numerics.Vector3 roundFwd, Numerics.Vector3 roundUp) = TargetViews.Projectile(_roundPos - origin, _roundRot,
                    _wheelRound);
                Place(roundEye, roundFwd, roundUp);
                return;
            }

            // Losing the radar target keeps the last seen spot for up to 3 s.
            Vehicle target = RadarTarget?.Invoke();
            if (target != null)
            {
                _timer = 3f;
                _seen = Where(target, origin);
            }
            else
            {
                _timer -= dt;
                if (_timer <= 0f) { Expired?.Invoke(); return; }   // stale target: switch, don't hold
            }

            Numerics.Vector3 cam = Coords.ToGame(player.GlobalPosition);
            Numerics.Vector3 seen = _seen - origin;
            (Numerics.Vector3 eye, Numerics.Vector3 fwd) = Mode == View.Reverse
                ? TargetViews.Look(seen, cam, Ground, _wheelTarget)
                : TargetViews.Look(cam, seen, Ground, _wheelTarget);
            Place(eye, fwd, TargetViews.Up);
        }

        void Place(Numerics.Vector3 eye, Numerics.Vector3 fwd, Numerics.Vector3 up)
        {
            Vector3 f = Coords.ToGodot(fwd);
            Vector3 u = Coords.ToGodot(up);
            if (f.LengthSquared() < 1e-8f) return;          // degenerate: keep the last pose
            // A forward nearly parallel to up makes LookingAt degenerate, so Right stands in as
            // up.
            if (Mathf.Abs(f.Normalized().Dot(u.Normalized())) > 0.999f) u = Vector3.Right;
            GlobalTransform = new Transform3D(Basis.LookingAt(f, u), Coords.ToGodot(eye));
        }
    }
}
