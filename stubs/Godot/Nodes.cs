// Stand-in for the Godot 4 engine (not the engine's code): the node tree, SceneTree, viewports, timers
// and tweens. Nodes keep their children, names and groups; the SceneTree runs their virtuals when the
// host steps it (MainLoop._Initialize/_PhysicsProcess/_Process). A viewport's texture image holds only
// its visible ColorRects, flat-styled panels and image-holding TextureRects; nothing else is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Godot;

public partial class Node : GodotObject
{
    public const int NotificationWMCloseRequest = 1006, NotificationApplicationFocusOut = 2017;
    internal const int NotificationEnterTree = 10, NotificationExitTree = 11, NotificationMovedInParent = 12,
        NotificationReady = 13, NotificationPhysicsProcess = 16, NotificationProcess = 17, NotificationParented = 18,
        NotificationUnparented = 19, NotificationPredelete = 1;

    public enum ProcessModeEnum : long { Inherit, Pausable, WhenPaused, Always, Disabled }
    public enum InternalMode : long { Disabled, Front, Back }

    public new class MethodName : GodotObject.MethodName
    {
        public static readonly StringName AddChild = "add_child", QueueFree = "queue_free",
            RemoveChild = "remove_child";
    }
    public new class SignalName : GodotObject.SignalName
    {
        public static readonly StringName Ready = "ready", TreeExiting = "tree_exiting";
    }

    readonly List<Node> _children = new();
    readonly HashSet<StringName> _groups = new();
    Node _parent;
    internal SceneTree _tree;
    bool _readied, _queued;
    bool? _process, _physics, _input, _unhandled;
    StringName _name = "";

    public StringName Name
    {
        get => _name;
        set { if (_parent != null) _parent._names.Remove(_name); _name = value ?? ""; if (_parent != null) _parent.UniqueName(this); }
    }
    public ProcessModeEnum ProcessMode { get; set; }
    public int ProcessPriority { get; set; }
    public string SceneFilePath { get; set; } = "";
    public Node Owner { get; set; }

    public event Action Ready { add => On(SignalName.Ready, value); remove => Off(SignalName.Ready, value); }
    public event Action TreeExiting { add => On(SignalName.TreeExiting, value); remove => Off(SignalName.TreeExiting, value); }

    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _PhysicsProcess(double delta) { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _UnhandledInput(InputEvent @event) { }
    /// <summary>The engine's own per-frame work for a node (timers, players), run whether or not _Process is.</summary>
    internal virtual void InternalProcess(double delta) { }
    internal virtual void InternalEnter() { }
    internal virtual void InternalReady() { }

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node._parent != null) { GD.PushError($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent.Name}'."); return; }
        node._parent = this;
        _children.Add(node);
        UniqueName(node);
        node.Notification(NotificationParented);
        if (_tree != null) { node.PropagateEnter(_tree); node.PropagateReady(); }
    }
    public void RemoveChild(Node node)
    {
        if (node._parent != this) return;
        if (node._tree != null) node.PropagateExit();
        _children.Remove(node);
        _names.Remove(node._name);
        node._parent = null;
        node.Notification(NotificationUnparented);
    }
    readonly HashSet<string> _names = new();
    Dictionary<string, int> _nextSuffix;
    /// <summary>Gives a child a name no sibling has: its own, or the name with a number after it (unnamed ones "@Class").</summary>
    void UniqueName(Node child)
    {
        string baseName = child._name;
        if (string.IsNullOrEmpty(baseName)) baseName = "@" + child.GetType().Name;
        string n = baseName;
        if (_names.Contains(n))
        {
            _nextSuffix ??= new();
            int i = _nextSuffix.TryGetValue(baseName, out var k) ? k : 2;
            while (_names.Contains(n = baseName + (baseName.StartsWith('@') ? "@" : "") + i)) i++;
            _nextSuffix[baseName] = i + 1;
        }
        child._name = n;
        _names.Add(n);
    }
    /// <summary>
    /// A node that is not a child is skipped silently and an index out of range is clamped to the
    /// ends, where Godot reports an error and leaves the order alone.
    /// </summary>
    public void MoveChild(Node child, int toIndex)
    {
        if (!_children.Remove(child)) return;
        if (toIndex < 0) toIndex += _children.Count + 1;
        _children.Insert(Math.Clamp(toIndex, 0, _children.Count), child);
        child.Notification(NotificationMovedInParent);
    }
    public int GetIndex(bool includeInternal = false) => _parent?._children.IndexOf(this) ?? -1;
    public Node GetParent() => _parent;
    public T GetParent<T>() where T : class => _parent as T;
    public Node GetChild(int idx, bool includeInternal = false) => _children[idx < 0 ? idx + _children.Count : idx];
    public T GetChild<T>(int idx, bool includeInternal = false) where T : class => GetChild(idx) as T;
    public int GetChildCount(bool includeInternal = false) => _children.Count;
    public Godot.Collections.Array<Node> GetChildren(bool includeInternal = false) => new(_children);
    public bool IsAncestorOf(Node node) { for (var p = node?._parent; p != null; p = p._parent) if (p == this) return true; return false; }
    public SceneTree GetTree() => _tree;
    public bool IsInsideTree() => _tree != null;
    public Viewport GetViewport() { for (var n = _parent; n != null; n = n._parent) if (n is Viewport v) return v; return this as Viewport; }
    /// <summary>
    /// Outside a tree this still builds a path from names, starting at the topmost node's own name;
    /// Godot reports an error and returns an empty path for a node outside the tree.
    /// </summary>
    public NodePath GetPath() => _parent == null ? (this is Window && _tree != null ? "/root" : (string)Name) : (string)_parent.GetPath() + "/" + Name;

