using Godot;
using System;
using System.Collections.Generic;
using I76.Game.Sim;

namespace I76.Game.World;

/// Hands the shaders the player's cab box (when seen from the cockpit) and the
/// positions of the cars nearby, one pixel each.
public partial class CabClip : Node
{
   /// <summary>
   /// At most this many cars reach the shaders; the texture is this many pixels wide and later cars
   /// are dropped.
   /// </summary>
   public const int Max = 16;
   public const float Radius = 2.6f;
   const float Reach = 120f;
   public static readonly Vector3[] Positions = new Vector3[Max];
   /// The cars' instance ids, index for index with Positions.
   public static readonly ulong[] Ids = new ulong[Max];
   /// <summary>
   /// Read once at startup; "0" keeps the shader parameters from being set, though Count, Positions
   /// and Ids still update each frame.
   /// </summary>
   static readonly bool Off = System.Environment.GetEnvironmentVariable("I76_CAB_CLIP") == "0";
   public static int Count { get; private set; }
   public static Vector3 Half { get; private set; }
   public static Transform3D Inv { get; private set; } = Transform3D.Identity;

   public required Func<CarNode?> Player { get; init; }
   public required Func<IEnumerable<CarNode>> Cars { get; init; }

   Image _img;
   ImageTexture _tex;
   bool _lastOn;

   public override void _Ready()
   {
      // A high priority runs this after ordinary nodes have moved the cars, so the positions are
      // this frame's.
      ProcessPriority = 1000;
      _img = Image.CreateEmpty(Max, 1, false, Image.Format.Rgbaf);
      _tex = ImageTexture.CreateFromImage(_img);
      RenderingServer.GlobalShaderParameterSet("i76_cars", _tex);
   }

   public override void _ExitTree()
   {
      // A zero half-size switches the cab clip off in the shaders once this node is gone.
      RenderingServer.GlobalShaderParameterSet("i76_cab_half", Vector3.Zero);
      Half = Vector3.Zero;
      RenderingServer.GlobalShaderParameterSet("i76_car_count", 0);
      Count = 0;
   }

   /// The cab box in the car's space: the cockpit bounds grown by 0.1, their Z start
   /// moved to 0.85 short of the eye's Z. false when the car has no cockpit bounds.
   static bool Box(CarNode car, out Vector3 centre, out Vector3 half)
   {
      half = centre = default;
      if (car.CockpitBounds is not { } bounds)
         return false;
      var b = bounds.Grow(0.1f);
      if (System.Environment.GetEnvironmentVariable("I76_CAB_DEBUG") == "1")
         GD.Print($"cab box {b} eye {car.Eye}");
      // The box is cut to start 0.85 short of the eye along Z, so geometry behind that plane is
      // not clipped.
      var fz = car.Eye.Z - 0.85f;
      b = new Aabb(new Vector3(b.Position.X, b.Position.Y, fz),
         new Vector3(b.Size.X, b.Size.Y, b.End.Z - fz));
      centre = b.GetCenter();
      half = b.Size * 0.5f;
      return true;
   }

   public override void _Process(double delta)
   {
      var player = Player();
      bool cab = false;
      if (!Off &&
         // the player's car, seen through its current cockpit camera, not from
         // outside, not wrecked, and with a cab box
         player is { } c && c.IsInsideTree() &&
         c.CockpitCamera is { Current: true } && !c.SeenFromOutside && !c.Wrecked &&
         Box(c, out Vector3 centre, out Vector3 half))
      {
         cab = true;
         // world to cab-box space
         var inv = (c.GlobalTransform * new Transform3D(Basis.Identity, centre)).AffineInverse();
         RenderingServer.GlobalShaderParameterSet("i76_cab_inv", inv);
         RenderingServer.GlobalShaderParameterSet("i76_cab_half", half);
         Inv = inv;
         Half = half;
      }
      // Zero is sent only on the frame the clip turns off, not every frame.
      if (!cab && _lastOn && !Off)
      {
         // the cab was clipped last frame: switch the clip off
         RenderingServer.GlobalShaderParameterSet("i76_cab_half", Vector3.Zero);
         Half = Vector3.Zero;
      }
      _lastOn = cab;

      int n = 0;
      // one pixel per car, the player's first; the others only within Reach of it
      var at = player is { } pp && pp.IsInsideTree() ? pp.GlobalPosition : Vector3.Zero;
      void Add(CarNode car)
      {
         if (n == Max || !car.IsInsideTree() || !car.Visible)
            return;
         var p = car.GlobalPosition;
         // The first car, normally the player, is never dropped for distance.
         if (n > 0 && p.DistanceSquaredTo(at) > Reach * Reach)
            return;
         Positions[n] = p;
         Ids[n] = car.GetInstanceId();
         // Alpha carries the radius; the texture is Rgbaf, so world positions keep full float
         // precision.
         _img.SetPixel(n++, 0, new Color(p.X, p.Y, p.Z, Radius));
      }
      if (player != null)
         Add(player);
      foreach (var other in Cars())
         if (other != player)
            Add(other);
      Count = n;
      if (Off)
         return;
      // With no cars the texture keeps old pixels; a count of zero makes them unused.
      if (n > 0)
         _tex.Update(_img);
      RenderingServer.GlobalShaderParameterSet("i76_car_count", n);
   }
}
