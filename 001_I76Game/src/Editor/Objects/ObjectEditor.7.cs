using Godot;

namespace I76.Game.Editor.Objects;

public partial class ObjectEditor : Node
{
}
