using Godot;

namespace I76.Game.Editor.Objects;

/// <summary>
/// The side panel for the Object layer.
/// </summary>
public partial class ObjectEditor: Node
{
    enum DragKind
    {
        None,
        /// <summary>
        /// Button is down on an object but hasn't moved far enough yet to count as a drag.
        /// </summary>
        PendingMove,
        Move,
        Box,
    }
}
