// Stand-in for the Godot engine's C# API: the real engine cannot run here (GodotSharp's types call
// into the native engine, and `new Godot.Collections.Dictionary()` from GodotSharp 4.4.1 ends the
// process with a segfault). Own code written from the callers in src/.
// The node tree is plain parent/child state. A node is inside the tree when its top ancestor is a
// Viewport (SceneTree.Root); SceneTree._Process runs one frame over it.
namespace Godot;

public class Node : GodotObject
{
    public enum InternalMode : long { Disabled = 0, Front = 1, Back = 2 }
    public const long NotificationEnterTree = 10;
    public const long NotificationExitTree = 11;

    public new class SignalName : GodotObject.SignalName { }

    private readonly List<Node> _children = new();
    private Node? _parent;
    private bool _insideTree, _ready;
    private StringName _name = new();

    public StringName Name
    {
        get => _name;
        set => _name = value;
    }

    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _PhysicsProcess(double delta) { }

    public bool IsInsideTree() => _insideTree;
    public Node? GetParent() => _parent;

    /// <summary>Adds a child that has no parent yet; a child without a name gets its type name, made unique among siblings.</summary>
    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node._parent != null) throw new InvalidOperationException($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent.Name}'.");
        if (ReferenceEquals(node, this)) throw new InvalidOperationException("Can't add a node as its own child.");
        string baseName = node.Name.IsEmpty ? node.GetType().Name : node.Name.ToString(), unique = baseName;
        for (int n = 2; _children.Any(c => c.Name.ToString() == unique); n++) unique = baseName + n;
        node.Name = unique;
        node._parent = this;
        _children.Add(node);
        if (_insideTree) node.Enter();
    }

    public void RemoveChild(Node node)
    {
        if (node._parent != this) throw new InvalidOperationException($"Cannot remove child '{node.Name}' as it is not a child of this node.");
        if (node._insideTree) node.Exit();
        _children.Remove(node);
        node._parent = null;
    }

    public int GetChildCount(bool includeInternal = false) => _children.Count;
    /// <summary>Negative indices count from the end; out of range gives null.</summary>
    public Node? GetChild(int idx, bool includeInternal = false)
    {
        if (idx < 0) idx += _children.Count;
        return idx >= 0 && idx < _children.Count ? _children[idx] : null;
    }
    public T? GetChild<T>(int idx, bool includeInternal = false) where T : class => GetChild(idx) as T;
    public Collections.Array<Node> GetChildren(bool includeInternal = false) => new(_children);

    /// <summary>Resolves "a/b/c", "..", "." and absolute "/root/..." paths.</summary>
    public Node? GetNodeOrNull(NodePath path)
    {
        Node? node = this;
        if (path.IsAbsolute())
        {
            while (node._parent != null) node = node._parent;
            string root = path.GetNameCount() > 0 ? path.GetName(0)! : "";
            if (root != node.Name.ToString()) return null;
            for (int i = 1; node != null && i < path.GetNameCount(); i++) node = node.Step(path.GetName(i)!);
            return node;
        }
        for (int i = 0; node != null && i < path.GetNameCount(); i++) node = node.Step(path.GetName(i)!);
        return node;
    }
    public T? GetNodeOrNull<T>(NodePath path) where T : class => GetNodeOrNull(path) as T;

    /// <summary>As GetNodeOrNull, reporting an error when nothing is found.</summary>
    public Node GetNode(NodePath path)
    {
        var node = GetNodeOrNull(path);
        if (node is null) GD.PushError($"Node not found: \"{path}\" (relative to \"{Name}\").");
        return node!;
    }
    public T GetNode<T>(NodePath path) where T : class => (T)(object)GetNode(path);

    private Node? Step(string name) => name switch
    {
        "." => this,
        ".." => _parent,
        _ => _children.FirstOrDefault(c => c.Name.ToString() == name),
    };

    public Viewport? GetViewport()
    {
        for (Node? node = this; node != null; node = node._parent) if (node is Viewport viewport) return viewport;
        return null;
    }

    /// <summary>Removes the node from its parent and frees it with its children (at once in the stand-in).</summary>
    public void QueueFree()
    {
        if (!IsInstanceValid(this)) return;
        _parent?.RemoveChild(this);
        FreeTree();
    }
    private void FreeTree()
    {
        foreach (var child in _children.ToArray()) child.FreeTree();
        Dispose();
    }

    internal void Enter()
    {
        _insideTree = true;
        _Notification((int)NotificationEnterTree);
        _EnterTree();
        foreach (var child in _children.ToArray()) child.Enter();
        if (!_ready) { _ready = true; _Ready(); }
    }
    internal void Exit()
    {
        foreach (var child in _children.ToArray()) child.Exit();
        _ExitTree();
        _Notification((int)NotificationExitTree);
        _insideTree = false;
    }
    internal void ProcessTree(double delta)
    {
        _Process(delta);
        foreach (var child in _children.ToArray()) if (IsInstanceValid(child) && child._parent == this) child.ProcessTree(delta);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && IsInstanceValid(this) && _parent != null && IsInstanceValid(_parent)) _parent.RemoveChild(this);
        base.Dispose(disposing);
    }
    public override string ToString() => Name.IsEmpty ? base.ToString() : $"{Name}:{base.ToString()}";
}

