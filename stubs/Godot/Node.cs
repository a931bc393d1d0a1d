// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
using System.Reflection;
using Godot.Collections;

namespace Godot;

/// <summary>
/// A node of the scene tree: ordered children with unique names, path look-ups, the lifecycle
/// (_EnterTree parent first, _Ready children first and once, _Process/_PhysicsProcess each frame,
/// _ExitTree children first), groups and freeing at the end of the frame.
/// </summary>
public partial class Node : GodotObject
{
    public new partial class SignalName : GodotObject.SignalName
    {
        public static readonly StringName Ready = "ready";
        public static readonly StringName TreeEntered = "tree_entered";
        public static readonly StringName TreeExiting = "tree_exiting";
        public static readonly StringName TreeExited = "tree_exited";
        public static readonly StringName ChildEnteredTree = "child_entered_tree";
        public static readonly StringName ChildExitingTree = "child_exiting_tree";
        public static readonly StringName Renamed = "renamed";
    }

    public new partial class MethodName : GodotObject.MethodName
    {
        public static readonly StringName AddChild = "add_child";
        public static readonly StringName RemoveChild = "remove_child";
        public static readonly StringName QueueFree = "queue_free";
        public static readonly StringName Reparent = "reparent";
        public static readonly StringName MoveChild = "move_child";
    }

    public new partial class PropertyName : GodotObject.PropertyName
    {
        public static readonly StringName Name = "name";
        public static readonly StringName Owner = "owner";
        public static readonly StringName ProcessMode = "process_mode";
    }

    public enum InternalMode { Disabled = 0, Front = 1, Back = 2 }
    public enum ProcessModeEnum { Inherit = 0, Pausable = 1, WhenPaused = 2, Always = 3, Disabled = 4 }
    public enum AutoTranslateModeEnum { Inherit = 0, Always = 1, Disabled = 2 }

    public const long NotificationDragEnd = 22;
    public const long NotificationTranslationChanged = 2010;
    public const long NotificationApplicationFocusIn = 2016;
    public const long NotificationApplicationFocusOut = 2017;

    public delegate void ChildEnteredTreeEventHandler(Node node);
    public delegate void ChildExitingTreeEventHandler(Node node);

    public event Action? Ready;
    public event Action? TreeEntered;
    public event Action? TreeExiting;
    public event Action? TreeExited;
    public event Action? Renamed;
    public event ChildEnteredTreeEventHandler? ChildEnteredTree;
    public event ChildExitingTreeEventHandler? ChildExitingTree;

    private Node? _parent;
    private List<Node> _children = new();
    private StringName _name = new();
    private SceneTree? _tree;
    private bool _readied;
    private bool _internal;
    private bool? _process;
    private bool? _physicsProcess;
    private bool? _processInput;
    private bool? _processUnhandledInput;
    private HashSet<string>? _groups;

    public Node() { }

    public StringName Name
    {
        get => _name;
        set
        {
            var clean = Sanitize(value?.ToString() ?? string.Empty);
            if (clean == _name.ToString()) return;
            _name = clean;
            if (_parent != null) _parent.MakeNameUnique(this, false);
            Renamed?.Invoke();
        }
    }

    public Node Owner { get; set; }
    public ProcessModeEnum ProcessMode { get; set; }
    public int ProcessPriority { get; set; }
    public int ProcessPhysicsPriority { get; set; }
    public AutoTranslateModeEnum AutoTranslateMode { get; set; }
    public string SceneFilePath { get; set; } = string.Empty;

