/*
 * Undo and redo steps for the object layer. Each command keeps what it needs to move objects
 * between two states: their list positions, their poses before and after, or their data bytes
 * before and after. The object commands call only ObjectLayer members and never read the document
 * argument. Remove performs its removal as it is built, while Place records positions of items
 * that must already be in the layer. Group chains any IEditCommand instances into one step.
 */
using System.Numerics;
using I76.Editor.Objects;

namespace I76.Editor.Objects;

/// <summary>What kind of change was made to an object.</summary>
public enum ChangeKind { Added, Removed, Changed, Moved = Changed }

public static class ObjectCommands
{
    /// <summary>Place a batch of objects.</summary>
    public sealed class Place : ObjectCommand
    {
        private readonly ObjectLayer _layer;
        private readonly IReadOnlyList<EditObject> _items;
        /// <summary>
        /// Layer position of each item, parallel to _items and captured when the command is built;
        /// Redo reinserts the items at these positions.
        /// </summary>
        private readonly int[] _index;

        public Place(ObjectLayer layer, IReadOnlyList<EditObject> items, string name) : base(name, 1)
        {
            _layer = layer;
            _items = items;
            var list = new List<int>();
            // Looks up each item in a fresh copy of the layer list; an item not in the layer gets
            // -1, so the items must be placed before this command is built.
            foreach (var i in _items) list.Add(_layer.Items.ToList().IndexOf(i));
            _index = list.ToArray();
        }
        /// <summary>
        /// Removes the items last to first, the reverse of the order Redo inserts them.
        /// </summary>
        public override void Undo(IMapDocument doc) { foreach (var e in _items.Reverse()) _layer.Remove(e); }
        /// <summary>
        /// Inserts each item at its recorded position, in the order the items were given.
        /// </summary>
        public override void Redo(IMapDocument doc) { for (int i = 0; i < _items.Count; i++) _layer.Insert(_items[i], _index[i]); }
    }

    /// <summary>Removes a set of objects as one step.</summary>
    public sealed class Remove : ObjectCommand
    {
        private readonly ObjectLayer _layer;
        /// <summary>
        /// Removed items with their former positions, kept in ascending position order.
        /// </summary>
        private readonly List<(EditObject Item, int Index)> _gone;

        public Remove(ObjectLayer layer, IEnumerable<EditObject> items, string name = "Bulldoze") : base(name, 1)
        {
            _layer = layer;
            // Items not in the layer (index -1) are dropped, and the rest are sorted by position
            // so that Undo reinserts the lowest one first.
            _gone = items.Select(e => (e, layer.Items.ToList().IndexOf(e)))
                         .Where(p => p.Item2 >= 0).OrderBy(p => p.Item2).ToList();
            // Performs the removal at once; Redo never reads the document, so the null argument is
            // not used.
            Redo(null!);
        }
        public override void Redo(IMapDocument doc) { foreach (var (e, _) in _gone.AsEnumerable().Reverse()) _layer.Remove(e); }
        /// <summary>
        /// Reinserting in ascending order puts each item back where it was: removing C at 2 and F
        /// at 5 from A..F leaves A,B,D,E, and inserting C at 2 and then F at 5 gives A..F again.
        /// </summary>
        public override void Undo(IMapDocument doc) { foreach (var (e, idx) in _gone) _layer.Insert(e, idx); }
    }

    /// <summary>Move and/or rotate objects.</summary>
    public sealed class Transform : ObjectCommand
    {
        private readonly ObjectLayer _layer;
        /// <summary>
        /// Each entry holds the pose before and after; Undo applies From and Redo applies To, both
        /// through SetPose with position and yaw only.
        /// </summary>
        private readonly IReadOnlyList<(EditObject Item, Pose From, Pose To)> _moves;

        public Transform(ObjectLayer layer, IReadOnlyList<(EditObject, Pose, Pose)> moves, string name = "Move") : base(name, 1)
        {
            _layer = layer;
            _moves = moves;
        }
        public override void Undo(IMapDocument doc) { foreach (var (e, f, _) in _moves) _layer.SetPose(e, f.Position, f.Yaw); }
        public override void Redo(IMapDocument doc) { foreach (var (e, _, t) in _moves) _layer.SetPose(e, t.Position, t.Yaw); }
    }

    /// <summary>Overwrite one object's bytes.</summary>
    public sealed class Edit : ObjectCommand
    {
        private readonly ObjectLayer _layer;
        private readonly EditObject _item;
        /// <summary>
        /// Both arrays are stored as passed, not copied, so a caller that changes them later
        /// changes what Undo and Redo write.
        /// </summary>
        private readonly byte[] _before, _after;

        public Edit(ObjectLayer layer, EditObject item, byte[] before, byte[] after, string name = "Edit object") : base(name, 1)
        {
            _layer = layer;
            _item = item;
            _before = before;
            _after = after;
        }
        public override void Undo(IMapDocument doc) => _layer.SetData(_item, _before, null);
        public override void Redo(IMapDocument doc) => _layer.SetData(_item, _after, null);
    }

    /// <summary>Several object rewrites as one step.</summary>
    public sealed class EditMany : ObjectCommand
    {
        private readonly ObjectLayer _layer;
        private readonly IReadOnlyList<(EditObject Item, byte[] Before, byte[] After)> _edits;

        public EditMany(ObjectLayer layer, IReadOnlyList<(EditObject, byte[], byte[])> edits, string name) : base(name, 1)
        {
            _layer = layer;
            _edits = edits;
        }
        public override void Undo(IMapDocument doc) { foreach (var (i, b, _) in _edits) _layer.SetData(i, b, null); }
        /// <summary>
        /// Applies each entry's before or after bytes in list order, the same way Edit does for one
        /// object.
        /// </summary>
        public override void Redo(IMapDocument doc) { foreach (var (i, _, a) in _edits) _layer.SetData(i, a, null); }
    }

    /// <summary>Several commands undone and redone as one step.</summary>
    public sealed class Group : IEditCommand
    {
        private readonly IReadOnlyList<IEditCommand> _parts;

        public Group(string name, IReadOnlyList<IEditCommand> parts)
        {
            _parts = parts;
            Name = name;
            // The group's size is the sum of its parts' sizes; parts of sizes 1, 1 and 4 give 6.
            Size = _parts.Sum(p => p.Size);
        }
        public string Name { get; }
        public int Size { get; }
        public IReadOnlyList<IEditCommand> Parts => _parts;
        /// <summary>
        /// Undoes the parts last to first, so each one is undone against the state it left behind,
        /// the reverse of Redo's order.
        /// </summary>
        public void Undo(IMapDocument doc) { for (int i = _parts.Count - 1; i >= 0; i--) _parts[i].Undo(doc); }
        public void Redo(IMapDocument doc) { foreach (var p in _parts) p.Redo(doc); }
    }
}