    public Node GetNodeOrNull(NodePath path)
    {
        string p = path;
        if (string.IsNullOrEmpty(p)) return this;
        Node cur = this;
        if (p.StartsWith('/')) { cur = _tree?.Root; p = p.TrimStart('/'); if (p.StartsWith("root")) p = p[4..].TrimStart('/'); }
        foreach (var part in p.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (cur == null) return null;
            // A %Name part here finds the first descendant with that name at any depth, where
            // Godot finds only a node marked as unique in the same owner's scene.
            cur = part switch
            {
                "." => cur,
                ".." => cur._parent,
                _ when part.StartsWith('%') => cur.FindChild(part[1..], true, true),
                _ => cur._children.FirstOrDefault(c => c.Name == part),
            };
        }
        return cur;
    }
    public T GetNodeOrNull<T>(NodePath path) where T : class => GetNodeOrNull(path) as T;
    /// <summary>
    /// owned is ignored, so nodes without an owner are found too; Godot skips them when owned is
    /// true.
    /// </summary>
    public Node FindChild(string pattern, bool recursive = true, bool owned = true)
    {
        foreach (var c in _children)
        {
            if (Match(c.Name, pattern)) return c;
            if (recursive && c.FindChild(pattern, true, owned) is { } f) return f;
        }
        return null;
    }
    public Godot.Collections.Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true)
    {
        var r = new Godot.Collections.Array<Node>();
        foreach (var c in _children)
        {
            if (Match(c.Name, pattern) && (type == "" || c.IsClass(type))) r.Add(c);
            if (recursive) foreach (var f in c.FindChildren(pattern, type, true, owned)) r.Add(f);
        }
        return r;
    }
    static bool Match(string s, string pattern) => System.Text.RegularExpressions.Regex.IsMatch(s,
        "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$");
    internal bool IsClass(string cls) { for (var t = GetType(); t != null; t = t.BaseType) if (t.Name == cls) return true; return false; }

    /// <summary>
    /// persistent is ignored here; Godot uses it to decide whether the group is saved with the
    /// scene.
    /// </summary>
    public void AddToGroup(StringName group, bool persistent = false) => _groups.Add(group);

    public void SetProcess(bool enable) => _process = enable;
    internal bool IsProcessing() => _process ?? Overrides(nameof(_Process));
    internal bool IsPhysicsProcessing() => _physics ?? Overrides(nameof(_PhysicsProcess));
    internal bool IsProcessingInput() => _input ?? Overrides(nameof(_Input));
    internal bool IsProcessingUnhandledInput() => _unhandled ?? Overrides(nameof(_UnhandledInput));
    public double GetProcessDeltaTime() => _tree?.LastDelta ?? 0;

    /// <summary>Whether this node runs now (pause and process mode).</summary>
    internal bool CanProcess()
    {
        var mode = ProcessMode;
        for (var n = this; mode == ProcessModeEnum.Inherit && n._parent != null; n = n._parent) mode = n._parent.ProcessMode;
        bool paused = _tree?.Paused ?? false;
        return mode switch { ProcessModeEnum.Disabled => false, ProcessModeEnum.Always => true, ProcessModeEnum.WhenPaused => paused, _ => !paused };
    }

    public void QueueFree() { if (_queued || _freed) return; _queued = true; SceneTree.QueueDelete(this); }
    public bool IsQueuedForDeletion() => _queued;
    internal override void OnFree()
    {
        _parent?.RemoveChild(this);
        foreach (var c in _children.ToArray()) c.Free();
        Notification(NotificationPredelete);
    }

    [Flags] public enum DuplicateFlags : long { Signals = 1, Groups = 2, Scripts = 4, UseInstantiation = 8 }
    /// <summary>A new node of the same class with the same public settable properties and groups, its children duplicated too.</summary>
    public Node Duplicate(int flags = 15)
    {
        var n = (Node)Activator.CreateInstance(GetType());
        foreach (var p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            if (p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && p.DeclaringType.Assembly == typeof(Node).Assembly && p.Name != nameof(Owner))
                try { p.SetValue(n, p.GetValue(this)); } catch (TargetInvocationException) { }
        if ((flags & (int)DuplicateFlags.Groups) != 0) foreach (var g in _groups) n._groups.Add(g);
        foreach (var c in _children) n.AddChild(c.Duplicate(flags));
        return n;
    }
    public Tween CreateTween() { var t = new Tween { _bound = this }; SceneTree.Tweens.Add(t); return t; }

    internal void PropagateEnter(SceneTree tree)
    {
        _tree = tree;
        SceneTree.Safe(InternalEnter);
        SceneTree.Safe(() => { Notification(NotificationEnterTree); _EnterTree(); });
        tree.NodeEntered(this);
        foreach (var c in _children.ToArray()) if (c._parent == this) c.PropagateEnter(tree);
    }
    internal void PropagateReady()
    {
        foreach (var c in _children.ToArray()) if (c._parent == this && c._tree != null) c.PropagateReady();
        if (_readied || _tree == null) return;
        _readied = true;
        SceneTree.Safe(InternalReady);
        SceneTree.Safe(() => { Notification(NotificationReady); _Ready(); });
        EmitSignal(SignalName.Ready);
    }
    internal void PropagateExit()
    {
        EmitSignal(SignalName.TreeExiting);
        foreach (var c in _children.ToArray().Reverse()) if (c._tree != null) c.PropagateExit();
        SceneTree.Safe(() => { _ExitTree(); Notification(NotificationExitTree); });
        var tree = _tree;
        _tree = null;
        tree?.NodeLeft(this);
    }
    internal void Collect(List<Node> into)
    {
        into.Add(this);
        foreach (var c in _children) c.Collect(into);
    }

}

