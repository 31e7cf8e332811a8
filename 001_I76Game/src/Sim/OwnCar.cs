namespace I76.Game.Sim;

/// <summary>The own-car rule: whether the player's car body is drawn for the view in use.</summary>
public static class OwnCar
{
    /// <summary>Drawn unless the view sits in the cab: outside the car, seen from outside, or in the
    /// hood view (the orbit preset) the hull shows.</summary>
    public static bool Drawn(bool inCar, bool hoodView, bool outside) => !inCar || outside || hoodView;
}