    public virtual void _EnterTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _PhysicsProcess(double delta) { }
    public virtual void _ExitTree() { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _UnhandledInput(InputEvent @event) { }

    private static string Sanitize(string name)
    {
        foreach (var c in new[] { '.', ':', '/', '"', '%' }) name = name.Replace(c, '_');
        return name;
    }

    // ---- children ----

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node == null) { GD.PushError("AddChild: the node is null."); return; }
        if (node._parent != null)
        {
            GD.PushError($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent.Name}'.");
            return;
        }
        if (node == this || node.IsAncestorOf(this))
        {
            GD.PushError($"Can't add child '{node.Name}' to '{Name}': it is this node or one of its ancestors.");
            return;
        }
        node._parent = this;
        node._internal = @internal != InternalMode.Disabled;
        _children.Add(node);
        MakeNameUnique(node, forceReadableName);
        if (_tree != null)
        {
            node.PropagateEnterTree(_tree);
            node.PropagateReady();
        }
    }

    public void AddSibling(Node sibling, bool forceReadableName = false)
    {
        if (_parent == null) { GD.PushError("AddSibling: the node has no parent."); return; }
        _parent.AddChild(sibling, forceReadableName);
        _parent.MoveChild(sibling, GetIndex() + 1);
    }

    public void RemoveChild(Node node)
    {
        if (node == null || node._parent != this)
        {
            GD.PushError($"Can't remove child '{node?.Name}' of '{Name}': it is not its child.");
            return;
        }
        if (node._tree != null) node.PropagateExitTree();
        _children.Remove(node);
        node._parent = null;
    }

    public void MoveChild(Node childNode, int toIndex)
    {
        if (childNode?._parent != this) { GD.PushError("MoveChild: the node is not a child of this node."); return; }
        if (toIndex < 0) toIndex += _children.Count;
        // Out-of-range indexes are clamped here without any error. Godot reports an error for an
        // index outside the child list and leaves the order as it was.
        toIndex = Math.Clamp(toIndex, 0, _children.Count - 1);
        _children.Remove(childNode);
        _children.Insert(toIndex, childNode);
    }

    public void Reparent(Node newParent, bool keepGlobalTransform = true)
    {
        var saved = keepGlobalTransform ? SaveGlobalTransform() : null;
        _parent?.RemoveChild(this);
        newParent.AddChild(this);
        if (saved != null) RestoreGlobalTransform(saved);
    }

    /// <summary>Node3D/Node2D keep their global transform across Reparent through these.</summary>
    internal virtual object? SaveGlobalTransform() => null;
    internal virtual void RestoreGlobalTransform(object saved) { }

    private void MakeNameUnique(Node child, bool readable)
    {
        string name = child._name.ToString();
        if (name.Length == 0)
            name = readable ? child.GetClass() : $"@{child.GetClass()}@{child.GetInstanceId()}";
        bool Taken(string n) => _children.Any(c => c != child && c._name.ToString() == n);
        if (Taken(name))
        {
            string stem = name.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
            int n = stem.Length < name.Length && int.TryParse(name[stem.Length..], out var k) ? k + 1 : 2;
            if (stem.Length == 0) stem = name;
            while (Taken(stem + n)) n++;
            name = stem + n;
        }
        child._name = name;
    }

    public Node GetParent() => _parent;
    public T GetParent<T>() where T : class => (T)(object)_parent;

    /// <summary>The children, without the internal ones (a control's own parts) unless asked.</summary>
    private List<Node> Children(bool includeInternal) => includeInternal ? _children : _children.Where(c => !c._internal).ToList();

    public Array<Node> GetChildren(bool includeInternal = false) => new(Children(includeInternal));
    public int GetChildCount(bool includeInternal = false) => includeInternal ? _children.Count : _children.Count(c => !c._internal);

    public Node GetChild(int idx, bool includeInternal = false)
    {
        var children = Children(includeInternal);
        if (idx < 0) idx += children.Count;
        if (idx < 0 || idx >= children.Count)
        {
            GD.PushError($"GetChild: index {idx} is out of range ({children.Count} children).");
            return null;
        }
        return children[idx];
    }

    public T GetChild<T>(int idx, bool includeInternal = false) where T : class => (T)(object)GetChild(idx, includeInternal);

    public int GetIndex(bool includeInternal = false) => _parent?.Children(includeInternal).IndexOf(this) ?? -1;

    public bool IsAncestorOf(Node node)
    {
        for (var p = node?._parent; p != null; p = p._parent)
            if (p == this) return true;
        return false;
    }

    // ---- paths ----

    public Node GetNodeOrNull(NodePath path)
    {
        if (path == null) return null;
        string p = path.NodePart;
        Node? cur = this;
        var parts = p.Split('/', StringSplitOptions.RemoveEmptyEntries);
        int i = 0;
        if (p.StartsWith('/'))
        {
            var root = _tree?.Root;
            if (root == null || parts.Length == 0 || parts[0] != root.Name.ToString()) return null;
            cur = root;
            i = 1;
        }
        for (; i < parts.Length && cur != null; i++)
        {
            var seg = parts[i];
            if (seg == ".") continue;
            if (seg == "..") { cur = cur._parent; continue; }
            if (seg.StartsWith('%'))
            {
                // The %Name lookup here finds the first descendant of the owner, searched depth
                // first, that has that name, whatever its flags. Godot only finds a node marked
                // UniqueNameInOwner that belongs to that same owner.
                var owner = cur.Owner ?? cur;
                cur = owner.FindByName(seg[1..]);
                continue;
            }
            cur = cur._children.FirstOrDefault(c => c._name.ToString() == seg);
        }
        return cur;
    }

    private Node? FindByName(string name)
    {
        foreach (var c in _children)
        {
            if (c._name.ToString() == name) return c;
            var r = c.FindByName(name);
            if (r != null) return r;
        }
        return null;
    }

    public T GetNodeOrNull<T>(NodePath path) where T : class => GetNodeOrNull(path) as T;

    public Node GetNode(NodePath path)
    {
        var n = GetNodeOrNull(path);
        if (n == null) GD.PushError($"Node not found: \"{path}\" (relative to \"{GetPath()}\").");
        return n;
    }

    public T GetNode<T>(NodePath path) where T : class => (T)(object)GetNode(path);

    public bool HasNode(NodePath path) => GetNodeOrNull(path) != null;

    public NodePath GetPath()
    {
        // A node outside the tree gets a path of its bare name in this stub. Godot reports an
        // error in that case and returns an empty NodePath.
        if (_tree == null) return new NodePath(_name.ToString());
        var names = new List<string>();
        for (var n = this; n != null; n = n._parent) names.Add(n._name.ToString());
        names.Reverse();
        return new NodePath("/" + string.Join("/", names));
    }

    /// <summary>
    /// useUniquePath is ignored here: the path is always made of ".." steps and plain names. Godot
    /// can use a %Name segment when this is asked.
    /// </summary>
    public NodePath GetPathTo(Node node, bool useUniquePath = false)
    {
        var mine = new List<Node>();
        for (var n = this; n != null; n = n._parent) mine.Add(n);
        var up = new List<string>();
        var down = new List<string>();
        var cur = node;
        while (cur != null && !mine.Contains(cur)) { down.Add(cur._name.ToString()); cur = cur._parent; }
        if (cur == null) { GD.PushError("GetPathTo: the nodes are not in the same tree."); return new NodePath(); }
        for (var n = this; n != cur; n = n._parent!) up.Add("..");
        down.Reverse();
        var all = up.Concat(down).ToList();
        return new NodePath(all.Count == 0 ? "." : string.Join("/", all));
    }

    public Node FindChild(string pattern, bool recursive = true, bool owned = true)
    {
        foreach (var c in _children)
            if ((!owned || c.Owner != null) && c._name.ToString().Match(pattern)) return c;
        if (recursive)
            foreach (var c in _children)
            {
                var r = c.FindChild(pattern, true, owned);
                if (r != null) return r;
            }
        return null;
    }

    public Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true)
    {
        var found = new Array<Node>();
        CollectChildren(pattern, type, recursive, owned, found);
        return found;
    }

    private void CollectChildren(string pattern, string type, bool recursive, bool owned, Array<Node> into)
    {
        foreach (var c in _children)
        {
            if ((!owned || c.Owner != null) && c._name.ToString().Match(pattern) && (string.IsNullOrEmpty(type) || c.IsClass(type)))
                into.Add(c);
            if (recursive) c.CollectChildren(pattern, type, true, owned, into);
        }
    }

    /// <summary>True when this node's class or one of its bases is named <paramref name="type"/>.</summary>
    public bool IsClass(string type)
    {
        // The check here matches C# type names, so a game script's own class name and its bases
        // count. Godot's IsClass only knows engine class names.
        for (var t = GetType(); t != null && t != typeof(object); t = t.BaseType)
            if (t.Name == type) return true;
        return false;
    }

    // ---- tree ----

    public SceneTree GetTree() => _tree;
    public bool IsInsideTree() => _tree != null;
    public bool IsNodeReady() => _readied;

    public Viewport GetViewport()
    {
        for (var n = this; n != null; n = n._parent)
            if (n is Viewport v) return v;
        return null;
    }

    public Window GetWindow()
    {
        for (var n = this; n != null; n = n._parent)
            if (n is Window w) return w;
        return null;
    }

    public double GetProcessDeltaTime() => _tree?.ProcessDelta ?? 0;
    public double GetPhysicsProcessDeltaTime() => 1.0 / Math.Max(1, Engine.PhysicsTicksPerSecond);

    public Tween CreateTween()
    {
        var tree = _tree ?? Engine.GetMainLoop() as SceneTree;
        var tween = new Tween(this);
        tree?.AddTween(tween);
        return tween;
    }

    internal void PropagateEnterTree(SceneTree tree)
    {
        _tree = tree;
        Engine.Guard(_EnterTree);
        OnEnteredTree();
        Engine.Guard(() => TreeEntered?.Invoke());
        tree.OnNodeAdded(this);
        var parent = _parent;
        if (parent != null) Engine.Guard(() => parent.ChildEnteredTree?.Invoke(this));
        foreach (var c in _children.ToArray())
            if (c._parent == this && c._tree == null) c.PropagateEnterTree(tree);
    }

    internal virtual void OnEnteredTree() { }

    internal void PropagateReady()
    {
        foreach (var c in _children.ToArray())
            if (c._parent == this && c._tree != null) c.PropagateReady();
        if (_readied || _tree == null) return;
        _readied = true;
        Engine.Guard(_Ready);
        Engine.Guard(() => Ready?.Invoke());
    }

    internal void PropagateExitTree()
    {
        for (int i = _children.Count - 1; i >= 0; i--)
            if (i < _children.Count && _children[i]._tree != null) _children[i].PropagateExitTree();
        var tree = _tree;
        Engine.Guard(_ExitTree);
        Engine.Guard(() => TreeExiting?.Invoke());
        var parent = _parent;
        if (parent != null) Engine.Guard(() => parent.ChildExitingTree?.Invoke(this));
        _tree = null;
        tree?.OnNodeRemoved(this);
        Engine.Guard(() => TreeExited?.Invoke());
    }

    public void PropagateNotification(int what)
    {
        Notify(what);
        foreach (var c in _children.ToArray()) c.PropagateNotification(what);
    }

    // ---- processing ----

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(Type, string), bool> s_overrides = new();

    private bool Overrides(string method)
    {
        return s_overrides.GetOrAdd((GetType(), method), key =>
        {
            var m = key.Item1.GetMethod(key.Item2, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return m != null && m.DeclaringType != typeof(Node);
        });
    }

    public void SetProcess(bool enable) => _process = enable;
    public bool IsProcessing() => _process ?? Overrides(nameof(_Process));
    public void SetPhysicsProcess(bool enable) => _physicsProcess = enable;
    public bool IsPhysicsProcessing() => _physicsProcess ?? Overrides(nameof(_PhysicsProcess));
    public void SetProcessInput(bool enable) => _processInput = enable;
    public bool IsProcessingInput() => _processInput ?? Overrides(nameof(_Input));
    public void SetProcessUnhandledInput(bool enable) => _processUnhandledInput = enable;
    public bool IsProcessingUnhandledInput() => _processUnhandledInput ?? Overrides(nameof(_UnhandledInput));

    /// <summary>False while the tree is paused, unless this node (or the ancestor it inherits from) keeps running.</summary>
    internal bool CanProcess()
    {
        if (_tree == null) return false;
        for (var n = this; n != null; n = n._parent)
        {
            switch (n.ProcessMode)
            {
                case ProcessModeEnum.Always: return true;
                case ProcessModeEnum.Disabled: return false;
                case ProcessModeEnum.WhenPaused: return _tree.Paused;
                case ProcessModeEnum.Pausable: return !_tree.Paused;
            }
        }
        return !_tree.Paused;
    }

    /// <summary>This node and its descendants in tree order.</summary>
    internal void CollectSubtree(List<Node> into)
    {
        into.Add(this);
        foreach (var c in _children) c.CollectSubtree(into);
    }

    // ---- groups ----

    public void AddToGroup(StringName group, bool persistent = false) => (_groups ??= new()).Add(group.ToString());
    public void RemoveFromGroup(StringName group) => _groups?.Remove(group.ToString());
    public bool IsInGroup(StringName group) => _groups != null && _groups.Contains(group.ToString());

    // ---- freeing ----

    public void QueueFree()
    {
        if (QueuedForDeletion || !IsInstanceValid(this)) return;
        QueuedForDeletion = true;
        Engine.QueueDelete(this);
    }

    internal override void OnFreeing()
    {
        _parent?.RemoveChild(this);
        foreach (var c in _children.ToArray())
        {
            c._parent = null;
            c.Free();
        }
        _children.Clear();
    }

    /// <summary>A copy of this node and its children, with the engine-side state of each.</summary>
    public Node Duplicate(int flags = 15)
    {
        // flags is ignored here, and MemberwiseClone takes every field of the object. Godot's
        // Duplicate uses these flags to choose what it carries over to the copy.
        var copy = (Node)MemberwiseClone();
        copy.CloneIdentity();
        copy.Ready = null; copy.TreeEntered = null; copy.TreeExiting = null; copy.TreeExited = null;
        copy.Renamed = null; copy.ChildEnteredTree = null; copy.ChildExitingTree = null;
        copy._parent = null;
        copy._tree = null;
        copy._readied = false;
        copy._groups = _groups == null ? null : new HashSet<string>(_groups);
        copy._children = new List<Node>();
        foreach (var c in _children) copy.AddChild(c.Duplicate(flags));
        return copy;
    }

    public override string ToString() => $"{_name}:<{GetClass()}#{GetInstanceId()}>";
}