public partial class GodotObject
{
    internal void On(StringName signal, Delegate d) { if (d != null) Connect(signal, Callable.FromDelegate(d)); }
    internal void Off(StringName signal, Delegate d) { if (d != null) Disconnect(signal, Callable.FromDelegate(d)); }
}

public readonly partial struct Callable
{
    internal static Callable FromDelegate(Delegate d)
    {
        var ps = d.Method.GetParameters();
        return new(d, v => Variant.From(d.DynamicInvoke(ps.Select((p, i) => i < v.Length ? Variant.ToObject(v[i], p.ParameterType) : p.DefaultValue).ToArray())));
    }
}

public partial class Resource : RefCounted
{
    string _path = "";
    internal string ResourcePath { get => _path; set { _path = value ?? ""; if (_path.Length > 0) ResourceLoader.Cache[_path] = this; } }
    public Rid GetRid() => _rid.IsValid ? _rid : _rid = Rid.New();
    Rid _rid;
    /// <summary>
    /// subresources is ignored and the copy is memberwise, so nested resources stay shared and a
    /// RID already made is shared too; Godot's duplicate is a new resource with its own RID.
    /// </summary>
    public virtual Resource Duplicate(bool subresources = false) => (Resource)MemberwiseClone();
    public event Action Changed { add => On("changed", value); remove => Off("changed", value); }
}

