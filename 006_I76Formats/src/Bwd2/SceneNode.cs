namespace I76.Formats.Bwd2;

/// <summary>One scene node: a named point, the node its transform is relative to (or a sentinel), and that transform.</summary>
public sealed record SceneNode(string Name, string Parent, Transform Transform)
{
    /// <summary>True for the WORLD root: an absolute transform.</summary>
    public bool IsRoot => Parent.Equals("WORLD", StringComparison.OrdinalIgnoreCase);

    /// <summary>True for a detached node: the NULL sentinel.</summary>
    public bool Detached => Parent.Equals("NULL", StringComparison.OrdinalIgnoreCase);
}
