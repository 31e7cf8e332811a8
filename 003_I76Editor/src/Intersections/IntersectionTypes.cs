/*
 * Junction piece shapes, pass kinds and road-end treatments; RoadEnd gives three values second
 * names.
 */
namespace I76.Editor.Intersections;

public enum PassKind { Through, End }

public enum PieceShape { T, X, ForkRight, ForkLeft, Strip, Cap, TurnAround, Y }

public enum RoadEnd { Open, Cap, TurnAround, ToDirt, None = Open, Turn = TurnAround, Transition = ToDirt }
