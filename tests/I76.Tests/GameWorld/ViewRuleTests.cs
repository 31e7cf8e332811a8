using I76.Game;
using I76.Game.Ui;
using I76.Sim.Damage;
using I76.Sim.Vehicles;
using I76.Sim.Views;
using Xunit;

namespace I76.Tests.GameWorld;

/// <summary>The rules the mission's views rest on: which view the wheel zooms after a camera
/// switch, and the target bar drawn from the sim's health.</summary>
public class ViewRuleTests
{
    [Fact]
    public void SwitchingToAnotherViewResetsTheZoomsButAnOverlayOrTheSameViewDoesNot()
    {
        // Chase camera taken (Main's TrackViewForZoom): a new view resets all zooms.
        Assert.Equal((ViewZoom.Kind.ChaseTrail, true), MouseCamera.TrackView(null, ViewZoom.Kind.ChaseTrail, false, false));
        // The same view again, and any switch under a menu overlay, keep the zoom and the remembered view.
        Assert.Equal((ViewZoom.Kind.ChaseTrail, false), MouseCamera.TrackView(ViewZoom.Kind.ChaseTrail, ViewZoom.Kind.ChaseTrail, false, false));
        Assert.Equal((ViewZoom.Kind.ChaseTrail, false), MouseCamera.TrackView(ViewZoom.Kind.ChaseTrail, ViewZoom.Kind.Overhead, true, false));
        // The kept-zoom setting switches without resetting; the cockpit (no wheel view) never resets.
        Assert.Equal((ViewZoom.Kind.Overhead, false), MouseCamera.TrackView(ViewZoom.Kind.ChaseTrail, ViewZoom.Kind.Overhead, false, true));
        Assert.Equal(((ViewZoom.Kind?)null, false), MouseCamera.TrackView(ViewZoom.Kind.Overhead, null, false, false));
    }

    [Fact]
    public void TheTargetBarFollowsTheSimsHealthInWidthAndColour()
    {
        // The HUD's target bar: TargetIndicator takes HealthGauge.Fraction of the sim's vehicle.
        var v = new Vehicle { Emplacement = new EmplacementState { Hp = 100, MaxHp = 400 } };
        float Bar() => TargetHealthBar.Percent(HealthGauge.Fraction(v));
        Assert.Equal(25f, Bar(), 3);
        Assert.Equal((0, 15), (TargetHealthBar.Band(Bar()), TargetHealthBar.Width(Bar())));   // red, 30*sqrt(1/4)
        v.Emplacement.Hp = 200;
        Assert.Equal(1, TargetHealthBar.Band(Bar()));                                          // yellow
        v.Emplacement.Hp = 400;
        Assert.Equal((3, 30), (TargetHealthBar.Band(Bar()), TargetHealthBar.Width(Bar())));   // full
        v.Emplacement.Hp = 0;                                                                   // floor 0.1%: still a sliver
        Assert.Equal((0.1f, 1), (Bar(), TargetHealthBar.Width(Bar())));
    }
}
