namespace I76.Formats.Mission.Edit;

/// <summary>What a map object is for, as <see cref="MapObject.Role"/> tells it from its type and name.</summary>
public enum MapRole { Object, Spawn, Regen, Checkpoint, Flag }
