namespace I76.Formats.Bwd2;

/// <summary>One tagged transform of a module scene: a named point with its transform.</summary>
/// <param name="Tag">The tagpoint role (e.g. <c>smokew</c>).</param>
/// <param name="Index">Its index within the tag group.</param>
/// <param name="Transform">Its pose.</param>
public sealed record Location(string Tag, int Index, Transform Transform);