/// <summary>A scene here is the root node's class (Pack records it, Instantiate makes a new one).</summary>
public partial class PackedScene : Resource
{
    public enum GenEditState : long { Disabled, Instance, Main, MainInherited }
    System.Type _root;
    string _name;
    public Error Pack(Node path) { _root = path.GetType(); _name = path.Name; return Error.Ok; }
    /// <summary>A .tscn's root node only: its class is the script's file name (found among the loaded assemblies) or its engine type.</summary>
    internal static PackedScene FromText(string tscn)
    {
        var scripts = new Dictionary<string, string>();
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(tscn, @"\[ext_resource[^\]]*type=""Script""[^\]]*\]"))
        {
            var path = System.Text.RegularExpressions.Regex.Match(m.Value, @"path=""([^""]*)""").Groups[1].Value;
            var id = System.Text.RegularExpressions.Regex.Match(m.Value, @"\bid=""?([^""\s\]]*)").Groups[1].Value;
            scripts[id] = System.IO.Path.GetFileNameWithoutExtension(path);
        }
        var node = System.Text.RegularExpressions.Regex.Match(tscn, @"\[node name=""([^""]*)""(?:\s+type=""([^""]*)"")?\]([^\[]*)");
        if (!node.Success) return null;
        var script = System.Text.RegularExpressions.Regex.Match(node.Groups[3].Value, @"script\s*=\s*ExtResource\(\s*""?([^"")]*)");
        string cls = script.Success && scripts.TryGetValue(script.Groups[1].Value, out var c) ? c : node.Groups[2].Value;
        var type = AppDomain.CurrentDomain.GetAssemblies().OrderBy(a => a == typeof(Node).Assembly)
            .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
            .FirstOrDefault(t => t.Name == cls && typeof(Node).IsAssignableFrom(t) && !t.IsAbstract);
        return type == null ? null : new PackedScene { _root = type, _name = node.Groups[1].Value };
    }
    public Node Instantiate(GenEditState editState = GenEditState.Disabled)
    {
        if (_root == null) return null;
        var n = (Node)Activator.CreateInstance(_root);
        if (!string.IsNullOrEmpty(_name)) n.Name = _name;
        n.SceneFilePath = ResourcePath;
        return n;
    }
    public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class => Instantiate(editState) as T;
}

public partial class MainLoop : GodotObject
{
    public virtual void _Initialize() { }
    public virtual bool _PhysicsProcess(double delta) => false;
    public virtual bool _Process(double delta) => false;
    public virtual void _Finalize() { }
}

public partial class SceneTree : MainLoop
{
    public new class SignalName : GodotObject.SignalName
    {
        public static readonly StringName ProcessFrame = "process_frame", NodeAdded = "node_added",
            NodeRemoved = "node_removed";
    }
    static readonly Queue<Action> _deferred = new();
    static readonly List<Node> _deleteQueue = new();
    internal static readonly List<Tween> Tweens = new();
    internal static readonly List<SceneTreeTimer> Timers = new();
    internal static SceneTree Current;

    public Window Root { get; } = new() { Name = "root" };
    public Node CurrentScene { get; set; }
    public bool Paused { get; set; }
    public bool AutoAcceptQuit { get; set; } = true;
    /// <summary>The exit code once Quit was called; null while running.</summary>
    public int? QuitCode { get; private set; }
    internal double LastDelta;

    public event Action ProcessFrame { add => On(SignalName.ProcessFrame, value); remove => Off(SignalName.ProcessFrame, value); }
    public event Action<Node> NodeAdded { add => On(SignalName.NodeAdded, value); remove => Off(SignalName.NodeAdded, value); }
    public event Action<Node> NodeRemoved { add => On(SignalName.NodeRemoved, value); remove => Off(SignalName.NodeRemoved, value); }

    public SceneTree()
    {
        Current = this; Engine.MainLoop = this;
        System.Threading.SynchronizationContext.SetSynchronizationContext(new GodotSynchronizationContext());
    }

    /// <summary>Runs an engine callback into game code; an exception is logged and the frame goes on, as in the engine.</summary>
    internal static void Safe(Action a)
    {
        try { a(); }
        catch (Exception e) { GD.PushError(e.ToString()); }
    }