/// <summary>A viewport; as SceneTree.Root it is the top of the tree and always inside it.</summary>
public class Viewport : Node
{
    private Vector2I _size = new(1152, 648);
    internal Vector2I ViewportSize { get => _size; set => _size = value; }
    public Rect2 GetVisibleRect() => new(Vector2.Zero, _size);
    internal void MakeRoot() => Enter();
}

public class Window : Viewport
{
    public Vector2I Size { get => ViewportSize; set => ViewportSize = value; }
}

/// <summary>Holds the root window; each _Process call runs one frame over the tree and counts it.</summary>
public class SceneTree : GodotObject
{
    public Window Root { get; }
    public SceneTree() { Root = new Window { Name = "root" }; Root.MakeRoot(); }
    public bool _Process(double delta)
    {
        Root.ProcessTree(delta);
        Engine.AdvanceProcessFrame();
        return false;
    }
}

public class Node3D : Node
{
    private Transform3D _transform = Transform3D.Identity;
    private bool _visible = true;

    public virtual Transform3D Transform { get => _transform; set => _transform = value; }
    public Vector3 Position { get => Transform.Origin; set { var t = Transform; t.Origin = value; Transform = t; } }
    public Basis Basis { get => Transform.Basis; set { var t = Transform; t.Basis = value; Transform = t; } }
    public Quaternion Quaternion { get => Transform.Basis.GetRotationQuaternion(); set { var t = Transform; t.Basis = new Basis(value) * Basis.FromScale(t.Basis.Scale); Transform = t; } }
    public Vector3 Scale { get => Transform.Basis.Scale; set { var t = Transform; t.Basis = new Basis(t.Basis.GetRotationQuaternion()) * Basis.FromScale(value); Transform = t; } }

    /// <summary>The parent's global transform times the local one; a parent that is not a Node3D ends the chain.</summary>
    public Transform3D GlobalTransform
    {
        get => GetParent() is Node3D parent ? parent.GlobalTransform * Transform : Transform;
        set => Transform = GetParent() is Node3D parent ? parent.GlobalTransform.AffineInverse() * value : value;
    }
    public Vector3 GlobalPosition
    {
        get => GlobalTransform.Origin;
        set { var t = GlobalTransform; t.Origin = value; GlobalTransform = t; }
    }

    public bool Visible { get => _visible; set => _visible = value; }
    public void Show() => Visible = true;
    public void Hide() => Visible = false;
    /// <summary>Inside the tree, visible, and every Node3D parent visible too.</summary>
    public bool IsVisibleInTree() => IsInsideTree() && _visible && (GetParent() is not Node3D parent || parent.IsVisibleInTree());
}