    public override void _Initialize() { Root.PropagateEnter(this); Root.PropagateReady(); }
    /// <summary>
    /// The first exit code given is kept and later calls change nothing; in Godot a later quit call
    /// sets the exit code again.
    /// </summary>
    public void Quit(int exitCode = 0) => QuitCode ??= exitCode;
    /// <summary>
    /// processInPhysics and ignoreTimeScale are ignored, so the timer always counts down in
    /// _Process with the delta it is given; in Godot they move it to the physics step or make it
    /// ignore the engine's time scale.
    /// </summary>
    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        var t = new SceneTreeTimer { TimeLeft = timeSec, _always = processAlways };
        Timers.Add(t);
        return t;
    }
    public Tween CreateTween() { var t = new Tween(); Tweens.Add(t); return t; }
    internal int GetNodeCount() { var all = new List<Node>(); Root.Collect(all); return all.Count; }

    Error ChangeSceneToPacked(PackedScene packed)
    {
        Deferred(() =>
        {
            var old = CurrentScene;
            if (old != null) { Root.RemoveChild(old); old.Free(); }
            CurrentScene = packed.Instantiate();
            if (CurrentScene != null) Root.AddChild(CurrentScene);
        });
        return Error.Ok;
    }
    public Error ReloadCurrentScene()
    {
        if (CurrentScene == null) return Error.Unconfigured;
        if (ResourceLoader.Load<PackedScene>(CurrentScene.SceneFilePath) is { } p) return ChangeSceneToPacked(p);
        var again = new PackedScene(); again.Pack(CurrentScene);
        return ChangeSceneToPacked(again);
    }

    internal void NodeEntered(Node n) => EmitSignal(SignalName.NodeAdded, n);
    internal void NodeLeft(Node n) => EmitSignal(SignalName.NodeRemoved, n);

    internal static void Deferred(Action a) { lock (_deferred) _deferred.Enqueue(a); }
    internal static void QueueDelete(Node n) { lock (_deleteQueue) _deleteQueue.Add(n); }

    /// <summary>Runs queued deferred calls and frees nodes queued for deletion.</summary>
    internal void FlushDeferred()
    {
        for (int round = 0; round < 64; round++)
        {
            Action[] calls; lock (_deferred) { calls = _deferred.ToArray(); _deferred.Clear(); }
            Node[] del; lock (_deleteQueue) { del = _deleteQueue.ToArray(); _deleteQueue.Clear(); }
            if (calls.Length == 0 && del.Length == 0) return;
            foreach (var c in calls) Safe(c);
            foreach (var n in del) Safe(n.Free);
        }
    }

    List<Node> Snapshot() { var all = new List<Node>(); Root.Collect(all); return all.OrderBy(n => n.ProcessPriority).ToList(); }

    public override bool _PhysicsProcess(double delta)
    {
        foreach (var n in Snapshot())
        {
            if (n._tree != this || !n.CanProcess()) continue;
            if (n is RigidBody3D rb) Safe(() => rb.Integrate(delta));
            if (n.IsPhysicsProcessing()) Safe(() => { n.Notification(Node.NotificationPhysicsProcess); n._PhysicsProcess(delta); });
        }
        FlushDeferred();
        return QuitCode != null;
    }

    public override bool _Process(double delta)
    {
        LastDelta = delta;
        Engine.Frames++;
        Input.Flush(Root);
        Safe(() => EmitSignal(SignalName.ProcessFrame));
        foreach (var n in Snapshot())
        {
            if (n._tree != this || !n.CanProcess()) continue;
            Safe(() => n.InternalProcess(delta));
            if (n.IsProcessing()) Safe(() => { n.Notification(Node.NotificationProcess); n._Process(delta); });
        }
        foreach (var t in Timers.ToArray()) Safe(() => t.Advance(delta, Paused));
        foreach (var t in Tweens.ToArray()) Safe(() => t.Advance(delta, Paused));
        var late = Snapshot();
        foreach (var n in late.OfType<Control>().Where(c => c._tree == this))
        {
            Safe(n.MinimumSizeCheck);
            if (n.GrowsBack && n.IsVisibleInTree()) Safe(n.Layout);
        }
        foreach (var n in late) if (n is Container box && n._tree == this && box.IsVisibleInTree()) Safe(box.Sort);
        foreach (var n in late) if (n is CanvasItem ci && n._tree == this) Safe(ci.DrawIfQueued);
        FlushDeferred();
        Engine.Drawn++;
        Safe(() => RenderingServer.Singleton.EmitSignal(RenderingServer.SignalName.FramePostDraw));
        FlushDeferred();
        return QuitCode != null;
    }

    public override void _Finalize()
    {
        if (Root._tree != null) Root.PropagateExit();
        FlushDeferred();
    }
}

/// <summary>Continuations posted from other threads (and async void faults) run on the main thread during the next frame.</summary>
public sealed class GodotSynchronizationContext : System.Threading.SynchronizationContext
{
    public override void Post(System.Threading.SendOrPostCallback d, object state) => SceneTree.Deferred(() => d(state));
    public override void Send(System.Threading.SendOrPostCallback d, object state) => d(state);
}

public partial class SceneTreeTimer : RefCounted
{
    public new class SignalName : GodotObject.SignalName { public static readonly StringName Timeout = "timeout"; }
    internal double TimeLeft { get; set; }
    internal bool _always;
    public event Action Timeout { add => On(SignalName.Timeout, value); remove => Off(SignalName.Timeout, value); }
    internal void Advance(double delta, bool paused)
    {
        if (paused && !_always) return;
        TimeLeft -= delta;
        if (TimeLeft > 0) return;
        SceneTree.Timers.Remove(this);
        EmitSignal(SignalName.Timeout);
    }
}


public partial class Viewport : Node
{
    public new class SignalName : Node.SignalName { public static readonly StringName SizeChanged = "size_changed"; }
    public enum Msaa : long { Disabled, Msaa2X, Msaa4X, Msaa8X, Max }
    public enum Scaling3DModeEnum : long { Bilinear, Fsr, Fsr2, Metalfx, Max }
    internal Vector2I _size = new(1280, 720);
    readonly Rid _rid = Rid.New();
    readonly ViewportTexture _tex = new();
    internal bool _handled;
    internal Control _focus, _mouseFocus;
    internal Popup _popup;
    internal long _mouseMask;
    internal List<Control> _hover = new();
    internal Vector2 _mouse;
    public event Action SizeChanged { add => On(SignalName.SizeChanged, value); remove => Off(SignalName.SizeChanged, value); }
    public Msaa Msaa3D { get; set; }
    public bool TransparentBg { get; set; }
    public bool Disable3D { get; set; }
    public bool OwnWorld3D { get; set; }
    public float Scaling3DScale { get; set; } = 1;
    public Scaling3DModeEnum Scaling3DMode { get; set; }
    public bool GuiDisableInput { get; set; }
    public bool HandleInputLocally { get; set; } = true;
    public bool AudioListenerEnable3D { get; set; }
    public bool UseHdr2D { get; set; }
    public AudioListener3D GetAudioListener3D() { var all = new List<Node>(); Collect(all); return all.OfType<AudioListener3D>().FirstOrDefault(); }
    public Camera3D GetCamera3D()
    {
        var all = new List<Node>(); Collect(all);
        return all.OfType<Camera3D>().FirstOrDefault(c => c.Current && c.GetViewport() == this) ?? all.OfType<Camera3D>().FirstOrDefault(c => c.GetViewport() == this);
    }
    public ViewportTexture GetTexture() { _tex._size = _size; _tex._vp = this; return _tex; }
    public Rect2 GetVisibleRect() => new(Vector2.Zero, _size);
    public Vector2 GetMousePosition() => _mouse;
    public Rid GetViewportRid() => _rid;
    public void SetInputAsHandled() => _handled = true;
    public void GuiReleaseFocus() { var f = _focus; _focus = null; f?.FocusLost(); }
    public Control GuiGetFocusOwner() => _focus != null && _focus.IsInsideTree() ? _focus : null;
    public Control GuiGetHoveredControl() => Control.At(this, _mouse);

    /// <summary>Delivers an event as the engine does: _Input, then the GUI, then _UnhandledInput (last in tree order first).</summary>
    internal void PushInput(InputEvent @event, bool inLocalCoords = false)
    {
        if (@event is InputEventMouse m) _mouse = m.Position;
        _handled = false;
        // An embedded popup that shows takes the input, before the nodes' _Input and the GUI.
        if (_popup is PopupMenu { Shown: true } pm) { pm.Input(@event); _handled = true; return; }
        var all = new List<Node>(); Collect(all); all.Reverse();
        foreach (var n in all) { if (_handled) return; if (n._tree != null && n.CanProcess() && n.IsProcessingInput()) SceneTree.Safe(() => n._Input(@event)); }
        if (!_handled && !GuiDisableInput) SceneTree.Safe(() => Control.Gui(this, @event));
        foreach (var n in all) { if (_handled) return; if (n._tree != null && n.CanProcess() && n.IsProcessingUnhandledInput()) SceneTree.Safe(() => n._UnhandledInput(@event)); }
    }

    /// <summary>Sets the size (the host's window size) and tells listeners.</summary>
    internal void Resize(Vector2I size)
    {
        if (size == _size) return;
        _size = size;
        var all = new List<Node>(); Collect(all);
        foreach (var c in all.OfType<Control>()) if (c.GetViewport() == this) c.Layout();
        EmitSignal(SignalName.SizeChanged);
    }

    /// <summary>The picture as far as the stand-in draws: visible ColorRects and panels with a flat stylebox (filled) and
    /// TextureRects holding an image (stretched into their rect), by canvas layer, then tree order, alpha-blended at their global rects;
    /// over them a popup that shows, as the default theme's panel (0.25 grey). Text, _Draw calls, shaders and 3D draw nothing.</summary>
    internal Image Compose()
    {
        var img = Image.CreateEmpty(Math.Max(1, _size.X), Math.Max(1, _size.Y), false, Image.Format.Rgba8);
        if (!TransparentBg) img.Fill(Colors.Black);
        var all = new List<Node>(); Collect(all);
        foreach (var c in all.OfType<Control>().Where(c => c.GetViewport() == this && c.IsVisibleInTree()).OrderBy(CanvasLayerOf))
        {
            Rect2 r = c.GetGlobalRect();
            Image src;
            if (((c as ColorRect)?.Color ?? (c is Panel or PanelContainer ? c.Themed<StyleBoxFlat>("stylebox", "panel", null)?.BgColor : null)) is { } fill)
            { src = Image.CreateEmpty(Math.Max(1, (int)r.Size.X), Math.Max(1, (int)r.Size.Y), false, Image.Format.Rgba8); src.Fill(fill); }
            else if (c is TextureRect { Texture: { } t } tr && t.GetImage() is { } ti && !ti.IsEmpty())
            {
                src = ti; src.Convert(Image.Format.Rgba8);
                Vector2 ts = src.GetSize(), size = r.Size, pos = r.Position;
                var m = tr.StretchMode;
                if (m is TextureRect.StretchModeEnum.Keep or TextureRect.StretchModeEnum.KeepCentered) size = ts;
                else if (m is TextureRect.StretchModeEnum.KeepAspect or TextureRect.StretchModeEnum.KeepAspectCentered or TextureRect.StretchModeEnum.KeepAspectCovered)
                {
                    var k = r.Size / ts;
                    size = ts * (m == TextureRect.StretchModeEnum.KeepAspectCovered ? Math.Max(k.X, k.Y) : Math.Min(k.X, k.Y));
                }
                if (m is TextureRect.StretchModeEnum.KeepCentered or TextureRect.StretchModeEnum.KeepAspectCentered or TextureRect.StretchModeEnum.KeepAspectCovered)
                    pos += (r.Size - size) / 2;
                if ((int)size.X < 1 || (int)size.Y < 1) continue;
                src.Resize((int)size.X, (int)size.Y, Image.Interpolation.Nearest);
                if (tr.FlipV) src.FlipY();
                r = new Rect2(pos, size);
            }
            else continue;
            img.BlendRect(src, new Rect2I(Vector2I.Zero, src.GetSize()), (Vector2I)r.Position);
        }
        if (_popup is { Shown: true } p)
        {
            var panel = Image.CreateEmpty(Math.Max(1, p.Size.X), Math.Max(1, p.Size.Y), false, Image.Format.Rgba8);
            panel.Fill(new Color(0.25f, 0.25f, 0.25f));
            img.BlendRect(panel, new Rect2I(Vector2I.Zero, panel.GetSize()), p.Position);
        }
        return img;
    }
    static int CanvasLayerOf(Node n) { for (; n != null; n = n.GetParent()) if (n is CanvasLayer l) return l.Layer; return 0; }
}

public partial class Window : Viewport
{
    public enum ModeEnum : long { Windowed, Minimized, Maximized, Fullscreen, ExclusiveFullscreen }
    public Vector2I Size { get => _size; set => Resize(value); }
    public Vector2I Position { get; set; }
    public Vector2I MinSize { get; set; }
    public ModeEnum Mode { get; set; }
    public string Title { get; set; } = "";
    /// <summary>
    /// Always true in this stub; Godot reports whether the window has the OS focus.
    /// </summary>
    public bool HasFocus() => true;
}

public partial class SubViewport : Viewport
{
    public enum UpdateMode : long { Disabled, Once, WhenVisible, WhenParentVisible, Always }
    public Vector2I Size { get => _size; set => Resize(value); }
    public UpdateMode RenderTargetUpdateMode { get; set; } = UpdateMode.WhenVisible;
}

public partial class ViewportTexture : Texture2D
{
    internal Vector2I _size;
    internal Viewport _vp;
    public override int GetWidth() => _size.X;
    public override int GetHeight() => _size.Y;
    public override Image GetImage() => _vp?.Compose() ?? Image.CreateEmpty(Math.Max(1, _size.X), Math.Max(1, _size.Y), false, Image.Format.Rgba8);
}

/// <summary>Tweens advance with the frames the SceneTree runs; properties are set by name through reflection.</summary>
public partial class Tween : RefCounted
{
    public new class SignalName : GodotObject.SignalName
    {
        public static readonly StringName Finished = "finished";
    }
    public enum TweenPauseMode : long { Bound, Stop, Process }

    internal Node _bound;
    readonly List<List<Tweener>> _steps = new();
    bool _parallelNext, _running = true, _killed;
    int _step;
    TweenPauseMode _pause;
    public event Action Finished { add => On(SignalName.Finished, value); remove => Off(SignalName.Finished, value); }

    Tweener Append(Tweener t)
    {
        if (_parallelNext && _steps.Count > 0) _steps[^1].Add(t); else _steps.Add(new() { t });
        _parallelNext = false;
        return t;
    }
    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration)
        => (PropertyTweener)Append(new PropertyTweener(@object, property, finalVal, duration));
    public CallbackTweener TweenCallback(Callable callback) => (CallbackTweener)Append(new CallbackTweener(callback));
    public Tween Parallel() { _parallelNext = true; return this; }
    public Tween SetPauseMode(TweenPauseMode mode) { _pause = mode; return this; }
    public void Kill() { _killed = true; _running = false; SceneTree.Tweens.Remove(this); }

    internal void Advance(double delta, bool paused)
    {
        if (!_running || _killed) return;
        if (_bound != null && (!GodotObject.IsInstanceValid(_bound))) { Kill(); return; }
        if (_pause == TweenPauseMode.Bound && _bound != null ? !_bound.CanProcess() : _pause != TweenPauseMode.Process && paused) return;
        while (delta >= 0 && _step < _steps.Count)
        {
            double rest = double.MaxValue;
            foreach (var t in _steps[_step]) rest = Math.Min(rest, t.Step(delta));
            if (_steps[_step].Any(t => !t.Done)) return;
            delta = Math.Max(0, rest);
            _step++;
            if (_step < _steps.Count) continue;
            _running = false;
            SceneTree.Tweens.Remove(this);
            EmitSignal(SignalName.Finished);
            return;
        }
    }

    /// <summary>
    /// Values of types not listed, such as Vector4 or Quaternion, keep the start value and jump to
    /// the final one when w reaches 1; Godot interpolates those types smoothly.
    /// </summary>
    internal static Variant Lerp(Variant a, Variant b, double w) => (a.Obj, b.Obj) switch
    {
        (float x, _) => (float)(x + (b.AsSingle() - x) * w),
        (double x, _) => x + (b.AsDouble() - x) * w,
        (int x, _) => (int)Math.Round(x + (b.AsInt32() - x) * w),
        (long x, _) => (long)Math.Round(x + (b.AsInt64() - x) * w),
        (Vector2 x, Vector2 y) => x.Lerp(y, (float)w),
        (Vector3 x, Vector3 y) => x.Lerp(y, (float)w),
        (Color x, Color y) => x.Lerp(y, (float)w),
        _ => w >= 1 ? b : a,
    };
}

public abstract partial class Tweener : RefCounted
{
    internal double Duration, Elapsed;
    internal bool Done, Started;
    internal double Step(double delta)
    {
        if (Done) return delta;
        Elapsed += delta;
        double t = Elapsed;
        if (!Started) { Started = true; Start(); }
        if (t >= Duration) { Apply(1); Done = true; return t - Duration; }
        Apply(Duration <= 0 ? 1 : t / Duration);
        return -1;
    }
    internal virtual void Start() { }
    internal abstract void Apply(double w);
}

public partial class PropertyTweener : Tweener
{
    readonly GodotObject _obj; readonly string _prop, _sub; Variant _from, _to;
    internal PropertyTweener(GodotObject o, NodePath property, Variant to, double duration)
    {
        _obj = o; var parts = ((string)property).Split(':'); _prop = parts[0]; _sub = parts.Length > 1 ? parts[1] : null; _to = to; Duration = duration;
    }
    Variant Read()
    {
        var v = _obj.Get(_prop);
        if (_sub == null) return v;
        return v.Obj switch
        {
            Color c => _sub switch { "r" => c.R, "g" => c.G, "b" => c.B, _ => c.A },
            Vector2 p => _sub == "x" ? p.X : p.Y,
            Vector3 p => _sub == "x" ? p.X : _sub == "y" ? p.Y : p.Z,
            _ => v,
        };
    }
    void Write(Variant value)
    {
        if (_sub == null) { _obj.Set(_prop, value); return; }
        var v = _obj.Get(_prop); float f = value.AsSingle();
        Variant nv = v.Obj switch
        {
            Color c => _sub switch { "r" => new Color(f, c.G, c.B, c.A), "g" => new Color(c.R, f, c.B, c.A), "b" => new Color(c.R, c.G, f, c.A), _ => new Color(c, f) },
            Vector2 p => _sub == "x" ? new Vector2(f, p.Y) : new Vector2(p.X, f),
            Vector3 p => _sub == "x" ? new Vector3(f, p.Y, p.Z) : _sub == "y" ? new Vector3(p.X, f, p.Z) : new Vector3(p.X, p.Y, f),
            _ => value,
        };
        _obj.Set(_prop, nv);
    }
    internal override void Start() => _from = Read();
    internal override void Apply(double w) { if (GodotObject.IsInstanceValid(_obj)) Write(Tween.Lerp(_from, _to, w)); }
}

public partial class CallbackTweener : Tweener
{
    readonly Callable _c;
    internal CallbackTweener(Callable c) { _c = c; }
    internal override void Apply(double w) { if (w >= 1) _c.Call(); }
}


